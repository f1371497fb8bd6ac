using System;

namespace Medusa
{
	/// <summary>
	/// Draw layers. Flags, so the editor can select and the engine hide several at once; the
	/// editor's layer list maps item i to flag 2^i, so the order matters.
	/// </summary>
	[Flags]
	public enum Layer
	{
		NONE = 0,
		GAME = 1,
		CHARACTERS = 2,
		FOREGROUND = 4,
		BACKGROUND = 8,
		HORIZON1 = 16,
		HORIZON2 = 32,
		HORIZON3 = 64,
		FULLBRIGHT = 128,
		DECAL = 256
	}
}
