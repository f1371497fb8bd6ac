/*
 * Runs a character-select panel for one player. The constructor fills parallel lists per playable
 * class: a Spine skeleton and animation state for each allowed skin, a wrapped description with
 * hull and loadout cost, a starting loadout, an icon and unlock flags, all indexed by character
 * index and then skin index. HandleInput moves selectedCharacterIndex and selectedSkinIndex with
 * wrap-around, and on select either opens a confirmation box to spend artifacts or commits the
 * choice through SelectPlayerClass and calls OnFinished. Update animates the current skeleton and
 * eases the alpha and the icon strip offset. PreDraw renders that skeleton into charRT and draws
 * the glow pass; Draw draws the normal pass and shows whatever PreDraw last rendered into charRT.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nuclex.UserInterface;
using Spine;

namespace Medusa
{
	public class CharacterSelect
	{
		/// <summary>
		/// Offscreen target, 225 by 250 scaled pixels, that holds the skeleton preview; its width
		/// and height also place every panel drawn to its right and below it.
		/// </summary>
		private RenderTarget2D charRT;

		private ScreenManager screenManager;

		private SpriteBatch spriteBatch;

		private ArtifactSave artifactSave;

		/// <summary>
		/// Multiplies every layout constant in this class; at 2.0, for example, totalWidth becomes
		/// 1652 pixels.
		/// </summary>
		private float screenScale;

		/// <summary>
		/// Already multiplied by screenScale, so layout code adds it directly without scaling it
		/// again.
		/// </summary>
		private float margin;

		private Color red;

		private Color green;

		private Color blue;

		private Color purple;

		private List<CharacterClass> charClasses;

		/// <summary>
		/// Outer index matches charClasses; inner index is the skin index shared with
		/// charAnimStates, charSkinsUnlocked and charSkinAtlases.
		/// </summary>
		private List<List<Skeleton>> charSkeletons;

		private List<List<AnimationState>> charAnimStates;

		private List<List<SkinAtlas>> charSkinAtlases;

		/// <summary>
		/// Game object keys listed by DrawTech, with duplicates and entries containing "none"
		/// removed by the constructor.
		/// </summary>
		private List<List<string>> charStartLoadouts;

		private List<Texture2D> charIcons;

		private List<bool> charUnlocked;

		private List<List<bool>> charSkinsUnlocked;

		private List<string> charDescriptions;

		private SpriteFont charDescFont;

		private float charDescTextScale;

		/// <summary>
		/// Kept within charClasses by the wrap-around in HandleInput.
		/// </summary>
		private int selectedCharacterIndex;

		private int selectedSkinIndex;

		private float totalWidth;

		private float totalHeight;

		private float descWidth;

		/// <summary>
		/// Written by DrawDescription and read by DrawActionText in the same pass, which is why
		/// both passes call DrawDescription first.
		/// </summary>
		private float lastDescHeight;

		/// <summary>
		/// Every per-frame method returns at once while this is false; Update clears it once the
		/// fade-out ends, and nothing in this class sets it true.
		/// </summary>
		public bool Visible;

		/// <summary>
		/// Set when a choice is committed; it blocks further input and switches Update to the
		/// faster fade-out.
		/// </summary>
		public bool DoneSelecting;

		/// <summary>
		/// Starts at 0, so the panel fades in toward targetAlpha, which starts at 1 and drops to 0
		/// on commit.
		/// </summary>
		private float currentAlpha;

		private float targetAlpha = 1f;

		private float currentIconOffset;

		private float targetIconOffset;

		public Action OnFinished;

		public Action AfterUnload;

		/// <summary>
		/// Moves the origin to the centre of charRT, so the skeleton's root is drawn in the middle
		/// of the preview.
		/// </summary>
		private Matrix charMatrix;

		/// <summary>
		/// Screen position of the panel's top-left corner, chosen so the totalWidth by totalHeight
		/// area is centred on screen.
		/// </summary>
		private Vector2 topLeft;

		private Texture2D lockedSkinIcon;

		private PlayerProperties playerProperties;

		/// <summary>
		/// Gamepad index restored on commit, because HandleInput overwrites input.CurrentGamepad
		/// with this player's slot.
		/// </summary>
		public int OldGamepadIndex;

		private bool useGamepad;

		/// <summary>
		/// Reads all layout and colours from ScreenManager.instance, so the screen manager, its
		/// profile and the current campaign must exist before construction.
		/// </summary>
		public CharacterSelect(PlayerProperties playerProperties, bool useGamepad = false)
		{
			this.playerProperties = playerProperties;
			this.useGamepad = useGamepad;
			OldGamepadIndex = InputHelper.instance.CurrentGamepad;
			screenManager = ScreenManager.instance;
			spriteBatch = screenManager.SpriteBatch;
			screenScale = screenManager.ScreenScale;
			artifactSave = screenManager.Profile.ArtifactSave;
			margin = screenScale * screenManager.UiMargin;
			red = screenManager.UiRed;
			green = screenManager.UiGreen;
			blue = screenManager.UiBlue;
			purple = screenManager.UiPurple;
			totalWidth = 826f * screenScale;
			totalHeight = 386f * screenScale;
			descWidth = 460f * screenScale;
			charDescFont = screenManager.Fonts.VCR_22;
			charDescTextScale = 0.6f * screenScale;
			lockedSkinIcon = screenManager.Content.Load<Texture2D>("UI\\skin-locked");
			topLeft = screenManager.ScreenCenter + new Vector2(totalWidth * -0.5f, totalHeight * -0.5f);
			charRT = new RenderTarget2D(screenManager.GraphicsDevice, (int)(225f * screenScale), (int)(250f * screenScale));
			// Translation only, so the skeleton keeps the scale that SkeletonJson baked in below.
			charMatrix = Matrix.CreateTranslation(new Vector3(charRT.Width * 0.5f, charRT.Height * 0.5f, 0f));
			charClasses = new List<CharacterClass>();
			charSkeletons = new List<List<Skeleton>>();
			charAnimStates = new List<List<AnimationState>>();
			charStartLoadouts = new List<List<string>>();
			charIcons = new List<Texture2D>();
			charUnlocked = new List<bool>();
			charSkinsUnlocked = new List<List<bool>>();
			charDescriptions = new List<string>();
			charSkinAtlases = new List<List<SkinAtlas>>();
			// The order of PlayerClasses fixes the character index order used by every list and by
			// the icon strip.
			foreach (string playerClass in SingleplayerSettings.Instance.PlayerClasses)
			{
				CharacterClass characterClass = Classes.CharacterClasses["Players\\" + playerClass];
				// Developer-only classes are left out entirely unless developer mode is on, so
				// they get no index.
				if (characterClass.DevOnly && !screenManager.GameConfig.DeveloperMode)
				{
					continue;
				}
				// A non-lead player only gets the class the lead player already chose.
				if (playerProperties.PlayerSlot != 0 && screenManager.CurrentCampaign.ActivePlayerProperties[0].SelectedClass != characterClass)
				{
					continue;
				}
				charSkeletons.Add(new List<Skeleton>());
				charAnimStates.Add(new List<AnimationState>());
				charSkinsUnlocked.Add(new List<bool>());
				charSkinAtlases.Add(new List<SkinAtlas>());
				foreach (SkinAtlas skinAtlas in characterClass.SkinAtlases)
				{
					// For a non-lead player the skin the lead already wears is skipped, so the
					// inner lists can be shorter than the class's SkinAtlases and skin indices do
					// not match that list. A class with one skin keeps it, so the lists are never
					// empty.
					if (playerProperties.PlayerSlot == 0 || characterClass.SkinAtlases.Count == 1 || !(screenManager.CurrentCampaign.ActivePlayerProperties[0].SelectedSkinName == skinAtlas.Atlas))
					{
						// Each skin loads its own atlas and parses the skeleton JSON again, giving
						// one independent Skeleton per skin.
						Atlas atlas = new Atlas("Content/Spine/" + skinAtlas.Atlas + ".atlas", new XnaTextureLoader(screenManager.GraphicsDevice));
						SkeletonJson skeletonJson = new SkeletonJson(atlas);
						// Scaling at load time sizes the skeleton in screen pixels, so charMatrix
						// needs no scale.
						skeletonJson.Scale = screenScale;
						Skeleton skeleton = new Skeleton(skeletonJson.ReadSkeletonData("Content/Spine/" + characterClass.SpineAnimation + ".json"));
						AnimationStateData stateData = new AnimationStateData(skeleton.Data);
						AnimationState animationState = new AnimationState(stateData);
						// Sets a half-second crossfade between animations; only the looping idle
						// animation is set here.
						stateData.DefaultMix = 0.5f;
						skeleton.HasNormalMap = atlas.HasNormalMap;
						skeleton.HasEmissiveMap = atlas.HasEmissiveMap;
						skeleton.HasRefractionMap = atlas.HasRefractionMap;
						animationState.SetAnimation(0, "idle", loop: true);
						charSkeletons[charSkeletons.Count - 1].Add(skeleton);
						charAnimStates[charAnimStates.Count - 1].Add(animationState);
						// Stores the unlock state known at load time; ConfirmSkinUnlock updates
						// this entry when a skin is bought later.
						charSkinsUnlocked[charSkinsUnlocked.Count - 1].Add(screenManager.Profile.ArtifactSave.UnlockedSkins.Contains(skinAtlas.Atlas));
						charSkinAtlases[charSkinAtlases.Count - 1].Add(skinAtlas);
					}
				}
				charClasses.Add(characterClass);
				string description = characterClass.Description;
				// Arcade mode shows the starting hull and any other mode the maximum hull, so the
				// text differs by campaign type.
				if (screenManager.CurrentCampaign.ArcadeMode)
				{
					description = description + "\n-START HULL: " + characterClass.StartHull;
				}
				else
				{
					description = description + "\n-MAX HULL: " + characterClass.MaxHull;
				}
				description = description + "\n-BASE LOADOUT COST: $" + GetStartingLoadoutCost(characterClass) + "k";
				// Wrapped to the description box width minus a margin on each side, which matches
				// the inner offset DrawDescription uses for the text.
				charDescriptions.Add(MiscFunc.textWrap(charDescFont, description, descWidth - margin * 2f, charDescTextScale));
				// Builds the displayed loadout: every StartLoadOut entry first, then
				// StartItemLoadOut and, outside arcade mode, StartLoadOutBase, skipping "none"
				// entries and keys already present. For example [A] plus [A, none] gives [A].
				List<string> loadout = new List<string>();
				foreach (string item in characterClass.StartLoadOut)
				{
					loadout.Add(item);
				}
				foreach (string item2 in characterClass.StartItemLoadOut)
				{
					if (!item2.Contains("none") && !loadout.Contains(item2))
					{
						loadout.Add(item2);
					}
				}
				if (!screenManager.CurrentCampaign.ArcadeMode)
				{
					foreach (string item3 in characterClass.StartLoadOutBase)
					{
						if (!item3.Contains("none") && !loadout.Contains(item3))
						{
							loadout.Add(item3);
						}
					}
				}
				charStartLoadouts.Add(loadout);
				charUnlocked.Add(screenManager.Profile.ArtifactSave.UnlockedCharacters.Contains(characterClass.PlayerType));
				// Falls back to the gunhead icon when loading the icon named after the player type
				// throws, so charIcons stays the same length as charClasses.
				try
				{
					Texture2D item = screenManager.Content.Load<Texture2D>("UI\\Ingame\\char-" + characterClass.PlayerType.ToString().ToLower());
					charIcons.Add(item);
				}
				catch
				{
					charIcons.Add(screenManager.Content.Load<Texture2D>("UI\\Ingame\\char-gunhead"));
				}
				// Runs on every class iteration, but only one class survives the filter for a
				// non-lead player, so the lead's class is the one entry of charClasses.
				if (playerProperties.PlayerSlot != 0)
				{
					PlayerProperties leadProperties = screenManager.CurrentCampaign.ActivePlayerProperties[0];
					selectedCharacterIndex = charClasses.IndexOf(leadProperties.SelectedClass);
				}
			}
		}

		/// <summary>
		/// Frees the render target; call it only once PreDraw and Draw no longer run, since both
		/// use charRT.
		/// </summary>
		public void Unload()
		{
			charRT.Dispose();
		}

		private bool IsCharUnlocked(int index)
		{
			// The AccessAll setting overrides the saved unlock flags; IsCharSkinUnlocked below
			// does the same for skins.
			if (screenManager.GameConfig.AccessAll)
			{
				return true;
			}
			return charUnlocked[index];
		}

		private bool IsCharSkinUnlocked(int charIndex, int skinIndex)
		{
			if (screenManager.GameConfig.AccessAll)
			{
				return true;
			}
			return charSkinsUnlocked[charIndex][skinIndex];
		}

		/// <summary>
		/// Sums the price of each StartLoadOut entry with the amount at the same index in
		/// StartLoadOutAmounts, each StartItemLoadOut entry priced alone, and armour at StartHull,
		/// then truncates the total to int for the "$...k" line.
		/// </summary>
		private int GetStartingLoadoutCost(CharacterClass charClass)
		{
			float cost = 0f;
			for (int i = 0; i < charClass.StartLoadOut.Count; i++)
			{
				string key = charClass.StartLoadOut[i];
				int amount = charClass.StartLoadOutAmounts[i];
				GameObjectClass gameObjectClass = Classes.GameObjectClasses[key];
				cost += Campaign.GetItemPrice(gameObjectClass, amount);
			}
			for (int j = 0; j < charClass.StartItemLoadOut.Count; j++)
			{
				string itemKey = charClass.StartItemLoadOut[j];
				GameObjectClass itemClass = Classes.GameObjectClasses[itemKey];
				cost += Campaign.GetItemPrice(itemClass);
			}
			cost += Campaign.GetArmorPrice(charClass, charClass.StartHull);
			return (int)cost;
		}

		private void RenderSkeleton()
		{
			// Saves the current render targets so the pop below restores them after drawing into
			// charRT.
			GraphicsDeviceHelpers.PushRenderTargets(screenManager.GraphicsDevice);
			SkeletonMeshRenderer skeletonRenderer = screenManager.SkeletonRenderer;
			Skeleton skeleton = charSkeletons[selectedCharacterIndex][selectedSkinIndex];
			screenManager.GraphicsDevice.SetRenderTarget(charRT);
			screenManager.GraphicsDevice.Clear(Color.Transparent);
			if (IsCharUnlocked(selectedCharacterIndex))
			{
				skeletonRenderer.BeginColor(charMatrix);
			}
			else
			{
				// A locked suit is drawn as a solid black silhouette, using the same skeleton
				// pose.
				skeletonRenderer.CurrentEffect = skeletonRenderer.SilhEffect;
				skeletonRenderer.BeginSilhouette(charMatrix, new Vector4(0f, 0f, 0f, 1f));
			}
			skeletonRenderer.Draw(skeleton);
			skeletonRenderer.End();
			// Restores the colour effect for later skeleton draws in the frame, whichever branch
			// ran above.
			skeletonRenderer.CurrentEffect = skeletonRenderer.ColorEffect;
			GraphicsDeviceHelpers.PopRenderTargets(screenManager.GraphicsDevice);
			// Clears the restored target as well, so this must run before anything else is drawn
			// to it in the frame; PreDraw calls it before starting its sprite batch.
			screenManager.GraphicsDevice.Clear(Color.Transparent);
		}

		/// <summary>
		/// The glow pass draws only a green border; the normal pass draws the rendered skeleton and
		/// a white border, both 120 scaled pixels below topLeft.
		/// </summary>
		private void DrawPreview(bool isGlow)
		{
			Color color = (isGlow ? green : Color.White) * currentAlpha;
			Vector2 position = new Vector2(topLeft.X, topLeft.Y + 120f * screenScale);
			if (!isGlow)
			{
				spriteBatch.Draw(charRT, position, null, Color.White * currentAlpha, 0f, Vector2.Zero, 1f, SpriteEffects.None, 0f);
			}
			screenManager.DrawBorderedBox(position.X, position.Y, charRT.Width, charRT.Height, color, (int)(5f * screenScale));
		}

		/// <summary>
		/// The name is centred within the description column, with "&lt;" at its left edge and
		/// "&gt;" right-aligned to its right edge.
		/// </summary>
		private void DrawTitle(bool isGlow)
		{
			Color color = (isGlow ? green : Color.White) * currentAlpha;
			CharacterClass characterClass = charClasses[selectedCharacterIndex];
			SpriteFont font = screenManager.Fonts.VCR_28;
			float scale = 0.8f * screenScale;
			string text = characterClass.DisplayName.ToUpper();
			Vector2 textSize = font.MeasureString(text) * scale;
			Vector2 leftPosition = new Vector2(topLeft.X + charRT.Width + margin, topLeft.Y + 80f * screenScale);
			Vector2 rightPosition = new Vector2(topLeft.X + charRT.Width + margin + descWidth - font.MeasureString(">").X * scale, topLeft.Y + 80f * screenScale);
			Vector2 namePosition = new Vector2(topLeft.X + charRT.Width + margin + descWidth * 0.5f - textSize.X * 0.5f, topLeft.Y + 80f * screenScale);
			spriteBatch.DrawString(font, "<", leftPosition, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
			spriteBatch.DrawString(font, ">", rightPosition, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
			spriteBatch.DrawString(font, text, namePosition, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
		}

		private void DrawDescription(bool isGlow)
		{
			CharacterClass characterClass = charClasses[selectedCharacterIndex];
			string text = charDescriptions[selectedCharacterIndex];
			Vector2 textSize = charDescFont.MeasureString(text) * charDescTextScale;
			Color color = (isGlow ? green : Color.White) * currentAlpha;
			Vector2 boxPosition = new Vector2(topLeft.X + charRT.Width + margin, topLeft.Y + 120f * screenScale);
			Vector2 textPosition = boxPosition + new Vector2(margin, margin);
			// Box height follows the measured wrapped text plus a margin above and below, so
			// longer descriptions push the action text down.
			lastDescHeight = textSize.Y + margin * 2f;
			screenManager.DrawBorderedBox(boxPosition.X, boxPosition.Y, descWidth, lastDescHeight, color, (int)(5f * screenScale));
			spriteBatch.DrawString(charDescFont, text, textPosition, color, 0f, Vector2.Zero, charDescTextScale, SpriteEffects.None, 0f);
		}

		/// <summary>
		/// The strip starts at the middle of the description column and is shifted by
		/// currentIconOffset, with icon i placed at i times (scaled icon width plus half a margin).
		/// Update aims the offset at minus the selected index times that step, so the selected icon
		/// settles at the strip start: a 32-pixel icon with a 20-pixel margin gives a step of 42,
		/// and index 2 gives an offset of -84.
		/// </summary>
		private void DrawIcons(bool isGlow)
		{
			float spacing = margin * 0.5f;
			Vector2 stripPosition = new Vector2(topLeft.X + charRT.Width + spacing + descWidth * 0.5f + currentIconOffset, topLeft.Y);
			for (int i = 0; i < charClasses.Count; i++)
			{
				bool selected = selectedCharacterIndex == i;
				float iconAlpha = (selected ? 1f : 0.3f);
				// In the glow pass unlocked classes glow green and locked ones red; every icon
				// except the selected one is drawn at 30% alpha.
				Color color = (IsCharUnlocked(i) ? green : Color.Red);
				Color tint = (isGlow ? color : Color.White) * currentAlpha * iconAlpha;
				Texture2D icon = charIcons[i];
				Vector2 position = stripPosition + new Vector2((icon.Width * screenScale + spacing) * i, 0f);
				spriteBatch.Draw(icon, position, null, tint, 0f, Vector2.Zero, screenScale, SpriteEffects.None, 0f);
			}
		}

		private void DrawTech(bool isGlow)
		{
			List<string> loadout = charStartLoadouts[selectedCharacterIndex];
			Vector2 initPos = new Vector2(topLeft.X + charRT.Width + margin + descWidth + margin, topLeft.Y + 120f * screenScale);
			Color color = (isGlow ? green : Color.White) * currentAlpha;
			for (int i = 0; i < loadout.Count; i++)
			{
				GameObjectClass obj = Classes.GameObjectClasses[loadout[i]];
				Vector2 position = initPos;
				// The first five items stack in one column; later items start a second column from
				// the top, so item 6 sits in column two, row one.
				if (i > 4)
				{
					position += new Vector2(screenManager.ItemBox.Width * screenScale + margin * 0.5f, (i - 5) * (screenManager.ItemBox.Height * screenScale + margin * 0.5f));
				}
				else
				{
					position += new Vector2(0f, i * (screenManager.ItemBox.Height * screenScale + margin * 0.5f));
				}
				screenManager.DrawItemBox(obj, position, color, 1f);
			}
		}

		private void DrawActionText(bool isGlow)
		{
			CharacterClass characterClass = charClasses[selectedCharacterIndex];
			// Placed under the description box, using the height DrawDescription stored earlier in
			// the same pass.
			Vector2 position = new Vector2(topLeft.X + charRT.Width + margin, topLeft.Y + 120f * screenScale + lastDescHeight + margin);
			string text;
			Color textColor;
			if (IsCharUnlocked(selectedCharacterIndex))
			{
				text = (InputHelper.instance.GamepadMode ? ("SELECT: " + ScreenManager.SelectButtonText) : "SELECT: ENTER");
				textColor = (isGlow ? green : Color.White) * currentAlpha;
			}
			else
			{
				text = (InputHelper.instance.GamepadMode ? ("UNLOCK: " + ScreenManager.SelectButtonText) : "UNLOCK: ENTER");
				textColor = (isGlow ? Color.Red : Color.White) * currentAlpha;
			}
			SpriteFont font = screenManager.Fonts.VCR_28;
			float scale = 0.8f * screenScale;
			string costText = characterClass.ArtifactCost.ToString();
			float costScale = 1f * screenScale;
			Vector2 costSize = font.MeasureString(costText) * costScale;
			Color costColor = (isGlow ? purple : Color.White) * currentAlpha;
			// The artifact cost is right-aligned to the description width, and the smaller
			// "ARTIFACT x" label sits just left of it and 12 scaled pixels lower; both appear only
			// while the suit is locked.
			Vector2 costPosition = new Vector2(position.X + descWidth - costSize.X, position.Y - 4f * screenScale);
			float labelScale = 0.6f * screenScale;
			string labelText = "ARTIFACT x";
			Vector2 labelSize = font.MeasureString(labelText) * labelScale;
			Vector2 labelPosition = new Vector2(costPosition.X - labelSize.X - 2f * screenScale, costPosition.Y + 12f * screenScale);
			spriteBatch.DrawString(font, text, position, textColor, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
			if (!IsCharUnlocked(selectedCharacterIndex))
			{
				spriteBatch.DrawString(font, costText, costPosition, costColor, 0f, Vector2.Zero, costScale, SpriteEffects.None, 0f);
				spriteBatch.DrawString(font, labelText, labelPosition, costColor, 0f, Vector2.Zero, labelScale, SpriteEffects.None, 0f);
			}
		}

		private void DrawArtifactText(bool isGlow)
		{
			float scale = 0.8f * screenScale;
			SpriteFont font = screenManager.Fonts.VCR_28;
			float lineHeight = font.MeasureString("M").Y * scale;
			float rowWidth = 300f * screenScale;
			// Anchored to the screen's bottom-right corner rather than to topLeft, with the
			// ARTIFACTS row one line plus a quarter margin above the RECOVERED row.
			Vector2 recoveredPosition = new Vector2(screenManager.ScreenSize.X - rowWidth - 2f * screenManager.UiMarginSides, screenManager.ScreenSize.Y - 2f * screenManager.UiMarginSides - lineHeight);
			Vector2 artifactsPosition = recoveredPosition - new Vector2(0f, margin * 0.25f + lineHeight);
			Color col = (isGlow ? purple : Color.White) * currentAlpha;
			screenManager.DrawSplitText(artifactsPosition.X, artifactsPosition.Y, rowWidth, "ARTIFACTS:", artifactSave.CurrentArtifactCount.ToString(), scale, scale, col);
			screenManager.DrawSplitText(recoveredPosition.X, recoveredPosition.Y, rowWidth, "RECOVERED:", artifactSave.UnlockedArtifacts.Count + "/" + Classes.ArtifactClasses.Count, scale, scale, col);
		}

		private void DrawSkinControls(bool isGlow)
		{
			float scale = 1f * screenScale;
			SpriteFont font = screenManager.Fonts.VCR_34;
			string arrow = "^";
			Vector2 arrowSize = font.MeasureString(arrow) * scale;
			Color color = (isGlow ? green : Color.White) * currentAlpha;
			// The up arrow sits left of the preview's top and the down arrow, the same "^" flipped
			// vertically, sits at the preview's bottom.
			Vector2 upPosition = new Vector2(topLeft.X - margin - arrowSize.X, topLeft.Y + 120f * screenScale);
			Vector2 downPosition = new Vector2(upPosition.X, upPosition.Y + charRT.Height - arrowSize.Y);
			bool suitUnlocked = IsCharUnlocked(selectedCharacterIndex);
			bool skinUnlocked = IsCharSkinUnlocked(selectedCharacterIndex, selectedSkinIndex);
			// The arrows are shown only for an unlocked suit, matching HandleInput, which only
			// changes skins when the suit is unlocked.
			if (suitUnlocked)
			{
				spriteBatch.DrawString(font, arrow, upPosition, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
				spriteBatch.DrawString(font, arrow, downPosition, color, 0f, Vector2.Zero, scale, SpriteEffects.FlipVertically, 0f);
			}
			if (suitUnlocked && skinUnlocked)
			{
				float nameScale = 0.8f * screenScale;
				SpriteFont nameFont = screenManager.Fonts.VCR_28;
				Vector2 namePosition = new Vector2(topLeft.X, topLeft.Y + 120f * screenScale + charRT.Height + margin * 0.25f);
				spriteBatch.DrawString(nameFont, charSkinAtlases[selectedCharacterIndex][selectedSkinIndex].Name, namePosition, color, 0f, Vector2.Zero, nameScale, SpriteEffects.None, 0f);
			}
			// A locked skin gets the lock icon centred on the preview, with a fixed cost of "1"
			// placed 60 by 25 scaled pixels right of and below it.
			if (!skinUnlocked)
			{
				Vector2 lockPosition = new Vector2(topLeft.X + charRT.Width * 0.5f, topLeft.Y + 120f * screenScale + charRT.Height * 0.5f);
				Color lockColor = (isGlow ? purple : Color.White) * currentAlpha;
				SpriteFont lockFont = screenManager.Fonts.VCR_28;
				string costText = "1";
				string labelText = "ARTIFACT x";
				float labelScale = 0.6f * screenScale;
				float costScale = 1f * screenScale;
				Vector2 labelSize = lockFont.MeasureString(labelText) * labelScale;
				Vector2 costPosition = new Vector2(60f, 25f) * screenScale + new Vector2(lockPosition.X, lockPosition.Y - 4f * screenScale);
				Vector2 labelPosition = new Vector2(costPosition.X - labelSize.X - 2f * screenScale, costPosition.Y + 12f * screenScale);
				spriteBatch.Draw(lockedSkinIcon, lockPosition, null, lockColor, 0f, new Vector2(lockedSkinIcon.Width, lockedSkinIcon.Height) * 0.5f, screenScale, SpriteEffects.None, 0f);
				spriteBatch.DrawString(lockFont, costText, costPosition, lockColor, 0f, Vector2.Zero, costScale, SpriteEffects.None, 0f);
				spriteBatch.DrawString(lockFont, labelText, labelPosition, lockColor, 0f, Vector2.Zero, labelScale, SpriteEffects.None, 0f);
			}
		}

		/// <summary>
		/// Glow pass: renders the skeleton into charRT first, then draws every panel with glow
		/// colours in the same order as Draw.
		/// </summary>
		public void PreDraw(GameTime gameTime)
		{
			if (Visible)
			{
				RenderSkeleton();
				spriteBatch.Begin();
				DrawPreview(isGlow: true);
				DrawTitle(isGlow: true);
				DrawDescription(isGlow: true);
				DrawIcons(isGlow: true);
				DrawTech(isGlow: true);
				DrawActionText(isGlow: true);
				DrawArtifactText(isGlow: true);
				DrawSkinControls(isGlow: true);
				spriteBatch.End();
			}
		}

		/// <summary>
		/// Normal pass with linear clamped sampling; it uses the charRT image and lastDescHeight
		/// left by PreDraw's helpers.
		/// </summary>
		public void Draw(GameTime gameTime)
		{
			if (Visible)
			{
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null);
				DrawPreview(isGlow: false);
				DrawTitle(isGlow: false);
				DrawDescription(isGlow: false);
				DrawIcons(isGlow: false);
				DrawTech(isGlow: false);
				DrawActionText(isGlow: false);
				DrawArtifactText(isGlow: false);
				DrawSkinControls(isGlow: false);
				spriteBatch.End();
			}
		}

		/// <summary>
		/// Called by the message box on confirm; setting the local flag makes the panel show the
		/// unlock immediately.
		/// </summary>
		private void ConfirmSkinUnlock(object o)
		{
			screenManager.UnlockCharacterSkin(charSkinAtlases[selectedCharacterIndex][selectedSkinIndex].Atlas);
			charSkinsUnlocked[selectedCharacterIndex][selectedSkinIndex] = true;
		}

		private void ConfirmSuitUnlock(object o)
		{
			screenManager.UnlockCharacter(charClasses[selectedCharacterIndex]);
			charUnlocked[selectedCharacterIndex] = true;
		}

		public void HandleInput(InputHelper input)
		{
			if (!Visible || DoneSelecting)
			{
				return;
			}
			// Routes menu input to the gamepad of this player's slot until the choice is
			// committed.
			input.CurrentGamepad = playerProperties.PlayerSlot;
			if (input.IsMenuLeft())
			{
				// Only the lead player may change class; other players hear the unavailable sound,
				// since their list holds just the lead's class.
				if (playerProperties.PlayerSlot == 0)
				{
					screenManager.PlayUISound("UI_ST_Menu_Change");
					selectedCharacterIndex--;
					selectedSkinIndex = 0;
				}
				else
				{
					screenManager.PlayUISound("unavailable");
				}
			}
			if (input.IsMenuRight())
			{
				if (playerProperties.PlayerSlot == 0)
				{
					screenManager.PlayUISound("UI_ST_Menu_Change");
					selectedCharacterIndex++;
					selectedSkinIndex = 0;
				}
				else
				{
					screenManager.PlayUISound("unavailable");
				}
			}
			// Wraps the character index, so moving left from 0 goes to the last class and moving
			// right from the last goes back to 0.
			if (selectedCharacterIndex < 0)
			{
				selectedCharacterIndex = charClasses.Count - 1;
			}
			else if (selectedCharacterIndex > charClasses.Count - 1)
			{
				selectedCharacterIndex = 0;
			}
			// Skins can only be browsed once the suit is unlocked.
			if (IsCharUnlocked(selectedCharacterIndex))
			{
				if (input.IsMenuUp())
				{
					screenManager.PlayUISound("UI_ST_Menu_Change");
					selectedSkinIndex++;
				}
				if (input.IsMenuDown())
				{
					screenManager.PlayUISound("UI_ST_Menu_Change");
					selectedSkinIndex--;
				}
			}
			// Wraps the skin index against this character's own skeleton count, which can be
			// smaller than the class's SkinAtlases for non-lead players.
			if (selectedSkinIndex < 0)
			{
				selectedSkinIndex = charSkeletons[selectedCharacterIndex].Count - 1;
			}
			else if (selectedSkinIndex > charSkeletons[selectedCharacterIndex].Count - 1)
			{
				selectedSkinIndex = 0;
			}
			// Everything below runs only on a select or start press.
			if (!input.IsMenuSelect() && !input.IsMenuStart())
			{
				return;
			}
			CharacterClass characterClass = charClasses[selectedCharacterIndex];
			bool suitUnlocked = IsCharUnlocked(selectedCharacterIndex);
			// A suit is offered for unlock when it is locked and the saved artifact count reaches
			// the class's ArtifactCost.
			if (!suitUnlocked && screenManager.Profile.ArtifactSave.CurrentArtifactCount >= characterClass.ArtifactCost)
			{
				string text = "Spend 2 artifacts to unlock the \"" + charClasses[selectedCharacterIndex].DisplayName + "\" suit?";
				MessageBoxScreen screen = new MessageBoxScreen(text, "", ConfirmSuitUnlock, null);
				screenManager.AddScreen(screen);
				screenManager.PlayUISound("UI_ST_Menu_SelectA");
			}
			else if (!IsCharSkinUnlocked(selectedCharacterIndex, selectedSkinIndex))
			{
				// A skin costs one artifact, so any positive count is enough to open the prompt.
				if (screenManager.Profile.ArtifactSave.CurrentArtifactCount > 0)
				{
					string text = "Spend 1 artifact to unlock the \"" + charSkinAtlases[selectedCharacterIndex][selectedSkinIndex].Name + "\" skin?";
					MessageBoxScreen screen = new MessageBoxScreen(text, "", ConfirmSkinUnlock, null);
					screenManager.AddScreen(screen);
					screenManager.PlayUISound("UI_ST_Menu_SelectA");
				}
				else
				{
					screenManager.PlayUISound("unavailable");
				}
			}
			else if (suitUnlocked)
			{
				bool canSelect = playerProperties.PlayerSlot == 0;
				// A non-lead player may confirm only a skin different from the lead's, unless the
				// suit has no other; the constructor excluded the lead's skin in every other case.
				if (!canSelect && (characterClass.SkinAtlases.Count == 1 || screenManager.CurrentCampaign.ActivePlayerProperties[0].SelectedSkinName != charSkinAtlases[selectedCharacterIndex][selectedSkinIndex].Atlas))
				{
					canSelect = true;
				}
				if (canSelect)
				{
					// Commits the class and skin atlas, starts the fade-out, blocks further input,
					// notifies the owner and gives the gamepad index back.
					screenManager.SelectPlayerClass(characterClass, playerProperties, charSkinAtlases[selectedCharacterIndex][selectedSkinIndex].Atlas);
					targetAlpha = 0f;
					DoneSelecting = true;
					screenManager.PlayUISound("UI_ST_Menu_SelectA");
					OnFinished();
					input.CurrentGamepad = OldGamepadIndex;
				}
				else
				{
					screenManager.PlayUISound("unavailable");
				}
			}
			else
			{
				screenManager.PlayUISound("unavailable");
			}
		}

		public void Update(GameTime gameTime)
		{
			if (!Visible)
			{
				return;
			}
			Skeleton skeleton = charSkeletons[selectedCharacterIndex][selectedSkinIndex];
			AnimationState animationState = charAnimStates[selectedCharacterIndex][selectedSkinIndex];
			// Each frame alpha moves 1/easeFrames of the remaining distance: a 40-frame ease in, a faster
			// 10-frame ease out once done. From 1.0 fading out, after one frame alpha is 0.9.
			float easeFrames = (DoneSelecting ? 10f : 40f);
			// Checked before this frame's alpha step, so Visible turns false on the frame after
			// alpha drops below 0.001.
			if (DoneSelecting && currentAlpha < 0.001f)
			{
				Visible = false;
			}
			currentAlpha += (targetAlpha - currentAlpha) / easeFrames;
			// The icon offset eases a tenth of the remaining distance per frame; from 0 toward -84
			// it reaches -8.4 after one frame.
			targetIconOffset = -selectedCharacterIndex * (charIcons[0].Width * screenScale + margin * 0.5f);
			currentIconOffset += (targetIconOffset - currentIconOffset) / 10f;
			// Only the selected skin's animation advances, so the others stay frozen until
			// selected.
			animationState.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
			animationState.Apply(skeleton);
			skeleton.UpdateWorldTransform();
		}
	}
}
