/*
 * Entry point: runs a Start game made from the arguments, then disposes it.
 */
namespace Medusa
{
	public static class Program
	{
		static void Main(string[] args)
		{
			using (var game = new Start(args))
				game.Run();
		}
	}
}
