namespace Medusa
{
    /// <summary>
    /// Initilization variables that are passed to a NewGameScreen.
    /// </summary>
    public class NewGameProperties
    {
        /// <summary>
        /// Plain data holder; unset fields stay zero.
        /// </summary>
        public int CampaignSlotIndex;
        public int NumPlayers;
    }
}
