using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Xml.Serialization;
using System.IO;
using ProjectMercury;
using ProjectMercury.Emitters;
using ProjectMercury.Modifiers;
using ProjectMercury.Renderers;

using System.Windows.Forms;

namespace Medusa
{
    class Levels
    {
        //Finds all levels set in the screenmanager and performs an operation on all
        //levels, used for making sure all level files are using the correct serialization
        public static void PerformLevelsOperation(ScreenManager ScreenManager)
        {
            // The one serializer both reads and writes, so every file is saved back in the format
            // it produces.
            XmlSerializer serializer = ProjectMercury.Util.GetXmlSerializer<LevelSection>();

            //Iterate through all the levels
            foreach (string Level in ScreenManager.Levels)
            {
                string levelpath = "Content/Levels/" + Level + ".xml";
                // A failure on one level is logged and the loop goes on to the next level.
                try
                {
                    LevelSection section;
                    using (FileStream file = File.Open(levelpath, FileMode.Open, FileAccess.Read))
                    {
                        //Deserialize the current level
                        section = serializer.Deserialize(file) as LevelSection;
                    }

                    //Deserialize all the level's gameobjects
                    foreach (Entity e in section.Entities)
                    {
                        if (e.Type == EntityType.OBJECT)
                        {
                            GameObject obj = e.GameObject;
                        }
                    }

                    //Make a copy of the level with modded gameobjects
                    LevelSection newsection = new LevelSection();
                    // Only these five fields carry over; anything else in LevelSection is written
                    // with its default value.
                    newsection.Entities = section.Entities;
                    newsection.Width = section.Width;
                    newsection.Height = section.Height;
                    newsection.Color = section.Color;
                    newsection.ColorName = section.ColorName;

                    FileInfo info = new FileInfo(levelpath);
                    // OpenOrCreate does not truncate, so the old file is deleted first to stop a
                    // shorter output from leaving stale trailing bytes.
                    info.Delete();

                    using (FileStream file = File.Open(levelpath, FileMode.OpenOrCreate))
                    {
                        serializer.Serialize(file, newsection);
                    }
                }
                catch (Exception e)
                {
                    // XmlSerializer wraps the real parse error in an InvalidOperationException, so
                    // the inner exception carries the useful detail.
                    ScreenManager.console.AddErrorToLog(levelpath + " - " + e.Message.ToString() + " - " + (e.InnerException != null ? e.InnerException.ToString() : ""));
                }
            }
        }
    }
}
