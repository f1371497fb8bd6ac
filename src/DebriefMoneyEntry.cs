using System;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Debrief row with a label and a money amount. The meaning of the four trailing constructor
	/// arguments is not yet settled; they are kept as given.
	/// </summary>
	public class DebriefMoneyEntry : DebriefEntry
	{
		private readonly int money;

		private readonly bool option1;
		private readonly float option2;
		private readonly bool option3;
		private readonly bool option4;

		public DebriefMoneyEntry(float containerWidth, Color glowColor, float y, string text, int money)
			: this(containerWidth, glowColor, y, text, money, false, 0f, false, false)
		{
		}

		public DebriefMoneyEntry(float containerWidth, Color glowColor, float y, string text, int money, bool option1, float option2, bool option3, bool option4)
			: base(DebriefEntryType.Text, containerWidth, glowColor, y, text, null)
		{
			this.money = money;
			this.option1 = option1;
			this.option2 = option2;
			this.option3 = option3;
			this.option4 = option4;
		}

		public override void Draw(Vector2 boxPos, bool isGlow)
		{
			throw new NotImplementedException();
		}
	}
}
