namespace Medusa
{
	public class LoadingScreen : GameScreen
	{
		public static LoadingScreen Instance;

		public bool loadfinished;
	}
}
