using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace Medusa
{
    /// <summary>
    /// The developer console's log. Nothing is uploaded: every line goes to the process log.
    /// </summary>
    public class IngameConsole
    {
        /// <summary>
        /// Set while the console is open.
        /// </summary>
        public bool Active;

        public void AddToLog(string text)
        {
            System.Console.WriteLine(text);
        }

        public void AddErrorToLog(string text)
        {
            System.Console.Error.WriteLine(text);
        }

        /// <summary>
        /// Stand-in for the crash-log upload: it sends nothing.
        /// </summary>
        public void SendLog()
        {
            System.Console.WriteLine("Log not sent: no log server.");
        }
    }
}
