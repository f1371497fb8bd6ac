/*
 * Holds one dialog event's settings together with the state it uses while playing. The public
 * fields describe the event. The [NonSerialized] fields hold the skeleton, animation and artifact
 * objects; runtime serialization leaves them out, so they come back null after deserialization.
 * The remaining internal fields track progress through DialogLines along with the alpha and drop
 * values.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Spine;
using Nuclex.UserInterface;
using BrashMonkeySpriter;

namespace Medusa
{
    [Serializable]
    public class DialogEvent
    {
        public int ID;
        public bool Tutorial;
        public string Trigger;
        public string AnimationFile;
        public string CharacterName;
        public string SpriterAnimationFile;
        public List<DialogLine> DialogLines;
        public int WaveNumber;
        public bool PlayAfter;
        public bool ClearOtherDialog;
        public bool CutScene;
        public int MinMoney;
        public float StartDelay;
        public float LineSpeed = 1.0f;

        public string IntroText = "";
        public string OutroText = "";

        public float RandomChance;

        public string ArtifactClassfile;

        [NonSerialized]
        internal Skeleton Skeleton;

        [NonSerialized]
        internal AnimationState AnimationState;

        [NonSerialized]
        internal CharaterAnimator SpriterAnim;

        [NonSerialized]
        internal ArtifactClass ArtifactClass;

        /// <summary>
        /// Unlike the four fields above, this and the later internal state fields carry no
        /// [NonSerialized], so runtime serialization stores them along with the settings.
        /// </summary>
        internal double StartTime;

        internal int CurrentDialogLineIndex = 0;
        /// <summary>
        /// Reading this throws when DialogLines is null or CurrentDialogLineIndex is outside
        /// 0..Count-1; for example, index 3 on a three-line list.
        /// </summary>
        public DialogLine CurrentDialogLine { get { return DialogLines[CurrentDialogLineIndex]; } }

        internal float LinePauseAccumulator = 0;

        internal bool Forced;
        internal float CurrentAlpha = 0;
        internal float TargetAlpha = 0;

        internal float CurrentStaticAlpha = 1.0f;

        internal float CurrentDropProgress = 0;
        internal float TargetDropProgress = 0;

        internal bool FirstUpdate = true;
    }
}
