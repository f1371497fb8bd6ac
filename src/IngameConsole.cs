using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    /// <summary>
    /// The developer console and its log. Every line goes to standard output and to log.txt beside
    /// the binary; nothing is uploaded. In developer mode ToggleKey opens it over the screens
    /// (which lose the focus) with the last lines of the log and the line being typed; Enter runs
    /// the line as a command named after the ScreenManager value it sets.
    /// </summary>
    public class IngameConsole
    {
        public static readonly string LogPath = Path.Combine(System.AppContext.BaseDirectory, "log.txt");

        public const Keys ToggleKey = Keys.OemTilde;

        /// <summary>
        /// The ScreenManager values the commands set: a flag toggles, a number or a class name
        /// follows the command.
        /// </summary>
        public static readonly string[] Commands = { "GodMode", "NoClip", "SetSeed", "Slowmo", "TestLineSpeed", "DialogTestMode", "NoHud", "NoCursor", "KeepViewDistance", "NoShipTransform", "SetShipClass", "SetShipOption", "SetPosX", "SetPosY" };

        private const int ShownLines = 12;

        /// <summary>
        /// Set while the console is open.
        /// </summary>
        public bool Active;

        /// <summary>
        /// The line being typed.
        /// </summary>
        public string Input = "";

        private readonly List<string> lines = new List<string>();

        /// <summary>
        /// Developer mode only: the key opens and closes the console, dropping the line typed so
        /// far (with the key's own character).
        /// </summary>
        public void HandleInput(InputHelper input)
        {
            if (ScreenManager.instance.GameConfig.DeveloperMode && input.IsNewKeyPress(ToggleKey))
            {
                Active = !Active;
                Input = "";
            }
        }

        /// <summary>
        /// A character of the window's text input: Enter runs the line, Backspace takes one back.
        /// </summary>
        public void OnCharacter(char character)
        {
            if (!Active)
                return;
            if (character == '\r')
            {
                RunCommand(Input);
                Input = "";
            }
            else if (character == '\b')
            {
                if (Input.Length > 0)
                    Input = Input.Substring(0, Input.Length - 1);
            }
            else if (!char.IsControl(character))
            {
                Input += character;
            }
        }

        /// <summary>
        /// Sets the value the command names (in any case); an unknown command or a value that is
        /// no number or no known ship class or option is answered and changes nothing.
        /// </summary>
        public void RunCommand(string line)
        {
            AddToLog("> " + line);
            string[] parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string name = parts.Length == 0 ? null : Array.Find(Commands, command => command.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                AddErrorToLog("Unknown command. Commands: " + string.Join(", ", Commands));
                return;
            }

            FieldInfo field = typeof(ScreenManager).GetField(name);
            string text = parts.Length > 1 ? parts[1].Trim() : "";
            int number;
            float fraction;
            object value;
            if (field.FieldType == typeof(bool))
                value = !(bool)field.GetValue(ScreenManager.instance);
            else if (field.FieldType == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                value = number;
            else if (field.FieldType == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out fraction))
                value = fraction;
            // Nemesis looks the option up with a doubled backslash made single.
            else if (field.FieldType == typeof(string) && (name == "SetShipClass" ? Classes.ShipClasses.ContainsKey(text) : Classes.ShipOptions.ContainsKey(text.Replace("\\\\", "\\"))))
                value = text;
            else
            {
                AddErrorToLog("Bad value for " + name + ": '" + text + "'");
                return;
            }
            field.SetValue(ScreenManager.instance, value);
            AddToLog(name + " = " + value);
        }

        /// <summary>
        /// While open: a dark band across the top with the last lines of the log and the line
        /// being typed.
        /// </summary>
        public void Draw(ScreenManager manager)
        {
            if (!Active)
                return;
            SpriteFont font = manager.Fonts.TimesNewRoman;
            Vector2 position = new Vector2(10, 5);
            manager.SpriteBatch.Begin();
            manager.SpriteBatch.Draw(manager.White, new Rectangle(0, 0, (int)manager.ScreenSize.X, font.LineSpacing * (ShownLines + 1) + 10), Color.Black * 0.8f);
            lock (LogPath)
            {
                foreach (string line in lines)
                {
                    manager.SpriteBatch.DrawString(font, line, position, Color.White);
                    position.Y += font.LineSpacing;
                }
            }
            manager.SpriteBatch.DrawString(font, "> " + Input + "_", position, manager.UiGreen);
            manager.SpriteBatch.End();
        }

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
            {
                File.AppendAllText(LogPath, System.DateTime.Now.ToString("HH:mm:ss ") + text + System.Environment.NewLine);
                lines.AddRange(text.Split('\n'));
                lines.RemoveRange(0, Math.Max(0, lines.Count - ShownLines));
            }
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
