using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Medusa
{
	/// <summary>
	/// Drives gamepad rumble: Vibrate sets the motors of one pad for a time, Update stops them
	/// when that time has run out.
	/// </summary>
	public class VibrationManager : GameComponent
	{
		private static readonly float[] timeLeft = new float[4];

		public VibrationManager(Start game) : base(game)
		{
		}

		public static void Vibrate(PlayerIndex index, float leftMotor, float rightMotor, float duration)
		{
			if (!ScreenManager.instance.GameConfig.Vibration)
				return;

			GamePad.SetVibration(index, leftMotor, rightMotor);
			timeLeft[(int)index] = duration;
		}

		public override void Update(GameTime gameTime)
		{
			float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
			for (int i = 0; i < timeLeft.Length; i++)
			{
				if (timeLeft[i] > 0)
				{
					timeLeft[i] -= elapsed;
					if (timeLeft[i] <= 0)
					{
						timeLeft[i] = 0;
						GamePad.SetVibration((PlayerIndex)i, 0, 0);
					}
				}
			}
		}
	}
}
