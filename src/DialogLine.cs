/*
 * Serializable data for one dialog line: its sound, animations, text, instruction display and
 * trigger names, plus internal playback state such as the sound cue, the characters shown so far
 * and intro or outro flags. PauseLength works out the pause after the line from its word count.
 */
using Microsoft.Xna.Framework.Audio;
using System;
using System.Runtime.CompilerServices;
using TexturePackingRuntime;

namespace Medusa
{
    [Serializable]
    public class DialogLine
    {
        public string Sound;
        public string Animation;
        public string SpriterAnimation;
        public string AnimationEnd = "idle";

        public float LineSpeed = 1f;
        public string Text;
        public string Instruction;
        public string InstructionLine;
        public string InstructionGraphic;
        public float InstructionGraphicScale = 1f;

        public float PauseMultiply = 1f;

        public bool Skippable;
        public bool PlayThroughStatic;

        public bool PauseBeforeNext;

        public float PauseLength
        {
            get
            {
                // WordCount is counted on the first read and then cached, with zero meaning not
                // yet counted; Text must be non-null by then or Split throws.
                if (WordCount == 0)
                {
                    WordCount = Text.Split(' ').Length;
                }
                // The pause is never under 2 times PauseMultiply; 30 words give about 3 and 12
                // words give max(2, 1.2) = 2.
                return PauseMultiply * Math.Max(2f, WordCount * .1f);
            }
        }

        public float Static = 0.15f;
        internal bool Intro;
        internal bool Outro;
        internal bool FirstSkip;

        public string AddTriggerBefore;
        public string AddTriggerAfter;
        public string OffTrigger;

        internal Cue SoundCue;
        internal bool PlayedSound;
        public int CurrentCharCount = 0;
        internal float CharAccumulator = 0;

        internal int WordCount;
        internal bool AnimationEndUsed;

        internal TextureBounds InstructionGraphicTex;
    }
}
