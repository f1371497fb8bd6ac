/*
 * Serializable data record for an artifact, holding its achievement text and id, objective, title,
 * texture name and loaded texture, dialog event and line, required artifacts, allowed classes and
 * level bounds; it has no behavior.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    [Serializable]
    public class ArtifactClass
    {
        internal Texture2D Texture;
        public List<string> RequiredArtifacts;
        public string AchievementDescription;

        public string File;
        public string AchiID;
        public AdditionalObjective Objective;
        public string Title;
        /// <summary>
        /// Starts at 100 unless given another value.
        /// </summary>
        public float Order = 100;
        public string TextureName;
        public DialogEvent DialogEvent;

        public List<string> InClasses;

        public int MinLevel;
        public int MaxLevel;
        public int RogueLevel;

        public bool Special;

        public DialogLine Blah;
    }
}
