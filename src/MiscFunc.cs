/*
 * Static helpers shared across the game. They cover seeded and unseeded random values, angle and
 * vector conversions, particle-effect rotation and scaling, text wrapping, time, percentage and
 * ordinal formatting, sound-cue fading, colour fades, and display labels for input bindings and
 * enum values. Most methods are independent pure functions. The shared state is mRandom, which
 * RandomBetween, RandomBool and RandomInUnitCircle draw from and which the seeded RandomBetween
 * overload replaces. The sound and keybind helpers read ScreenManager.instance, Engine.instance
 * and InputHelper.instance, so those must exist before they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using ProjectMercury;
using ProjectMercury.Emitters;
using ProjectMercury.Modifiers;

namespace Medusa
{
    class MiscFunc
    {
        public const string ATTACK1 = "Attack1";
        public const string ATTACK2 = "Attack2";
        public const string ATTACK3 = "Attack3";
        public const string ATTACK4 = "Attack4";
        public const string ABILITY = "Ability";
        public const string ITEM1 = "Item1";
        public const string ITEM2 = "Item2";
        public const string ITEM3 = "Item3";
        public const string ITEM4 = "Item4";
        public const string ITEM5 = "Item5";
        public const string ITEM6 = "Item6";

        //GamePad
        private const string R1 = "R1";
        private const string R2 = "R2";
        private const string L1 = "L1";
        private const string L2 = "L2";
        private const string RB = "RB";
        private const string RT = "RT";
        private const string LB = "LB";
        private const string LT = "LT";
        /// <summary>
        /// Directional-pad labels that KeybindToString returns in gamepad mode, in place of the
        /// Buttons enum names.
        /// </summary>
        private const string DOWN = "DOWN BUTTON";
        private const string LEFT = "LEFT BUTTON";
        private const string RIGHT = "RIGHT BUTTON";
        private const string UP = "UP BUTTON";

        //Mouse
        private const string WheelDown = "Wheel Down";
        private const string WheelUp = "Wheel Up";
        /// <summary>
        /// Mouse labels used by KeybindToString: left is Mouse1, right is Mouse2 and middle is
        /// Mouse3, so the numbers do not follow the declaration order here.
        /// </summary>
        private const string Mouse2 = "Mouse2";
        private const string Mouse1 = "Mouse1";
        private const string Mouse3 = "Mouse3";
        private const string Mouse4 = "Mouse4";
        private const string Mouse5 = "Mouse5";

        //Keyboard
        private const string s0 = "0";
        /// <summary>
        /// Labels for the digit keys, returned instead of the Keys enum names D0 to D9.
        /// </summary>
        private const string s1 = "1";
        private const string s2 = "2";
        private const string s3 = "3";
        private const string s4 = "4";
        private const string s5 = "5";
        private const string s6 = "6";
        private const string s7 = "7";
        private const string s8 = "8";
        private const string s9 = "9";

        /// <summary>
        /// Text returned by BoolToString for false and true.
        /// </summary>
        private const string sOff = "OFF";
        private const string sOn = "ON";
        /// <summary>
        /// Maps listed loadout categories to display names; any category not listed falls back to
        /// its enum name through ToString.
        /// </summary>
        public static string GetLoadoutCategoryDisplayName(LoadoutCategory Cat)
        {
            if (Cat == LoadoutCategory.Bombs)
                return "Grenade";
            else if (Cat == LoadoutCategory.Cannons)
                return "Cannon";
            else if (Cat == LoadoutCategory.Machineguns)
                return "MachineGun";
            else if (Cat == LoadoutCategory.Melee)
                return "Close Combat";
            else if (Cat == LoadoutCategory.Projectors)
                return "Projector";
            else if (Cat == LoadoutCategory.Rockets)
                return "Rocket";
            else if (Cat == LoadoutCategory.Shields)
                return "Shield";
            else if (Cat == LoadoutCategory.Shotguns)
                return "Shotgun";
            return Cat.ToString();
        }
        /// <summary>
        /// Fills eight random bytes and reinterprets them as a long, so any 64-bit value, negatives
        /// included, can come back.
        /// </summary>
        public static long NextInt64(Random rnd)
        {
            var buffer = new byte[8];
            rnd.NextBytes(buffer);
            return BitConverter.ToInt64(buffer, 0);
        }

        /// <summary>
        /// One Random shared by RandomBetween(min, max), RandomBool and RandomInUnitCircle; the
        /// seeded RandomBetween overload replaces it, after which those methods continue that
        /// seeded sequence.
        /// </summary>
        public static Random mRandom = new Random();

        /// <summary>
        /// Comparison for List.Sort that returns B minus A, which orders effects from most to
        /// fewest active particles.
        /// </summary>
        public static int SortParticlesByTotalActive(ParticleEffect A, ParticleEffect B)
        {
            return B.ActiveParticlesCount - A.ActiveParticlesCount;
        }

        /// <summary>
        /// Maps any angle in radians to a fraction of a turn in [0, 1). The remainder keeps the
        /// sign of its input, so negatives get one full turn added; for example -π/2 becomes 3π/2,
        /// which encodes to 0.75.
        /// </summary>
        public static float EncodeAngle(float angleRads)
        {
            float fullCircle = MathHelper.TwoPi;

            angleRads = angleRads % fullCircle;
            if (angleRads < 0f)
                angleRads += fullCircle;

            angleRads /= fullCircle;
            return angleRads;
        }
        /// <summary>
        /// Interpolates between two angles along the shorter arc. With start 3 and end -3, delta is
        /// -6, which is less than -π, so the result moves forward by (2π - 6) * scale; at scale 1
        /// that is about 3.28, and WrapAngle brings it to about -3.0 instead of sweeping back
        /// through zero.
        /// </summary>
        public static float LerpAngle(float start, float end, float scale)
        {
            float delta = end - start;

            //Wrap in positive
            if (delta > MathHelper.Pi)
                return MathHelper.WrapAngle(start - (MathHelper.TwoPi - delta) * scale);

            //Wrap in negative
            if (delta < -MathHelper.Pi)
                return MathHelper.WrapAngle(start + (MathHelper.TwoPi + delta) * scale);

            return start + delta * scale;
        }
        /// <summary>
        /// Points every emitter in the effect toward Direction, an angle in radians.
        /// </summary>
        public static void RotateEffect(ParticleEffect Effect, float Direction)
        {
            foreach (Emitter E in Effect)
            {
                E.ReleaseRotation = Direction;

                // The impulse is rotated from ReleaseImpulseOriginal rather than from the current
                // value, so repeated calls set an absolute direction instead of adding rotations;
                // emitters whose current impulse is zero are left alone.
                if (E.ReleaseImpulse != Vector2.Zero)
                    E.ReleaseImpulse = Util.RotateZ(E.ReleaseImpulseOriginal, Direction);

                // The exact-type comparison matches only ConeEmitter and LineEmitter themselves,
                // not types derived from them.
                if (E.GetType() == typeof(ConeEmitter))
                {
                    ConeEmitter CE = E as ConeEmitter;
                    CE.Direction = Direction;
                }
                if (E.GetType() == typeof(LineEmitter))
                {
                    LineEmitter Lin = E as LineEmitter;
                    Lin.Angle = Direction;
                }
            }
        }

        /// <summary>
        /// Sets every emitter's release scale and scale-modifier sizes to their first-seen values
        /// times Scale, so calling it twice with 2 gives 2x, not 4x.
        /// </summary>
        public static void ScaleEffect(ParticleEffect Effect, float Scale)
        {
            foreach (Emitter E in Effect)
            {
                foreach (Modifier Mod in E.Modifiers)
                {
                    if (Mod is ScaleModifier)
                    {
                        ScaleModifier Scale2 = Mod as ScaleModifier;
                        // A cached initial scale of 0 means nothing has been cached yet, so the
                        // modifier's current sizes are stored as the base the first time through.
                        if (E.ScaleModifierInitial == 0)
                        {
                            E.ScaleModifierInitial = Scale2.InitialScale;
                            E.ScaleModifierUltimate = Scale2.UltimateScale;
                        }

                        Scale2.InitialScale = E.ScaleModifierInitial * Scale;
                        Scale2.UltimateScale = E.ScaleModifierUltimate * Scale;
                    }
                }
                // Release scale is likewise taken from the stored original, keeping repeated calls
                // absolute.
                E.ReleaseScale = E.ReleaseScaleOriginal * Scale;
            }
        }

        /// <summary>
        /// Y is negated, so positive angles point toward negative Y; π/2 gives (0, -1).
        /// VectorToAngle negates Y back, so the two round-trip.
        /// </summary>
        public static Vector2 AngleToVector(float Angle)
        {
            return new Vector2((float)Math.Cos(Angle), -(float)Math.Sin(Angle));
        }

        /// <summary>
        /// Inverse of AngleToVector; returns radians in [-π, π] from Atan2.
        /// </summary>
        public static float VectorToAngle(Vector2 Vec)
        {
            return (float)Math.Atan2(-Vec.Y, Vec.X);
        }

        /// <summary>
        /// Wrap an input string
        /// </summary>
        /// <param name="sText"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string textWrap(string sText, int length)
        {
            // Text that is null, already short enough, or already holds line breaks is returned
            // unchanged.
            if (sText == null || sText.Length <= length)
                return sText;

            if (sText.Contains("\n"))
                return sText;

            // The added trailing space guarantees the remaining text always ends in a space, so
            // extending the scan window one character at a time stops at the end of the text at
            // the latest and never reads past it.
            sText = sText + " ";//to walk through text easier
            string temp = "";//for return
            int addlen = 0;
            bool needWrap = false;//need wrap right now
            // Each pass tries a window of length + addlen characters: if it ends on a space, the
            // window is emitted with a line break and removed; otherwise the window grows by one.
            // With "hello world" and length 5, the window grows to "hello ", which is emitted;
            // then "world " is emitted and the loop stops.
            while (true)
            {
                if (sText.Length > (length + addlen) && sText.Substring(0, (length + addlen)).Contains("\n"))
                {

                    int wrapLocation = sText.IndexOf("\n");
                    string wrapString = sText.Substring(0, wrapLocation);
                    temp += wrapString;
                    if (wrapLocation == 0)
                        sText = sText.Remove(0, 2);
                    else
                        sText = sText.Remove(0, wrapLocation);


                    needWrap = true;
                }
                else if (sText.Substring(0, (length + addlen)).EndsWith(" ") || sText.Length < (length + addlen))
                {
                    if (sText.Length < (length + addlen))
                        temp += sText;
                    else
                    {
                        temp = temp + sText.Substring(0, (length + addlen)) + "\n";
                        sText = sText.Remove(0, (length + addlen));
                        needWrap = true;
                    }
                }
                else
                {
                    // Words longer than length are never split; the window just grows until it
                    // reaches the next space.
                    addlen++;
                }

                if (needWrap)
                {
                    needWrap = false;
                    addlen = 0;
                    // Once the remainder is shorter than a line, the loop stops and that remainder
                    // is appended unbroken.
                    if (sText.Length < length)//cutting the rest
                        break;

                }
            }
            temp += sText;
            // Drops the space and break left after the last emitted window, so the example above
            // ends as "hello \nworld".
            if (temp.EndsWith(" \n"))
                temp = temp.Substring(0, temp.Length - 2);
            return temp;
        }

        /// <summary>
        /// Wrap an input string respecting the measurements of the specified font
        /// </summary>
        public static string textWrap(SpriteFont spriteFont, string text, float maxLineWidth)
        {
            return textWrap(spriteFont, text, maxLineWidth, 1);
        }

        /// <summary>
        /// Greedy word wrap by measured width. Each word is appended with a trailing space and
        /// moves to a new line when the running width plus its width reaches maxLineWidth, so the
        /// result keeps a trailing space. A first word that is already too wide starts the output
        /// with a line break.
        /// </summary>
        public static string textWrap(SpriteFont spriteFont, string text, float maxLineWidth, float textScale)
        {
            string Edit = "$n$";

            // Each existing line break becomes a marker glued to the end of the word before it, so
            // that after splitting on spaces the break survives as a flag on that word.
            string ReplaceNewLine = text.Replace("\n", Edit + " ");
            string[] words = ReplaceNewLine.Split(new char[] { ' ', '\n' });
            StringBuilder sb = new StringBuilder();
            float lineWidth = 0f;
            // Space width is scaled like the words so lineWidth stays in the same units as
            // maxLineWidth.
            float spaceWidth = spriteFont.MeasureString(" ").X * textScale;
            foreach (string word in words)
            {
                bool n = false;
                if (word.Contains(Edit))
                    n = true;
                string I = word.Replace(Edit, "");
                Vector2 size = spriteFont.MeasureString(I) * textScale;

                if (lineWidth + size.X < maxLineWidth)
                {
                    sb.Append(I + " ");
                    lineWidth += size.X + spaceWidth;
                }
                else
                {
                    string ii = I.Replace(" ", "");
                    sb.Append("\n" + ii + " ");
                    lineWidth = size.X + spaceWidth;
                }

                // A flagged word ends its line: the break is written and the width count restarts
                // from zero.
                if (n)
                {
                    lineWidth = 0f;
                    sb.Append("\n");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Time is in seconds; leftover seconds are dropped. For example, 3725 gives 1 hour and 2
        /// minutes, shown as "01:02" with the default padding.
        /// </summary>
        public static string ConvertTimeToHoursMinutes(double Time, int hoursPadding = 2)
        {
            int hours = (int)Math.Floor(Time / 3600);
            int minutes = (int)Math.Floor((Time - (hours * 60 * 60)) / 60);

            return hours.ToString().PadLeft(hoursPadding, '0') + ":" + minutes.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// Math.Round on a double uses round-half-to-even by default, so 12.5 percent displays as
        /// "12%" and 13.5 as "14%".
        /// </summary>
        public static string ConvertToPercentageText(float current, float max)
        {
            return Math.Round((current / max) * 100) + "%";
        }

        /// <summary>
        /// Splits number into part values that sum to number. The same seed always gives the same
        /// split. part must be at least 1, or the adjusted index falls outside the list.
        /// </summary>
        public static List<double> divideUniformlyRandomly(int Seed, double number, int part)
        {
            List<double> output = new List<double>(part);
            Random rnd = new Random(Seed);

            for (int i = 0; i < part; ++i)
            {
                output.Add(0.0);
            }

            // The base share, used as the width of both random ranges below.
            double portion = number / (double)part;
            double sum = 0;

            // Pairs indices from both ends: the front one gets a value in [0, portion) and its
            // mirror a value in [portion, 2 * portion), so each pair averages near two portions.
            for (int i = 0; i < part / 2; ++i)
            {
                output[i] = rnd.NextDouble() * portion;
                output[part - i - 1] = portion + rnd.NextDouble() * portion;
                sum += output[i] + output[part - i - 1];
            }

            // The middle index absorbs the remainder so the list sums to number. For odd part it
            // was never filled by the loop; for even part it is the last back-half entry and gets
            // the correction added. With number 10 and part 3, portion is 10/3, entries 0 and 2
            // are random, and entry 1 is 10 minus their sum.
            output[part / 2] = output[part / 2] + number - sum;

            return output;
        }

        /// <summary>
        /// Keeps one cue per caller, passed by ref so it persists between calls. A new name stops
        /// the old cue immediately and starts the new one positioned at Ent.Emitter. The same name
        /// only refreshes the 3D position. A null or empty name clears it.
        /// </summary>
        public static void SetCue(Entity Ent, ref Cue Sound, string S)
        {
            if (Sound == null || Sound.Name != S)
            {
                if (Sound != null && Sound.IsPlaying)
                    Sound.Stop(AudioStopOptions.Immediate);

                if (!string.IsNullOrEmpty(S))
                {
                    Sound = ScreenManager.instance.SoundBank.GetCue(S);
                    Sound.Apply3D(Engine.instance.listener, Ent.Emitter);

                    Sound.Play();
                }
                else
                    Sound = null;
            }
            else
                Sound.Apply3D(Engine.instance.listener, Ent.Emitter);
        }
        /// <summary>
        /// Fades a looping cue in or out through its Volume_Cue variable; call it every update with
        /// a positive Speed to fade in or a negative one to fade out.
        /// </summary>
        public static void EaseCue(Entity Ent, string Name, ref Cue Cue, float Speed, bool Stereo = false)
        {
            if (Speed > 0)
            {
                // A missing, stopped or differently named cue is restarted. Only a cue with a
                // different name is stopped first, because a stopped cue needs no stop.
                if (Cue == null || Cue.IsStopped || Cue.Name != Name)
                {
                    if (Cue != null && Cue.Name != Name)
                        Cue.Stop(AudioStopOptions.Immediate);

                    Cue = ScreenManager.instance.SoundBank.GetCue(Name);
                    if (!Stereo && Ent != null)
                        Cue.Apply3D(Engine.instance.listener, Ent.Emitter);

                    Cue.Play();
                    // Volume is set to zero right after Play, so each restart fades in from
                    // silence.
                    Cue.SetVariable("Volume_Cue", 0);
                }
                else
                {
                    // Adds Speed each call while volume is below 1; the last step can overshoot 1
                    // by up to Speed.
                    float curSpeed = Cue.GetVariable("Volume_Cue");
                    if (curSpeed < 1)
                        Cue.SetVariable("Volume_Cue", curSpeed + Speed);

                    if (!Stereo && Ent != null)
                        Cue.Apply3D(Engine.instance.listener, Ent.Emitter);
                }
            }
            else
                if (Cue != null && Cue.IsPlaying)
                {
                    // A Speed of zero or less lands here: the volume drops by Speed each call and
                    // the cue is stopped once volume reaches zero, while zero Speed just holds the
                    // current volume.
                    float vol = Cue.GetVariable("Volume_Cue");
                    if (vol > 0)
                    {
                        Cue.SetVariable("Volume_Cue", vol + Speed);

                        if (!Stereo && Ent != null)
                            Cue.Apply3D(Engine.instance.listener, Ent.Emitter);
                    }
                    else
                        Cue.Stop(AudioStopOptions.Immediate);
                }
        }

        /// <summary>
        /// Uniform float in [min, max) drawn from the shared mRandom.
        /// </summary>
        public static float RandomBetween(float min, float max)
        {
            return min + (float)mRandom.NextDouble() * (max - min);
        }

        public static float RandomBetween(int Seed, float min, float max)
        {
            // Replaces the shared mRandom with a seeded one, so the same seed gives the same value
            // here and fixes the sequence that later unseeded calls draw.
            mRandom = new Random(Seed);
            return min + (float)mRandom.NextDouble() * (max - min);
        }
        /// <summary>
        /// Same seed and same list give the same element. An empty list makes Next(0) return 0, and
        /// ElementAt(0) then throws.
        /// </summary>
        public static T RandomElement<T>(List<T> coll, int Seed)
        {
            Random _r = new Random(Seed);
            return coll.ElementAt(_r.Next(coll.Count()));
        }

        /// <summary>
        /// Unseeded variant; a new Random is created on each call. An empty list throws the same
        /// way.
        /// </summary>
        public static T RandomElement<T>(List<T> coll)
        {
            Random _r = new Random();
            return coll.ElementAt(_r.Next(coll.Count()));
        }
        public static bool RandomBool()
        {
            return mRandom.Next(2) == 1;
        }
        /// <summary>
        /// Each component is uniform in [-1, 1), so the point lies in the square around the origin
        /// and can have length up to about 1.41.
        /// </summary>
        public static Vector2 RandomInUnitCircle()
        {
            return new Vector2((float)mRandom.NextDouble() * 2 - 1, (float)mRandom.NextDouble() * 2 - 1);
        }

        /// <summary>
        /// Brings angles from -2π upward into [0, 2π); for example -π/2 becomes 3π/2. The remainder
        /// keeps the sign of its input, so anything below -2π stays negative.
        /// </summary>
        public static double NormaliseAngle(double Angle)
        {
            return (Angle + 2 * Math.PI) % (2 * Math.PI);
        }
        /// <summary>
        /// Fisher–Yates shuffle from the back: each step swaps position i - 1 with a random index
        /// in [0, i), possibly itself. The same seed and the same starting order always give the
        /// same result. The typed overloads below run the same steps.
        /// </summary>
        public static void Shuffle<T>(List<T> ToShuffle, int Seed)
        {
            Random Rnd = new Random(Seed);
            int i = ToShuffle.Count;
            while (i > 1)
            {
                int index = (int)(Rnd.NextDouble() * i);
                i--;
                T value = ToShuffle[i];
                ToShuffle[i] = ToShuffle[index];
                ToShuffle[index] = value;
            }
        }
        public static void Shuffle(List<string> ToShuffle, int Seed)
        {
            Random Rnd = new Random(Seed);
            int i = ToShuffle.Count;
            while (i > 1)
            {
                int index = (int)(Rnd.NextDouble() * i);
                i--;
                string value = ToShuffle[i];
                ToShuffle[i] = ToShuffle[index];
                ToShuffle[index] = value;
            }
        }

        public static void Shuffle(List<GameObjectClass> ToShuffle, int Seed)
        {
            Random Rnd = new Random(Seed);
            int i = ToShuffle.Count;
            while (i > 1)
            {
                int index = (int)(Rnd.NextDouble() * i);
                i--;
                GameObjectClass value = ToShuffle[i];
                ToShuffle[i] = ToShuffle[index];
                ToShuffle[index] = value;
            }
        }

        /// <summary>
        /// The only unseeded shuffle, giving a different order on different calls.
        /// </summary>
        public static void Shuffle(List<string> ToShuffle)
        {
            Random Rnd = new Random();
            int i = ToShuffle.Count;
            while (i > 1)
            {
                int index = (int)(Rnd.NextDouble() * i);
                i--;
                string value = ToShuffle[i];
                ToShuffle[i] = ToShuffle[index];
                ToShuffle[index] = value;
            }
        }

        public static void Shuffle(List<Entity> ToShuffle, int Seed)
        {
            Random Rnd = new Random(Seed);
            int i = ToShuffle.Count;
            while (i > 1)
            {
                int index = (int)(Rnd.NextDouble() * i);
                i--;
                Entity value = ToShuffle[i];
                ToShuffle[i] = ToShuffle[index];
                ToShuffle[index] = value;
            }
        }

        public static void Shuffle(List<GameObject> ToShuffle, int Seed)
        {
            Random Rnd = new Random(Seed);
            int i = ToShuffle.Count;
            while (i > 1)
            {
                int index = (int)(Rnd.NextDouble() * i);
                i--;
                GameObject value = ToShuffle[i];
                ToShuffle[i] = ToShuffle[index];
                ToShuffle[index] = value;
            }
        }

        /// <summary>
        /// Component-wise interpolation; Amount outside 0 to 1 extrapolates past either end.
        /// </summary>
        public static Vector2 Lerp(Vector2 First, Vector2 Second, float Amount)
        {
            return new Vector2(MathHelper.Lerp(First.X, Second.X, Amount), MathHelper.Lerp(First.Y, Second.Y, Amount));
        }

        public static Vector3 Lerp(Vector3 First, Vector3 Second, float Amount)
        {
            return new Vector3(MathHelper.Lerp(First.X, Second.X, Amount), MathHelper.Lerp(First.Y, Second.Y, Amount), MathHelper.Lerp(First.Z, Second.Z, Amount));
        }

        /// <summary>
        /// Returns the label of the key bound to an inventory slot by looking up fixed entry names
        /// in the keybind dictionary. An entry missing from the dictionary throws
        /// KeyNotFoundException, and slots not listed return an empty string.
        /// </summary>
        public static string GetSlotName(InventorySlot Slot)
        {
            Dictionary<string, Keybind> keybinds = ScreenManager.instance.KeysBinds;
            if (Slot == InventorySlot.WEAPON_1)
                return KeybindToString(keybinds["攻击1"]);
            if (Slot == InventorySlot.WEAPON_2)
                return KeybindToString(keybinds["攻击2"]);
            if (Slot == InventorySlot.WEAPON_3)
                return KeybindToString(keybinds["攻击3"]);
            if (Slot == InventorySlot.WEAPON_4)
                return KeybindToString(keybinds["攻击4"]);
            if (Slot == InventorySlot.SHIELD)
                return KeybindToString(keybinds["能力"]);
            if (Slot == InventorySlot.ITEM_1)
                return KeybindToString(keybinds["道具1"]);
            if (Slot == InventorySlot.ITEM_2)
                return KeybindToString(keybinds["道具2"]);
            if (Slot == InventorySlot.ITEM_3)
                return KeybindToString(keybinds["道具3"]);
            if (Slot == InventorySlot.ITEM_4)
                return KeybindToString(keybinds["道具4"]);
            if (Slot == InventorySlot.ITEM_5)
                return KeybindToString(keybinds["道具5"]);
            if (Slot == InventorySlot.ITEM_6)
                return KeybindToString(keybinds["道具6"]);
            return "";
        }

        /// <summary>
        /// Produces the short label shown for a binding: button labels when the input helper is in
        /// gamepad mode, otherwise mouse or keyboard labels.
        /// </summary>
        public static string KeybindToString(Keybind keybind)
        {
            if (InputHelper.instance.GamepadMode)
            {
                // The shoulder and trigger labels depend on the Dualshock setting. D-pad labels
                // are shared, and any other button falls back to its enum name.
                if (ScreenManager.instance.GameConfig.Dualshock)
                {
                    if (keybind.Button == Buttons.RightShoulder)
                        return R1;
                    if (keybind.Button == Buttons.RightTrigger)
                        return R2;
                    if (keybind.Button == Buttons.LeftShoulder)
                        return L1;
                    if (keybind.Button == Buttons.LeftTrigger)
                        return L2;
                }
                else
                {
                    if (keybind.Button == Buttons.RightShoulder)
                        return RB;
                    if (keybind.Button == Buttons.RightTrigger)
                        return RT;
                    if (keybind.Button == Buttons.LeftShoulder)
                        return LB;
                    if (keybind.Button == Buttons.LeftTrigger)
                        return LT;
                }

                if (keybind.Button == Buttons.DPadDown)
                    return DOWN;
                if (keybind.Button == Buttons.DPadLeft)
                    return LEFT;
                if (keybind.Button == Buttons.DPadRight)
                    return RIGHT;
                if (keybind.Button == Buttons.DPadUp)
                    return UP;

                return keybind.Button.ToString();
            }
            else
            {
                // Keys.None marks a mouse binding. Wheel flags are checked before the button, and
                // an unlisted mouse button falls back to its enum name.
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.None)
                {
                    if (keybind.isWheeldown)
                        return WheelDown;
                    if (keybind.isWheelup)
                        return WheelUp;
                    if (keybind.MButton == MouseButtons.RightButton)
                        return Mouse2;
                    if (keybind.MButton == MouseButtons.LeftButton)
                        return Mouse1;
                    if (keybind.MButton == MouseButtons.MiddleButton)
                        return Mouse3;
                    if (keybind.MButton == MouseButtons.ExtraButton1)
                        return Mouse4;
                    if (keybind.MButton == MouseButtons.ExtraButton2)
                        return Mouse5;

                    return keybind.MButton.ToString();
                }

                //Keys
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.D0)
                    return s0;
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.D1)
                    return s1;
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.D2)
                    return s2;
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.D3)
                    return s3;
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.D4)
                    return s4;
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.D5)
                    return s5;
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.D6)
                    return s6;
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.D7)
                    return s7;
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.D8)
                    return s8;
                if (keybind.Key == Microsoft.Xna.Framework.Input.Keys.D9)
                    return s9;

                // Keys other than the digit row show their enum name.
                return keybind.Key.ToString();
            }
        }

        /// <summary>
        /// Maps false and true to the OFF and ON labels.
        /// </summary>
        public static string BoolToString(bool bo)
        {
            if (!bo)
                return sOff;
            return sOn;
        }

        /// <summary>
        /// Checks the hundreds remainder first so 11, 12 and 13 (also 111, 212 and so on) take
        /// "th"; otherwise the last digit decides, so 21 gives "21st" and 102 gives "102nd".
        /// Negative input leaves a negative remainder and so always gets "th".
        /// </summary>
        public static string AddOrdinal(int num)
        {
            switch (num % 100)
            {
                case 11:
                case 12:
                case 13:
                    return num + "th";
            }

            switch (num % 10)
            {
                case 1:
                    return num + "st";
                case 2:
                    return num + "nd";
                case 3:
                    return num + "rd";
                default:
                    return num + "th";
            }
        }
        /// <summary>
        /// Moves each channel, alpha included, by Speed as a fraction of full intensity. A channel
        /// is stepped only while it has room to move in that direction, and the float Color
        /// constructor clamps the result to the 0 to 1 range. For example, with Speed 0.1 a channel
        /// at 0.5 goes to 0.6.
        /// </summary>
        public static Color FadeColor(Color color, float Speed)
        {
            float a = color.A / 255f;
            if (Speed > 0 && a < 1f || Speed < 0 && a > 0f)
                a += Speed;

            float b = color.B / 255f;
            if (Speed > 0 && b < 1f || Speed < 0 && b > 0f)
                b += Speed;

            float g = color.G / 255f;
            if (Speed > 0 && g < 1f || Speed < 0 && g > 0f)
                g += Speed;
            float r = color.R / 255f;
            if (Speed > 0 && r < 1f || Speed < 0 && r > 0f)
                r += Speed;
            color = new Color(r, g, b, a);
            return color;
        }
        /// <summary>
        /// Raises each channel by Speed only while it is below the matching channel of MaxColor.
        /// The last step can go past MaxColor, limited only by the 0 to 1 clamp, and a negative
        /// Speed only lowers channels that are still below the cap.
        /// </summary>
        public static Color FadeColor(Color color, Color MaxColor, float Speed)
        {
            float a = color.A / 255f;
            if (a < MaxColor.A / 255f)
                a += Speed;

            float b = color.B / 255f;
            if (b < MaxColor.B / 255f)
                b += Speed;


            float g = color.G / 255f;
            if (g < MaxColor.G / 255f)
                g += Speed;
            float r = color.R / 255f;
            if (r < MaxColor.R / 255f)
                r += Speed;

            color = new Color(r, g, b, a);
            return color;

        }

        /// <summary>
        /// Exact match on opaque black, so any other colour or alpha counts as outside.
        /// </summary>
        public static bool InsideTerrainTest(Color color)
        {
            return color == Color.Black;
        }

        /// <summary>
        /// Linear scan using string equality; an empty list returns false, and a null Item matches
        /// a null entry.
        /// </summary>
        public static bool InStringList(List<string> List, string Item)
        {
            foreach (string S in List)
                if (S == Item)
                    return true;

            return false;
        }
        /// <summary>
        /// Display names for the three listed difficulties; any other value returns an empty
        /// string.
        /// </summary>
        public static string DifficultyToString(Difficulty Diff)
        {
            if (Diff == Difficulty.Easy)
                return "Warrior";
            if (Diff == Difficulty.Medium)
                return "Champion";
            if (Diff == Difficulty.Hard)
                return "Olympian";

            return "";
        }
    }
}
