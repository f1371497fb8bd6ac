/*
 * Loads every dialog event from one XML file and cleans each line's text. It gives each event an
 * ID built from its first line and appends the event to a static list. The constructor empties
 * that list, so a second load without a new instance adds duplicates.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using ProjectMercury;
using System.Xml.Serialization;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace Medusa
{
    public class Dialogs
    {
        private ScreenManager screenManager;

        private string filePath = "Content\\Dialog\\Dialog.xml";

        public static List<DialogEvent> DialogEvents;

        public Dialogs(ScreenManager screenManager)
        {
            this.screenManager = screenManager;

            DialogEvents = new List<DialogEvent>();
        }

        public void LoadAllDialogEvents()
        {
            using (Stream s = TitleContainer.OpenStream(filePath))
            {
                XDocument doc = XDocument.Load(s);

                XmlSerializer serializer = Util.GetXmlSerializer<DialogEvent>();

                // Each element is turned back into a string so the serializer reads one
                // DialogEvent at a time; if the root DialogEvents element is missing, Element
                // returns null and this line throws.
                foreach (var dialogElement in doc.Element("DialogEvents").Elements("DialogEvent"))
                {
                    using (StringReader reader = new StringReader(dialogElement.ToString()))
                    {
                        DialogEvent dialogEvent = serializer.Deserialize(reader) as DialogEvent;

                        // Perform some cleanup, removing whitespace, etc
                        foreach (DialogLine line in dialogEvent.DialogLines)
                        {
                            // Cleaning happens before the ID loop, so the ID is built from the
                            // cleaned first line; an event with no lines makes that loop's
                            // DialogLines[0] throw.
                            line.Text = Classes.CleanString(line.Text);
                        }

                        // Construct a unique ID based on the hash of the first
                        // dialog line
                        // (string.GetHashCode differs from run to run here, and the IDs are
                        // saved with the campaign's displayed events.)
                        foreach (char c in dialogEvent.DialogLines[0].Text)
                            dialogEvent.ID = dialogEvent.ID * 31 + c;

                        // If ID starts at 0, a first line "Hi" gives 72*31 + 105 = 2337; events
                        // whose cleaned first lines match get the same ID.
                        DialogEvents.Add(dialogEvent);
                    }
                }
            }
        }
    }
}
