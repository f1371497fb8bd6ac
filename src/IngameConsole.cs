using System.IO;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace Medusa
{
    /// <summary>
    /// The developer console's log. Every line goes to standard output and to log.txt beside the
    /// binary; nothing is uploaded.
    /// </summary>
    public class IngameConsole
    {
        public static readonly string LogPath = Path.Combine(System.AppContext.BaseDirectory, "log.txt");

        /// <summary>
        /// Set while the console is open.
        /// </summary>
        public bool Active;

        public void AddToLog(string text)
        {
            System.Console.WriteLine(text);
            WriteToFile(text);
        }

        public void AddErrorToLog(string text)
        {
            System.Console.Error.WriteLine(text);
            WriteToFile("ERROR: " + text);
        }

        /// <summary>
        /// Lines come from the game's thread and the loading threads.
        /// </summary>
        private void WriteToFile(string text)
        {
            lock (LogPath)
                File.AppendAllText(LogPath, System.DateTime.Now.ToString("HH:mm:ss ") + text + System.Environment.NewLine);
        }

        /// <summary>
        /// Stand-in for the crash-log upload: it sends nothing.
        /// </summary>
        public void SendLog()
        {
            AddToLog("Log not sent (no log server); it is in " + LogPath);
        }
    }
}
