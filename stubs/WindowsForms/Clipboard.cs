// Replacement for System.Windows.Forms (namespace System.Windows.Forms): own minimal code written from the game's calls.
// Clipboard text through SDL2, the library MonoGame DesktopGL already loads.
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
	public static class Clipboard
	{
		[DllImport("libSDL2-2.0.so.0")]
		private static extern int SDL_SetClipboardText([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

		public static void SetText(string text)
		{
			if (SDL_SetClipboardText(text) != 0)
			{
				throw new InvalidOperationException("SDL could not set the clipboard text");
			}
		}
	}
}
