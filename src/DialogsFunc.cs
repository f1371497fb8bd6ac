using System;
using System.Collections.Generic;
using System.Linq;
using BrashMonkeySpriter;
using Medusa.Physics.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Spine;
using Encoding = System.Text.Encoding;
#if WINDOWS
using System.Windows.Forms;
#endif

namespace Medusa
{
    public class DialogsFunc
    {
        public const float DIALOG_DISPLAY_SPEED = 0.024f;
        public const float DIALOG_PAUSE_PER_WORD = 0.1f;
        public const float MIN_DIALOG_PAUSE_TIME = 2f;
        public const int PORTRAIT_SIZE_X = 265;
        public const int PORTRAIT_SIZE_Y = 285;
        private static List<DialogEvent> PossibleDialogs;
        public static Cue LastCue;

        public static DialogEvent GetDialogEvent(string trigger)
        {
            Campaign campaign = ScreenManager.instance.CurrentCampaign;
            if (PossibleDialogs == null) PossibleDialogs = new List<DialogEvent>();
            PossibleDialogs.Clear();

            Random random = new Random();
            foreach (DialogEvent dialogEvent in Dialogs.DialogEvents)
            {
                if (!string.IsNullOrEmpty(dialogEvent.Trigger) && dialogEvent.Trigger == trigger)
                {
                    if ((campaign == null) || ((!dialogEvent.Tutorial || campaign.GiveTutorial) && ((dialogEvent.MinMoney == 0) || (campaign.Money >= dialogEvent.MinMoney)) && !campaign.DisplayedEvents.Contains(dialogEvent.ID) && ((dialogEvent.RandomChance == 0f) || campaign.GiveTutorial || !(random.NextDouble() > dialogEvent.RandomChance))))
                    {
                        PossibleDialogs.Add(dialogEvent);
                        if (dialogEvent.Tutorial) return dialogEvent;
                    }
                }
            }
            if (PossibleDialogs.Count == 0)
            {
                return null;
            }
            DialogEvent chosen = MiscFunc.RandomElement<DialogEvent>(PossibleDialogs);
            return chosen;
        }

        public static DialogEvent GetDialogEvent(int id)
        {
            foreach (DialogEvent dialogEvent in Dialogs.DialogEvents)
            {
                if (dialogEvent.ID == id)
                {
                    return dialogEvent;
                }
            }
            return null;
        }

        public static DialogEvent GetCurrentDialogEvent()
        {
            if (ScreenManager.instance.DialogEvents.Count <= 0)
            {
                return null;
            }
            return ScreenManager.instance.DialogEvents[0];
        }

        public static void TryDisplayingEvent(string Trigger)
        {
            DialogEvent dialogEvent = GetDialogEvent(Trigger);
            if (dialogEvent != null)
            {
                if (((ScreenManager.instance.DialogEvents.Count == 0) || dialogEvent.ClearOtherDialog) || dialogEvent.PlayAfter)
                {
                    if (dialogEvent.StartDelay > 0f)
                    {
                        dialogEvent.StartTime = ScreenManager.instance.RealTime + dialogEvent.StartDelay;
                        ScreenManager.instance.DelayedDialogEvents.Add(dialogEvent);
                    }
                    else
                    {
                        DisplayEvent(dialogEvent, false);
                    }
                }
            }
        }

        public static void SetDialogInstructions(DialogEvent dialogEvent)
        {
            foreach (DialogLine line in dialogEvent.DialogLines)
            {
                if (!string.IsNullOrEmpty(line.Instruction))
                {
                    if (line.Instruction.Contains("[SelectCat]"))
                    {
                        line.InstructionLine = "Move right/left to select category";
                    }
                    else if (line.Instruction.Contains("[Aim]"))
                    {
                        if (!InputHelper.instance.GamepadMode)
                        {
                            line.InstructionGraphicTex = ScreenManager.instance.Mouse;
                            line.InstructionLine = "Use Mouse to Aim";
                        }
                        else
                        {
                            line.InstructionGraphicTex = ScreenManager.instance.ButtonTextures[Buttons.RightStick];
                            line.InstructionLine = "Use Right Stick to Aim";
                        }
                    }
                    else if (line.Instruction.Contains("[Boost]"))
                    {
                        if (!InputHelper.instance.GamepadMode)
                        {
                            line.InstructionLine = "Use Spacebar to Boost";
                        }
                        else
                        {
                            line.InstructionGraphicTex = ScreenManager.instance.ButtonTextures[Buttons.A];
                            line.InstructionLine = "Use A to Boost";
                        }
                    }
                    else if (line.Instruction.Contains("[SelectShip]"))
                    {
                        if (!InputHelper.instance.GamepadMode)
                        {
                            line.InstructionGraphicTex = ScreenManager.instance.Wasd;
                            line.InstructionLine = "Use WASD keys to select alien derelict";
                        }
                        else
                        {
                            line.InstructionGraphicTex = ScreenManager.instance.ButtonTextures[Buttons.LeftStick];
                            line.InstructionLine = "Use left stick to select alien derelict";
                        }
                    }
                    else if (line.Instruction.Contains("[Wep1]"))
                    {
                        Keybind keybind = ScreenManager.instance.KeysBinds["攻击1"];
                        if (InputHelper.instance.GamepadMode && ScreenManager.instance.ButtonTextures.ContainsKey(keybind.Button))
                        {
                            line.InstructionGraphicTex = ScreenManager.instance.ButtonTextures[keybind.Button];
                        }
                        line.InstructionLine = "Press " + MiscFunc.KeybindToString(keybind);
                    }
                    else if (line.Instruction.Contains("[Wep2]"))
                    {
                        Keybind keybind = ScreenManager.instance.KeysBinds["攻击2"];
                        if (InputHelper.instance.GamepadMode && ScreenManager.instance.ButtonTextures.ContainsKey(keybind.Button))
                        {
                            line.InstructionGraphicTex = ScreenManager.instance.ButtonTextures[keybind.Button];
                        }
                        line.InstructionLine = "Press " + MiscFunc.KeybindToString(keybind);
                    }
                    else if (line.Instruction.Contains("[Wep3]"))
                    {
                        Keybind keybind = ScreenManager.instance.KeysBinds["攻击3"];
                        if (InputHelper.instance.GamepadMode && ScreenManager.instance.ButtonTextures.ContainsKey(keybind.Button))
                        {
                            line.InstructionGraphicTex = ScreenManager.instance.ButtonTextures[keybind.Button];
                        }
                        line.InstructionLine = "Press " + MiscFunc.KeybindToString(keybind);
                    }
                    else if (line.Instruction.Contains("[Wep4]"))
                    {
                        Keybind keybind = ScreenManager.instance.KeysBinds["攻击4"];
                        if (InputHelper.instance.GamepadMode && ScreenManager.instance.ButtonTextures.ContainsKey(keybind.Button))
                        {
                            line.InstructionGraphicTex = ScreenManager.instance.ButtonTextures[keybind.Button];
                        }
                        line.InstructionLine = "Press " + MiscFunc.KeybindToString(keybind);
                    }
                    else if (line.Instruction.Contains("[MapKey]"))
                    {
                        if (InputHelper.instance.GamepadMode)
                        {
                            line.InstructionLine = "Press BACK Button";
                        }
                        else
                        {
                            line.InstructionLine = "Press " + MiscFunc.KeybindToString(ScreenManager.instance.KeysBinds["本地地图"]);
                        }
                    }
                    else if (line.Instruction.Contains("[HealthKey]"))
                    {
                        if (InputHelper.instance.GamepadMode)
                        {
                            line.InstructionLine = "UP button on the Directional Buttons to use repair kit item";
                        }
                        else
                        {
                            line.InstructionLine = "Press " + MiscFunc.KeybindToString(ScreenManager.instance.KeysBinds["道具1"]) + "  to use repair kit item";
                        }
                    }
                }
                if (line.InstructionGraphicTex == null && !string.IsNullOrEmpty(line.InstructionGraphic))
                {
                    try
                    {
                        line.InstructionGraphicTex = ScreenManager.instance.UIDict[line.InstructionGraphic];
                    }
                    catch
                    {
                        if (Engine.instance != null)
                        {
                            Engine.instance.AddDevConsoleText("Couldn't load instruction graphic: " + line.InstructionGraphic);
                        }
                    }
                }
            }
        }

        public static void DisplayEvent(DialogEvent dialogEvent, bool Force = false)
        {
            if (ScreenManager.instance.GameConfig.NoDialog)
            {
                return;
            }
            if (ScreenManager.instance.CurrentCampaign != null)
            {
                if (!Force && ScreenManager.instance.CurrentCampaign.DisplayedEvents.Contains(dialogEvent.ID))
                {
                    return;
                }
                ScreenManager.instance.CurrentCampaign.DisplayedEvents.Add(dialogEvent.ID);
            }
            dialogEvent = SerializeHelper.CloneObject<DialogEvent>(dialogEvent);
            SetDialogInstructions(dialogEvent);
            if (!string.IsNullOrEmpty(dialogEvent.ArtifactClassfile))
            {
                dialogEvent.ArtifactClass = Classes.ArtifactClasses[dialogEvent.ArtifactClassfile];
            }

            if (!string.IsNullOrEmpty(dialogEvent.AnimationFile))
            {
                Atlas atlas;
                if (!ScreenManager.instance.SpineAtlases.ContainsKey(dialogEvent.AnimationFile))
                {
                    atlas = new Atlas("Content/Dialog/Spine/" + dialogEvent.AnimationFile + ".atlas", new XnaTextureLoader(ScreenManager.instance.GraphicsDevice));
                    ScreenManager.instance.SpineAtlases.Add(dialogEvent.AnimationFile, atlas);
                }
                else
                {
                    atlas = ScreenManager.instance.SpineAtlases[dialogEvent.AnimationFile];
                }
                SkeletonData skeletonData;
                if (!ScreenManager.instance.SpineSkeletonData.ContainsKey(dialogEvent.AnimationFile))
                {
                    SkeletonJson json = new SkeletonJson(atlas);
                    skeletonData = json.ReadSkeletonData("Content/Dialog/Spine/" + dialogEvent.AnimationFile + ".json");
                    ScreenManager.instance.SpineSkeletonData.Add(dialogEvent.AnimationFile, skeletonData);
                }
                else
                {
                    skeletonData = ScreenManager.instance.SpineSkeletonData[dialogEvent.AnimationFile];
                }
                Skeleton skeleton = new Skeleton(skeletonData);
                AnimationStateData stateData = new AnimationStateData(skeleton.Data);
                AnimationState animationState = new AnimationState(stateData);
                stateData.DefaultMix = 0.5f;
                animationState.SetAnimation(0, "idle", true);
                if (!string.IsNullOrEmpty(dialogEvent.CurrentDialogLine.Animation))
                {
                    animationState.SetAnimation(1, dialogEvent.CurrentDialogLine.Animation, true);
                }
                if ((ScreenManager.instance.CurrentCampaign != null) && !string.IsNullOrEmpty(dialogEvent.CurrentDialogLine.AddTriggerBefore))
                {
                    ScreenManager.instance.CurrentCampaign.AddTrigger(dialogEvent.CurrentDialogLine.AddTriggerBefore);
                }
                dialogEvent.Skeleton = skeleton;
                dialogEvent.AnimationState = animationState;
                if (dialogEvent.AnimationFile == "deerlady")
                {
                    dialogEvent.CharacterName = "Captain";
                }
                else if (dialogEvent.AnimationFile == "scientist")
                {
                    dialogEvent.CharacterName = "Scientist";
                }
                else if (dialogEvent.AnimationFile == "engineer")
                {
                    dialogEvent.CharacterName = "Engineer";
                }
                else if (dialogEvent.AnimationFile == "contractor")
                {
                    dialogEvent.CharacterName = "Contractor";
                }
            }

            if (string.IsNullOrEmpty(dialogEvent.SpriterAnimationFile))
            {
                if (dialogEvent.AnimationFile == "deerlady")
                {
                    dialogEvent.SpriterAnimationFile = "deerlady/deerlady_lipsync";
                }
                else if (dialogEvent.AnimationFile == "scientist")
                {
                    dialogEvent.SpriterAnimationFile = "scientist/scientist_lip_sync";
                }
                else if (dialogEvent.AnimationFile == "engineer")
                {
                    dialogEvent.SpriterAnimationFile = "engineer/engineer_lip_sync";
                }
                else if (dialogEvent.AnimationFile == "contractor")
                {
                    dialogEvent.SpriterAnimationFile = "contractor/contractor_lip_sync";
                }
            }
            if (!string.IsNullOrEmpty(dialogEvent.SpriterAnimationFile))
            {
                CharacterModel model = ScreenManager.instance.Content.Load<CharacterModel>("Dialog\\Spine\\" + dialogEvent.SpriterAnimationFile);
                dialogEvent.SpriterAnim = model.CreateAnimator("lip_sync");
            }
            if (dialogEvent.ClearOtherDialog)
            {
                ScreenManager.instance.DialogEvents.Clear();
            }
            ScreenManager.instance.DialogEvents.Add(dialogEvent);
            dialogEvent.Forced = Force;
        }

        public static void ClearEvents(bool clearDisplayedEvents = false)
        {
            if (clearDisplayedEvents && (ScreenManager.instance.CurrentCampaign != null))
            {
                ScreenManager.instance.CurrentCampaign.DisplayedEvents = new List<int>();
            }
            ScreenManager.instance.DialogEvents = new List<DialogEvent>();
            ScreenManager.instance.DelayedDialogEvents = new List<DialogEvent>();
        }

        public static void UpdateEvents(GameTime gameTime, float timeScale = 1f)
        {
            if (ScreenManager.instance.GameConfig.DeveloperMode)
            {
                timeScale = ScreenManager.instance.GameConfig.DialogSpeed;
            }
            float elapsed = ((float)gameTime.ElapsedGameTime.TotalSeconds) * timeScale;
            if (ScreenManager.instance.DialogEvents.Count > 0)
            {
#region Update
                DialogEvent dialogEvent = ScreenManager.instance.DialogEvents[0];
                if (dialogEvent.FirstUpdate)
                {
                    DialogLine intro = new DialogLine();
                    DialogLine outro = new DialogLine();
                    intro.Text = dialogEvent.IntroText;
                    intro.Static = 1f;
                    intro.PlayThroughStatic = true;
                    intro.Skippable = false;
                    intro.Animation = "idle";
                    intro.Sound = "UI_ST_Transmission_Start";
                    intro.PauseMultiply = 0.15f;
                    intro.Intro = true;
                    dialogEvent.DialogLines.Insert(0, intro);
                    outro.Text = dialogEvent.OutroText;
                    outro.Static = 1f;
                    outro.PlayThroughStatic = true;
                    outro.Skippable = false;
                    outro.Animation = "idle";
                    outro.Sound = "UI_ST_Transmission_End";
                    outro.PauseMultiply = 0.15f;
                    outro.Outro = true;
                    dialogEvent.DialogLines.Add(outro);
                    dialogEvent.FirstUpdate = false;
                }
                DialogLine currentDialogLine = dialogEvent.CurrentDialogLine;
                if (!string.IsNullOrEmpty(currentDialogLine.Sound) && !currentDialogLine.PlayedSound)
                {
                    if ((dialogEvent.CurrentStaticAlpha < 0.2f) || currentDialogLine.PlayThroughStatic)
                    {
                        string sound = currentDialogLine.Sound;
                        if (!string.IsNullOrEmpty(sound))
                        {
                            SoundBank soundBankDialog = ScreenManager.instance.SoundBankDialog;
                            if (sound.Contains("UI_ST_"))
                            {
                                soundBankDialog = ScreenManager.instance.SoundBank;
                            }
                            try
                            {
                                dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].SoundCue = soundBankDialog.GetCue(dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].Sound);
                                dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].SoundCue.Play();
                                DialogsFunc.LastCue = dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].SoundCue;
                            }
                            catch
                            {
                                ScreenManager.instance.console.AddToLog("Could not play sound - " + dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].Sound);
                            }
                            if (dialogEvent.SpriterAnim != null)
                            {
                                string animationName = dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].Sound;
                                if (sound.Contains("Transmission"))
                                {
                                    animationName = "idle";
                                }
                                try
                                {
                                    dialogEvent.SpriterAnim.ChangeAnimation(animationName);
                                }
                                catch
                                {
                                    ScreenManager.instance.console.AddToLog("Could not find Spriter animation for - " + dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].Sound);
                                }
                            }
                        }
                        if ((dialogEvent.AnimationState != null) && !string.IsNullOrEmpty(dialogEvent.CurrentDialogLine.Animation))
                        {
                            dialogEvent.AnimationState.SetAnimation(1, dialogEvent.CurrentDialogLine.Animation, true);
                        }
                        currentDialogLine.PlayedSound = true;
                    }
                }
                if (dialogEvent.Skeleton != null)
                {
                    dialogEvent.AnimationState.Update(elapsed);
                    dialogEvent.AnimationState.Apply(dialogEvent.Skeleton);
                    dialogEvent.Skeleton.UpdateWorldTransform();
                }
                if ((dialogEvent.SpriterAnim != null) && (dialogEvent.Skeleton != null))
                {
                    Bone lips = dialogEvent.Skeleton.FindBone("lips");
                    if (lips != null)
                    {
                        dialogEvent.SpriterAnim.Location = new Vector2((float)(ScreenManager.instance.DialogPortrait.Width / 2), (float)(ScreenManager.instance.DialogPortrait.Height / 2)) + new Vector2(lips.WorldX, lips.WorldY);
                        dialogEvent.SpriterAnim.Scale = 1f;
                        dialogEvent.SpriterAnim.Rotation = MathHelper.PiOver2 - MathHelper.ToRadians(lips.WorldRotation);
                        dialogEvent.SpriterAnim.FlipX = false;
                        dialogEvent.SpriterAnim.FlipY = false;
                        dialogEvent.SpriterAnim.Color = new Color(dialogEvent.Skeleton.R, dialogEvent.Skeleton.G, dialogEvent.Skeleton.B);
                        double amount = gameTime.ElapsedGameTime.Milliseconds;
                        amount *= 1.05;
                        try
                        {
                            dialogEvent.SpriterAnim.Update(amount);
                        }
                        catch (Exception exception)
                        {
                            ScreenManager.instance.console.AddErrorToLog("Lip Sync Error: " + exception.Message);
                            dialogEvent.SpriterAnim = null;
                        }
                    }
                }
                dialogEvent.TargetAlpha = 1f;
                dialogEvent.TargetDropProgress = 1f;
                if (currentDialogLine.Skippable && InputHelper.instance.IsMenuSelect())
                {
                    if (!currentDialogLine.FirstSkip)
                    {
                        currentDialogLine.FirstSkip = true;
                    }
                    else
                    {
                        currentDialogLine.CurrentCharCount = currentDialogLine.Text.Length + 10;
                        dialogEvent.LinePauseAccumulator = currentDialogLine.PauseLength;
                        if ((currentDialogLine.SoundCue != null) && currentDialogLine.SoundCue.IsPlaying)
                        {
                            currentDialogLine.SoundCue.Stop(AudioStopOptions.Immediate);
                        }
                        if (dialogEvent.SpriterAnim != null)
                        {
                            dialogEvent.SpriterAnim.ChangeAnimation("idle");
                        }
                    }
                }
                float lineSpeed = dialogEvent.LineSpeed;
                if (currentDialogLine.LineSpeed != 1f)
                {
                    lineSpeed = currentDialogLine.LineSpeed;
                }
                if (ScreenManager.instance.TestLineSpeed != 0f)
                {
                    lineSpeed = ScreenManager.instance.TestLineSpeed;
                }
                float charDelay = 0.024f * lineSpeed;
                int index = currentDialogLine.CurrentCharCount;
                string dialogWrappedText = ScreenManager.instance.GetDialogWrappedText(currentDialogLine);
                if (index >= 1 && index < dialogWrappedText.Length)
                {
                    string previousChar = dialogWrappedText[index - 1].ToString();
                    if (previousChar == "-")
                    {
                        if (index >= 2 && dialogWrappedText[index - 2].ToString() == " ")
                        {
                            charDelay *= 10f;
                        }
                    }
                    else if (previousChar == "," || previousChar == "!" || previousChar == "." || previousChar == "?" || previousChar == ":")
                    {
                        charDelay *= 10f;
                    }
                }

                currentDialogLine.CharAccumulator += elapsed;
                if (currentDialogLine.CurrentCharCount < (currentDialogLine.Text.Length + 10))
                {
                    if ((dialogEvent.CurrentStaticAlpha < 0.2f) || currentDialogLine.PlayThroughStatic)
                    {
                        if (currentDialogLine.CharAccumulator >= charDelay)
                        {
                            currentDialogLine.CharAccumulator -= charDelay;
                            currentDialogLine.CurrentCharCount++;
                        }
                    }
                    else
                    {
                        currentDialogLine.CharAccumulator = 0f;
                    }
                }
                else
                {
                    bool soundFinished = false;
                    if (!currentDialogLine.PauseBeforeNext && (currentDialogLine.SoundCue != null) && !currentDialogLine.SoundCue.IsPlaying)
                    {
                        soundFinished = true;
                    }
                    dialogEvent.LinePauseAccumulator += elapsed;
                    if (soundFinished || (dialogEvent.LinePauseAccumulator >= currentDialogLine.PauseLength))
                    {
                        Campaign current = ScreenManager.instance.CurrentCampaign;
                        if (!dialogEvent.Forced && !ScreenManager.instance.DialogTestMode && !string.IsNullOrEmpty(currentDialogLine.OffTrigger) && (current != null) && !current.IsTriggered(currentDialogLine.OffTrigger))
                        {
                            if (!string.IsNullOrEmpty(dialogEvent.CurrentDialogLine.AnimationEnd) && !dialogEvent.CurrentDialogLine.AnimationEndUsed)
                            {
                                dialogEvent.AnimationState.SetAnimation(1, dialogEvent.CurrentDialogLine.AnimationEnd, true);
                                dialogEvent.CurrentDialogLine.AnimationEndUsed = true;
                            }
                        }
                        else
                        {
                            if ((current != null) && !string.IsNullOrEmpty(dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].AddTriggerAfter))
                            {
                                current.AddTrigger(dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].AddTriggerAfter);
                            }
                            if (dialogEvent.CurrentDialogLineIndex + 1 < dialogEvent.DialogLines.Count)
                            {
                                dialogEvent.LinePauseAccumulator = 0f;
                                dialogEvent.CurrentDialogLineIndex++;
                                currentDialogLine = dialogEvent.CurrentDialogLine;
                                if ((current != null) && !string.IsNullOrEmpty(dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].AddTriggerBefore))
                                {
                                    current.AddTrigger(dialogEvent.DialogLines[dialogEvent.CurrentDialogLineIndex].AddTriggerBefore);
                                }
                            }
                            else
                            {
                                dialogEvent.TargetAlpha = 0f;
                                dialogEvent.TargetDropProgress = 0f;
                                if (dialogEvent.CurrentAlpha <= 0.01f)
                                {
                                    ScreenManager.instance.DialogEvents.RemoveAt(0);
                                }
                            }
                        }
                    }
                }
                dialogEvent.CurrentAlpha += (dialogEvent.TargetAlpha - dialogEvent.CurrentAlpha) / 20f;
                dialogEvent.CurrentStaticAlpha += (currentDialogLine.Static - dialogEvent.CurrentStaticAlpha) / 30f;
                if (dialogEvent.CurrentDropProgress < dialogEvent.TargetDropProgress)
                {
                    dialogEvent.CurrentDropProgress += 0.04f;
                }
                else if (dialogEvent.CurrentDropProgress > dialogEvent.TargetDropProgress)
                {
                    dialogEvent.CurrentDropProgress -= 0.04f;
                }
                dialogEvent.CurrentDropProgress = Math.Min(1f, Math.Max(0f, dialogEvent.CurrentDropProgress));
#endregion
            }
        }
    }
}
