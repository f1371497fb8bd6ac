namespace Medusa
{
	/// <summary>
	/// The stage of the bloom and blur passes a full-screen quad draws.
	/// </summary>
	public enum IntermediateBuffer
	{
		BlurredHorizontally,
		FinalResult,
	}
}
