// Replacement for the Nuclex GUI library (namespace Nuclex.UserInterface): own minimal code written from the game's calls.
// The four arrow codes the game draws and asks players to enter; it picks them at random from all four values.
namespace Nuclex.UserInterface
{
	public enum InteractionCode
	{
		UP,
		DOWN,
		LEFT,
		RIGHT
	}
}
