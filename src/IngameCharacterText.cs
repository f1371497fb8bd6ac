/*
 * Pairs a character with a text and the start and end times of that text.
 */
namespace Medusa
{
    public class IngameCharacterText
    {
        public Character Character;
        public string Text;
        public float StartTime;
        public float EndTime;
        
        /// <summary>
        /// Stores all four values as given, without checking them.
        /// </summary>
        public IngameCharacterText(Character character, string text, float startTime, float endTime)
        {
            Character = character;
            Text = text;
            StartTime = startTime;
            EndTime = endTime;
        }
    }
}
