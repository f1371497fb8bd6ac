/*
 * Shows a popup when the player opens a tech crate and moves the crate's tech into the player's
 * inventory. A passive item only gets a yes/no message box. Any other item or weapon gets a list
 * of candidate slots to pick from with menu up, down and select. Input handlers and the
 * message-box callback only set a flag, and Update runs Equip on a later frame. Equip either swaps
 * the replaced item back into the crate or merges it into the incoming stack and then deactivates
 * the crate. Rendering runs twice: once into the interface glow target and once normally.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Medusa;

namespace Medusa
{
	public class ArcadeSlotSelect : GameScreen
	{
		SpriteBatch spriteBatch;
		GraphicsDevice graphicsDevice;

		GameObject		crate;
		GameObjectClass	newTech;
		float			topOffset;
		float			containerWidth;
		float			lastDescY;
		/// <summary>
		/// Index-aligned with currentTechNames and keybindNames, so entry i of each describes the
		/// same row; only filled when isConfirmation is false.
		/// </summary>
		List<InventorySlot>		slots;
		Inventory				inventory;
		int						selectedSlot;
		string					newTechName;
		List<string>			currentTechNames;
		List<string>			keybindNames;
		/// <summary>
		/// True when the incoming tech is a passive item; in that case no slot list is built and
		/// Equip targets InventorySlot.PASSIVES.
		/// </summary>
		bool					isConfirmation;
		bool					confirmationDisplayed;
		GameScreen				confirmation;
		/// <summary>
		/// Set by input or the Yes callback and consumed by Update, which then calls Equip and
		/// clears it.
		/// </summary>
		bool					EquipNextFrame;

		Color green {
			get {
				return ScreenManager.UiGreen;
			}
		}
		Color red {
			get {
				return ScreenManager.UiRed;
			}
		}
		Color blue {
			get {
				return ScreenManager.UiBlue;
			}
		}
		float screenScale {
			get {
				return ScreenManager.ScreenScale;
			}
		}
		float margin {
			get {
				return ScreenManager.UiMargin * screenScale;
			}
		}


		public ArcadeSlotSelect (GameObject crate)
		{
			this.crate = crate;

			ScreenManager = Medusa.ScreenManager.instance;
			graphicsDevice = ScreenManager.GraphicsDevice;
			spriteBatch = ScreenManager.SpriteBatch;

			// The crate's TechPickup is a class key, and it is read here before Equip may
			// overwrite it with the replaced item's class.
			newTech = Classes.GameObjectClasses [crate.TechPickup];
			newTechName = BuildItemLabel (null, newTech);
			isConfirmation = newTech.Type == GameObjectType.ITEM && newTech.PassiveItem;
			inventory = Engine.instance.Player.Inventory;

			if (isConfirmation) {
				// Only created here; Update adds it to the screen manager once, on the first
				// update.
				confirmation = new MessageBoxScreen ("装备套件升级吗？", "", YesPassiveEquip, NoPassiveEquip, null);

			} else {

				if (newTech.Type == GameObjectType.ITEM) {
					// Engineers get six item slots but only WEAPON_1 and WEAPON_3; other classes
					// get four item slots and all four weapon slots in the order 1, 3, 2, 4.
					if (Engine.instance.Player.Class.PlayerType == PlayerType.Engineer)
						slots = new List<InventorySlot> () { InventorySlot.ITEM_1, InventorySlot.ITEM_2, InventorySlot.ITEM_3, InventorySlot.ITEM_4, InventorySlot.ITEM_5, InventorySlot.ITEM_6 };
					else
						slots = new List<InventorySlot> () { InventorySlot.ITEM_1, InventorySlot.ITEM_2, InventorySlot.ITEM_3, InventorySlot.ITEM_4 };
				} else {
					if (Engine.instance.Player.Class.PlayerType == PlayerType.Engineer)
						slots = new List<InventorySlot> () { InventorySlot.WEAPON_1, InventorySlot.WEAPON_3 };
					else
						slots = new List<InventorySlot> () { InventorySlot.WEAPON_1, InventorySlot.WEAPON_3, InventorySlot.WEAPON_2, InventorySlot.WEAPON_4 };
				}

				currentTechNames = new List<string> ();
				keybindNames = new List<string> ();

				InventoryItem slot;
				Keybind keyD;
				foreach (InventorySlot s in slots) {
					slot = inventory.Items [s];
					keyD = null;

					if (s == InventorySlot.ITEM_1)
						keyD = ScreenManager.KeysBinds ["道具1"];
					else if (s == InventorySlot.ITEM_2)
						keyD = ScreenManager.KeysBinds ["道具2"];
					else if (s == InventorySlot.ITEM_3)
						keyD = ScreenManager.KeysBinds ["道具3"];
					else if (s == InventorySlot.ITEM_4)
						keyD = ScreenManager.KeysBinds ["道具4"];
					else if (s == InventorySlot.ITEM_5)
						keyD = ScreenManager.KeysBinds ["道具5"];
					else if (s == InventorySlot.ITEM_6)
						keyD = ScreenManager.KeysBinds ["道具6"];
					else if (s == InventorySlot.WEAPON_1)
						keyD = ScreenManager.KeysBinds ["攻击1"];
					else if (s == InventorySlot.WEAPON_2)
						keyD = ScreenManager.KeysBinds ["攻击2"];
					else if (s == InventorySlot.WEAPON_3)
						keyD = ScreenManager.KeysBinds ["攻击3"];
					else if (s == InventorySlot.WEAPON_4)
						keyD = ScreenManager.KeysBinds ["攻击4"];

					// Labels are built once here, so the text shown per row reflects the inventory
					// at the moment the screen opened.
					currentTechNames.Add (BuildItemLabel (slot, slot.GameObjectClass));
					keybindNames.Add (MiscFunc.KeybindToString (keyD));
				}
			}

			topOffset = 120f * screenScale;
			containerWidth = 500f * screenScale;

			IsPopup = true;
			TransitionOffTime = TimeSpan.FromSeconds (1.0);
			TransitionOnTime = TimeSpan.FromSeconds (1.0);

			// Disabled for the popup's lifetime; the ExitScreen override turns both back on.
			Hud.instance.Disable ();
			Minimap.instance.Disable ();
		}

		void YesPassiveEquip (Object obj)	{ 
			EquipNextFrame = true;
		}
		void NoPassiveEquip (Object obj)	{						
			ExitScreen ();
		}

		/// <summary>
		/// Returns the display name, adding an amount only for ammo-bearing classes. With a null
		/// item the amount comes from the crate, otherwise from the inventory item. Example:
		/// AmmoAsPercent, amount 30, AmmoBoxQuantity 60 gives " - 50%"; otherwise amount 3 gives "
		/// - x3".
		/// </summary>
		string BuildItemLabel (InventoryItem item, GameObjectClass objClass) 
		{
			string label = objClass.Displayname;

			if (objClass.Classfile == "Items\\none_item" || objClass.Classfile == "Items\\none")
				return label;

			// Also keeps the percent branch below from dividing by a zero AmmoBoxQuantity.
			if (objClass.StartingAmmoBoxes == 0 || objClass.AmmoBoxQuantity == 0)				// normal
				return label;

			if (objClass.Type == GameObjectType.ITEM && item == null && objClass.StartItemQuantity == 0)	// preconfigured empty
				return label;

			float amount;

			if (item == null) {

				if (objClass.Type == GameObjectType.ITEM)
					amount = crate.TechPickupItemQuantity;
				else
					amount = crate.TechPickupAmmo;

			} else { 

				if (objClass.Type == GameObjectType.ITEM)
					amount = item.ItemQuantity;
				else
					amount = item.Ammo;
			}

			if (objClass.AmmoAsPercent)
				label += $" - {(int)(amount / objClass.AmmoBoxQuantity * 100)}%";

			else
				label += $" - x{(int)amount}";

			return label;
		}
		
		void Equip ()
		{
			// We only need a slot if it's not a passive
			InventorySlot slot = isConfirmation ? InventorySlot.PASSIVES : slots[selectedSlot];

			// The crate's values are copied into locals first, because a swap below overwrites the
			// crate's fields with the old item's.
			GameObjectClass oldGameObjectClass = Classes.GameObjectClasses [crate.TechPickup];

			int itemQuantity		= crate.TechPickupItemQuantity;
			int ammo				= (int)crate.TechPickupAmmo;
			int fullAmmo			= (int)crate.TechPickupFullAmmo;
			bool removeCrate		= true;


			if (inventory.Items.ContainsKey (slot)) {
				
				InventoryItem oldInventoryItem	= inventory.Items [slot];						
				bool addToInventory	= true;	

				// An incoming Energy item is refused when any other inventory item, apart from the
				// one being replaced, is also Energy. The method then returns before touching the
				// inventory or crate, and the screen stays open.
				if (oldGameObjectClass.LoadoutCategory == LoadoutCategory.Energy) {

					foreach (InventoryItem item in inventory.Items.Values) {
						if (item != oldInventoryItem && item.GameObjectClass.LoadoutCategory == LoadoutCategory.Energy) {
							ScreenManager.AddScreen (new MessageBoxScreen ("Can only equip one Energy weapon", false));
							return;
						}
					}
				}

				// addToInventory decides whether the replaced item goes back into the crate. Each
				// branch below that clears it means the old item is absorbed or discarded instead.
				if (oldInventoryItem.GameObjectClass.Type == GameObjectType.ITEM && oldInventoryItem.ItemQuantity == 0)
					addToInventory = false;

				// Same class as the incoming tech: stackable items add their quantity, and
				// non-percent ammo users add ammo. Example: crate 20 ammo plus old 15 gives 35.
				// Items with StartItemQuantity of 1 or less fall through and are swapped.
				if (oldInventoryItem.GameObjectClass.Classfile == crate.TechPickup) {

					if (oldInventoryItem.GameObjectClass.Type == GameObjectType.ITEM && !oldInventoryItem.GameObjectClass.PassiveItem) {

						if (oldInventoryItem.GameObjectClass.StartItemQuantity > 1) {
							itemQuantity	+= oldInventoryItem.ItemQuantity;
							addToInventory	= false;
						}

					} else if (!oldInventoryItem.GameObjectClass.AmmoAsPercent) {
						ammo			+= (int)oldInventoryItem.Ammo;
						addToInventory	= false;
					}

				} else if (oldInventoryItem.GameObjectClass.Classfile.Contains ("Items\\none")) {
					addToInventory		= false;

				} else if (oldInventoryItem.Ammo <= 0 && oldInventoryItem.FullAmmo > 0)
					addToInventory		= false;

				// Swapping leaves the old item in the crate and keeps the crate active. Every
				// other outcome removes the crate below.
				if (addToInventory) {
					crate.TechPickup				= oldInventoryItem.GameObjectClass.Classfile;
					crate.TechPickupAmmo			= oldInventoryItem.Ammo;
					crate.TechPickupItemQuantity	= oldInventoryItem.ItemQuantity;
					crate.TechPickupFullAmmo		= oldInventoryItem.FullAmmo;

					removeCrate						= false;
				}
			}
			


			// Passives are added without clearing a slot first; for other types the slot is
			// emptied before the new item is added to it.
			if (slot != InventorySlot.PASSIVES)
				InventoryFunc.RemoveItem (Engine.instance.Player, slot);

			// Passives use the incoming tech's classfile with no quantity or ammo. Items pass only a
			// quantity, weapons pass ammo and full ammo.
			if (slot == InventorySlot.PASSIVES)
				InventoryFunc.AddItem (Engine.instance.Player, slot, newTech.Classfile, null, null);
			else if (newTech.Type == GameObjectType.ITEM)
				InventoryFunc.AddItem (Engine.instance.Player, slot, newTech.Classfile, itemQuantity, null);
			else
				InventoryFunc.AddItem (Engine.instance.Player, slot, newTech.Classfile, ammo, fullAmmo);

			// Refreshes the player's rendered loadout now that the inventory has changed.
			SpineFunc.SetupLoadoutRendering (Engine.instance.Player);

			Engine.instance.PlaySound ("FX_ST_PickUp_Key", crate, 0f, true);

			if (removeCrate)
				Stations.DeactivateTechTerminal (crate);

			ExitScreen ();
		}

		public override void ExitScreen ()
		{
			// Any exit path, whether cancel, the No callback or a finished Equip, restores the HUD
			// and minimap disabled in the constructor.
			Hud.instance.Enable ();
			Minimap.instance.Enable ();

			base.ExitScreen ();
		}


		// Everything done twice for glow
		void DrawTitle (bool isGlow)
		{
			SpriteFont sprite	= ScreenManager.Fonts.VCR_34;
			float scale			= 1 * screenScale;

			string title		= "新科技";
			Vector2 size		= sprite.MeasureString (title) * scale;

			Vector2 pos			= new Vector2 (ScreenManager.ScreenCenter.X - size.X * 0.5f, topOffset);
			Color col			= (isGlow ? green : Color.White) * TransitionAlpha;

			spriteBatch.DrawString (sprite, title, pos, col, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
		}


		/// <summary>
		/// Also stores lastDescY, the info panel's returned value. DrawSlots uses it for vertical
		/// placement, so this must run before DrawSlots in each pass.
		/// </summary>
		void DrawNewTech (bool isGlow)
		{
			Vector2 startPos		= new Vector2 (ScreenManager.ScreenCenter.X - containerWidth * 0.5f, topOffset + 60f * screenScale);
			Color col				= (isGlow ? green : Color.White) * TransitionAlpha;

			SpriteFont sprite		= ScreenManager.Fonts.VCR_28;
			float scale				= 0.8f * screenScale;

			// The name sits to the right of the item box, one margin past its scaled width.
			Vector2 newTechPos		= new Vector2 (startPos.X + ScreenManager.ItemBox.Width * screenScale + margin, startPos.Y + 10f * screenScale);
			Vector2 newTechDesPos	= new Vector2 (startPos.X, startPos.Y + 80f * screenScale);

			ScreenManager.DrawItemBox (newTech, startPos, col, 1);
			spriteBatch.DrawString (sprite, newTechName, newTechPos, col, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
			lastDescY = ScreenManager.DrawItemInfoPanel (newTech, newTechDesPos, containerWidth, TransitionAlpha, isGlow, true);
		}


		void DrawConfirmation (bool isGlow)
		{
			if (!isConfirmation)
				return;

			SpriteFont sprite	= ScreenManager.Fonts.VCR_34;
			string title		= "装备套件升级吗？";
			float scale			= 0.8f * screenScale;
			Vector2 size		= sprite.MeasureString (title) * scale;

			Vector2 pos			= new Vector2 (
									ScreenManager.ScreenCenter.X - size.X * 0.5f,
									140f * screenScale + topOffset + lastDescY + margin);
			Color col			= (isGlow ? green : Color.White) * TransitionAlpha;

			spriteBatch.DrawString (sprite, title, pos, col, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
		}


		void DrawSlots (bool isGlow)
		{
			if (isConfirmation)
				return;
			
			SpriteFont titleSprite	= ScreenManager.Fonts.VCR_34;
			SpriteFont sprite		= ScreenManager.Fonts.VCR_28;
			float scale				= 0.8f * screenScale;

			string title			= "SELECT SLOT";
			float titleScale		= 0.8f * screenScale;
			Vector2 titleSize		= titleSprite.MeasureString (title) * titleScale;

			// Placed below the new tech's description using lastDescY from this pass's DrawNewTech
			// call.
			Vector2 titlePos		= new Vector2 (
										ScreenManager.ScreenCenter.X - titleSize.X * 0.5f,
										140f * screenScale + topOffset + lastDescY + margin);
			Color titleCol			= (isGlow ? green : Color.White) * TransitionAlpha;
			// In the glow pass, rows for empty or used-up slots glow red instead of green; in the
			// normal pass both are white.
			Color oldCol			= (isGlow ? red : Color.White) * TransitionAlpha;

			spriteBatch.DrawString (titleSprite, title, titlePos, titleCol, 0, Vector2.Zero, titleScale, SpriteEffects.None, 0);

			for (int i = 0; i < slots.Count; i++) {

				bool isSelected = i == selectedSlot;
				// Each row steps down by one scaled item box height plus half a margin.
				Vector2 slotPos			= new Vector2 (ScreenManager.ScreenCenter.X - containerWidth * 0.5f, titlePos.Y + 60f * screenScale + i * (ScreenManager.ItemBox.Height * screenScale + margin * 0.5f));

				InventoryItem invItem = inventory.Items [slots[i]];

				Vector2 currentTechPos		= new Vector2 (slotPos.X + ScreenManager.ItemBox.Width * screenScale + margin, slotPos.Y + 10f * screenScale);

				string keyBind = keybindNames [i];
				Vector2 keybindSize		= sprite.MeasureString (keyBind) * scale;
				// The keybind text is right-aligned so that it ends one margin left of the item
				// box.
				Vector2 keybindPos		= new Vector2 (slotPos.X - margin - keybindSize.X, currentTechPos.Y);

				Color col;
				// Marked as old: a NONE class, a non-item with no ammo whose class uses ammo
				// boxes, or a non-passive item with zero quantity.
				if (invItem.GameObjectClass.Type == GameObjectType.NONE)
					col = oldCol;
				else if (invItem.GameObjectClass.Type != GameObjectType.ITEM && invItem.Ammo <= 0 && invItem.GameObjectClass.AmmoBoxQuantity > 0)
					col = oldCol;
				else if (invItem.GameObjectClass.Type == GameObjectType.ITEM && invItem.ItemQuantity <= 0 && !invItem.GameObjectClass.PassiveItem)
					col = oldCol;
				else
					col = titleCol;

				// Unselected rows are faded to 30% so the selected one stands out.
				if (!isSelected)
					col *= 0.3f;


				ScreenManager.DrawItemBox (invItem.GameObjectClass, slotPos, col, 1);
				spriteBatch.DrawString (sprite, currentTechNames [i], currentTechPos, col, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
				spriteBatch.DrawString (sprite, keyBind, keybindPos, col, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
			}
		}


		public override void PreDraw (GameTime gameTime)
		{
			// Render targets are pushed and popped so that the glow drawing does not leave
			// GlowSource bound for later drawing.
			GraphicsDeviceHelpers.PushRenderTargets (graphicsDevice);
			graphicsDevice.SetRenderTarget (ScreenManager.ScreenEffects.InterfaceGlow.GlowSource);

			spriteBatch.Begin ();
			DrawTitle (true);
			DrawNewTech (true);
			DrawSlots (true);
			spriteBatch.End ();

			GraphicsDeviceHelpers.PopRenderTargets (graphicsDevice);
		}


		public override void Draw (GameTime gameTime)
		{
			base.Draw (gameTime);

			spriteBatch.Begin (SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);
			// Darkens the whole screen with a stretched single-pixel texture. The extra pixel in
			// width and height covers any gap left by truncating the float screen size.
			spriteBatch.Draw (ScreenManager.UIDict.Texture, new Rectangle (0, 0, (int)ScreenManager.ScreenSize.X + 1, (int)ScreenManager.ScreenSize.Y + 1), ScreenManager.Pixel.Location, Color.Black * TransitionAlpha * 0.75f);
			ScreenManager.DrawScreenScanlines(0.1f, TransitionAlpha);
			
			DrawTitle (false);
			DrawNewTech (false);
			DrawSlots (false);
			spriteBatch.End ();
		}

		
		/// <summary>
		/// Cancel does not return early, so the rest of the input for that frame is still read.
		/// </summary>
		public override void HandleInput (InputHelper input, GameTime gameTime)
		{
			if (input.IsMenuCancel ())
				ExitScreen ();

			if (!isConfirmation) {

				if (input.IsMenuDown ())
					selectedSlot++;

				if (input.IsMenuUp ())
					selectedSlot--;

				// Selection wraps around: with 4 slots, moving down from index 3 gives 4, which
				// becomes 0, and moving up from 0 gives -1, which becomes 3.
				if (selectedSlot < 0)
					selectedSlot = slots.Count - 1;

				else if (selectedSlot > slots.Count - 1)
					selectedSlot = 0;
			}

			// Equip is deferred to Update rather than called here.
			if (input.IsMenuSelect())
				EquipNextFrame = true;

			base.HandleInput (input, gameTime);
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update (gameTime, otherScreenHasFocus, coveredByOtherScreen);

			ScreenManager.UpdateScanlines((float)gameTime.ElapsedGameTime.TotalSeconds,false);

			// The message box is pushed from Update, not the constructor, and
			// confirmationDisplayed ensures it is pushed only once.
			if (!confirmationDisplayed && confirmation != null) {
				ScreenManager.AddScreen (confirmation);
				confirmationDisplayed = true;
			}
				
			// The flag is cleared before Equip runs. An Energy refusal therefore does not retry on
			// every frame.
			if (EquipNextFrame) {
				EquipNextFrame = false;
				Equip ();
			}
		}
	}
}
