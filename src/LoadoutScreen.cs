/*
 * Runs a pop-up loadout screen where one player chooses weapons, items, ammo boxes and hull armor
 * before a mission. The screen works on a local cart keyed by inventory slot, which LoadContent
 * fills from the player's properties. HandleInput edits the cart through three nested modes: slot
 * browsing, the item container, and ammo-box selection. ExitScreen writes the cart and armor back
 * to the player properties and the character. Each draw helper takes an isGlow flag. PreDraw calls
 * them once into the glow render target, and Draw calls them again over a blurred, darkened copy
 * of the game screen.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// Loadout pop-up screen. LoadContent must run before any input or draw call, because it builds
	/// the cart, the category item lists and the first category selection.
	/// </summary>
	public class LoadoutScreen : GameScreen
	{
		/// <summary>
		/// Refers to the most recently constructed screen. UnloadContent clears it only if it still
		/// points at this instance.
		/// </summary>
		public static LoadoutScreen instance;
		
	    /// <summary>
	    /// Navigation order of the slots the player can edit. DrawCurrentLoadout lays out its rows
	    /// in the same order, so selectedInventorySlotIndex matches the highlighted row.
	    /// </summary>
	    List<InventorySlot> inventorySlots = null;
		int selectedInventorySlotIndex = 0;

		/// <summary>
		/// True while the item list for the selected slot is open. The title, item list, info panel
		/// and action text are drawn only in this mode.
		/// </summary>
		bool isItemContainerOpen = false;

		int selectedCategoryIndex = 0;
        int selectedItemIndex = 0;

        /// <summary>
        /// Holds the list owned by LoadoutCategoryItems for the current category, not a copy.
        /// Sorting it in SelectCategory therefore reorders the stored list as well.
        /// </summary>
        List<string> selectedCategoryItems = new List<string>();

		SpriteFont titleFont;
		SpriteFont itemBoxFont;
		SpriteFont descriptionFont;
		SpriteFont itemDisplayNameFont;
		SpriteFont actionFont;
		SpriteFont costFont;

		SpriteBatch spriteBatch;

		Campaign campaign;

		/// <summary>
		/// Text scales are multiplied by screenScale at each draw call, so these are sizes at a
		/// screen scale of 1.
		/// </summary>
		float titleTextScale = 0.8f;
		float itemTextScale = 0.8f;
		float descriptionTextScale = 0.5f;
		float itemDisplayNameTextScale = 0.8f;
		float costTextScale = 0.8f;
		float actionTextScale = 0.8f;
		
		Texture2D pixel;
		Vector2 categoryOrigin;
		
		/// <summary>
		/// The item list slides toward targetPurchasableOffset. SelectCategory resets the current
		/// value to the screen height so that a new list slides in from below.
		/// </summary>
		float currentPurchasableOffset = 0f;
		float targetPurchasableOffset = 0f;
		
		/// <summary>
		/// Grows from zero toward margin after each SelectItem call, which animates the line
		/// joining the item list to the info panel.
		/// </summary>
		float currentConnectorLineWidth = 0f;

		Color green => this.ScreenManager.UiGreen;
		Color red => this.ScreenManager.UiRed;
		Color blue => this.ScreenManager.UiBlue;
		Color selectedItemColor = Color.White;
		Color deselectedItemColor = new Color(0.5f, 0.5f, 0.5f);

		/// <summary>
		/// Pending loadout, one entry per slot present in inventorySlots. Lookups for a slot
		/// missing from it, such as WEAPON_2 for an Engineer, would throw.
		/// </summary>
		Dictionary<InventorySlot, CartItem> cart;
		/// <summary>
		/// The hull (armor) row sits above the slots in the navigation cycle, and it starts
		/// selected.
		/// </summary>
		bool isHullSelected = true;
		/// <summary>
		/// Set when an item with finite, non-percent ammo is chosen. Left and right then change
		/// prepCartItem's boxes instead of the category.
		/// </summary>
		bool isSelectingAmmoBoxes = false;
		/// <summary>
		/// Drawn content fades toward this value (0.3 during ammo selection, 1 otherwise) through
		/// currentFadeForAmmoSelect in Update.
		/// </summary>
		float targetFadeForAmmoSelect = 1f;
		float currentFadeForAmmoSelect = 1f;

		/// <summary>
		/// Height returned by the last info panel draw. DrawInfoPanelActionText places its lines
		/// below it, so within a pass it must be drawn after DrawItemInfoPanel.
		/// </summary>
		float lastInfoBoxHeight = 0f;

		/// <summary>
		/// The highlighted item and its ammo boxes, not yet committed to the cart. SelectItem
		/// rebuilds it, and confirming copies it into cart.
		/// </summary>
		CartItem prepCartItem;
		
		/// <summary>
		/// Value type: a copy read out of cart must be assigned back for a change to take effect,
		/// as HandleInput does with prepCartItem.
		/// </summary>
		private struct CartItem
		{
			public string ItemClass;
			public int AmmoBoxes;

			public CartItem(string ItemClass, int AmmoBoxes)
			{
				this.ItemClass = ItemClass;
				this.AmmoBoxes = AmmoBoxes;
			}
		}
		
		/// <summary>
		/// Hull level. LoadContent overwrites it from the player properties, and HandleInput keeps
		/// it between 1 and the class's MaxHull.
		/// </summary>
		int armorLevel = 10;

		List<object> allEnemies;
		float sidebarWidth;
		
		Character player;

		PlayerProperties playerProps;
		int oldGamepadIndex;
		Dictionary<LoadoutCategory, List<string>> LoadoutCategoryItems;
		List<LoadoutCategory> currentVisibleLoadouts;

		/// <summary>
		/// These layout values are recomputed on each access, so they follow changes to the screen
		/// scale without any reload.
		/// </summary>
		float screenScale => this.ScreenManager.ScreenScale;
		float margin => this.ScreenManager.UiMargin * screenScale;
		float infoPanelWidth => 500 * screenScale;
		float infoPanelMinHeight => 50f * screenScale;
		float itemSpacing => 60 * screenScale;
        /// <summary>
        /// Per-section visibility multipliers. They start at 0 when the loadout is hidden by
        /// campaign triggers, and Update raises them once a matching Show trigger fires.
        /// </summary>
        float healthAlpha;
        float weaponsAlpha;
        float itemsAlpha;

        /// <summary>
        /// Left and right in the item container cycle through this list in this order. The same
        /// order sets where each category icon appears in the title row.
        /// </summary>
        List<LoadoutCategory> weaponLoadouts = new List<LoadoutCategory>(new LoadoutCategory[]
        {
            LoadoutCategory.Machineguns,
            LoadoutCategory.Shotguns,
            LoadoutCategory.Melee,
            LoadoutCategory.Bombs,
            LoadoutCategory.Cannons,
            LoadoutCategory.Rockets,
            LoadoutCategory.Projectors,
            LoadoutCategory.Shields,
            LoadoutCategory.Energy,
            LoadoutCategory.Test,
            LoadoutCategory.None,
        });

        /// <summary>
        /// Item slots show only this single category, so left and right wrap back onto it.
        /// </summary>
        List<LoadoutCategory> itemLoadouts = new List<LoadoutCategory>(new LoadoutCategory[]
        {
            LoadoutCategory.Item
        });

        /// <summary>
        /// Captures the current gamepad so that ExitScreen can restore it after HandleInput has
        /// switched input to this player's pad.
        /// </summary>
        public LoadoutScreen(Character player) 
		{
		    this.player = player;

            instance = this;

            this.IsPopup = true;
			campaign = ScreenManager.instance.CurrentCampaign;
			oldGamepadIndex = InputHelper.instance.CurrentGamepad;

			// Engineers get two weapon slots and six item slots. Other classes get four of each,
			// listed as WEAPON_1, WEAPON_3, WEAPON_2, WEAPON_4.
			if (player.Class.PlayerType == PlayerType.Engineer)
			{
				inventorySlots = new List<InventorySlot>(new InventorySlot[] { 
					InventorySlot.WEAPON_1,
					InventorySlot.WEAPON_3,
					InventorySlot.ITEM_1,
					InventorySlot.ITEM_2,
					InventorySlot.ITEM_3,
					InventorySlot.ITEM_4,
					InventorySlot.ITEM_5,
					InventorySlot.ITEM_6,
				});
			}
			else
			{
				inventorySlots = new List<InventorySlot>(new InventorySlot[] {
                    InventorySlot.WEAPON_1,
                    InventorySlot.WEAPON_3,
                    InventorySlot.WEAPON_2,
					InventorySlot.WEAPON_4,
					InventorySlot.ITEM_1,
					InventorySlot.ITEM_2,
					InventorySlot.ITEM_3,
					InventorySlot.ITEM_4,
				});
			}

			selectedCategoryItems = new List<string>();
			
			TransitionOffTime = TimeSpan.FromSeconds(1.0);
			TransitionOnTime = TimeSpan.FromSeconds(1.0);

            campaign.AddTrigger("in_loadout");
            
            // With HideLoadout set and AllowLoadoutSelect unset, every section starts invisible.
            // HandleInput also ignores all input in this state.
            if (campaign.IsTriggered("HideLoadout") && !campaign.IsTriggered("AllowLoadoutSelect"))
            {
                healthAlpha = 0;
                weaponsAlpha = 0;
                itemsAlpha = 0;
            }
            else
            {
                healthAlpha = 1f;
                weaponsAlpha = 1f;
                itemsAlpha = 1f;
            }

            playerProps = campaign.GetActivePlayerProperties(player);
        }

		/// <summary>
		/// Builds state that every later call depends on, so the order of steps here matters:
		/// fonts, the 1x1 pixel, the cart, the category lists, then the first category selection.
		/// </summary>
		public override void LoadContent()
		{
			base.LoadContent();
			
			titleFont = ScreenManager.Fonts.VCR_28;
			itemBoxFont = ScreenManager.Fonts.VCR_28;
			descriptionFont = ScreenManager.Fonts.VCR_28;
			itemDisplayNameFont = ScreenManager.Fonts.VCR_28;
            costFont = ScreenManager.Fonts.VCR_28;
			actionFont = ScreenManager.Fonts.VCR_28;

			spriteBatch = ScreenManager.SpriteBatch;

			sidebarWidth = (400) * screenScale;

			if (ScreenManager.LastEnemyOption != null)
			{
				allEnemies = ScreenManager.LastEnemyOption.GetEnemyList();
			}

			// A single white pixel, stretched into rectangles and tinted, used for the connector
			// line. UnloadContent disposes it.
			pixel = new Texture2D(ScreenManager.GraphicsDevice, 1, 1);
			pixel.SetData<Color>(new Color[] { Color.White });

			// Weapon entries carry their stored ammo box counts, while item entries always carry 0
			// boxes. The cart's keys follow the same class rule as inventorySlots.
			cart = new Dictionary<InventorySlot, CartItem>();
			cart.Add(InventorySlot.WEAPON_1, new CartItem(playerProps.Weapon1, playerProps.Weapon1AmmoBox));
			if (player.Class.PlayerType != PlayerType.Engineer)
				cart.Add(InventorySlot.WEAPON_2, new CartItem(playerProps.Weapon2, playerProps.Weapon2AmmoBox));
			cart.Add(InventorySlot.WEAPON_3, new CartItem(playerProps.Weapon3, playerProps.Weapon3AmmoBox));
			if (player.Class.PlayerType != PlayerType.Engineer)
				cart.Add(InventorySlot.WEAPON_4, new CartItem(playerProps.Weapon4, playerProps.Weapon4AmmoBox));
			cart.Add(InventorySlot.ITEM_1, new CartItem(playerProps.Item1, 0));
			cart.Add(InventorySlot.ITEM_2, new CartItem(playerProps.Item2, 0));
			cart.Add(InventorySlot.ITEM_3, new CartItem(playerProps.Item3, 0));
			cart.Add(InventorySlot.ITEM_4, new CartItem(playerProps.Item4, 0));
			if (player.Class.PlayerType == PlayerType.Engineer)
			{
				cart.Add(InventorySlot.ITEM_5, new CartItem(playerProps.Item5, 0));
				cart.Add(InventorySlot.ITEM_6, new CartItem(playerProps.Item6, 0));
			}
			armorLevel = playerProps.ArmorLevel;

			LoadoutCategoryItems = new Dictionary<LoadoutCategory, List<string>>();
            foreach (var X in weaponLoadouts)
            {
                LoadoutCategoryItems.Add(X, campaign.GetAvailableLoadoutItems(X));
            }

            // Dictionary.Add throws on a duplicate key, so item categories already added among the
            // weapon ones are skipped.
            foreach (var X in itemLoadouts)
            {
                if(!LoadoutCategoryItems.ContainsKey(X))
                {
                    LoadoutCategoryItems.Add(X, campaign.GetAvailableLoadoutItems(X));
                }
            }

            // Gives currentVisibleLoadouts and the selection a valid start, which the draw and
            // input code read before any slot is chosen.
            SelectCategory(weaponLoadouts, 0);
		}

		/// <summary>
		/// Sums the price of each slot's item with its ammo boxes (items at 0 boxes), plus the
		/// armor price for the current hull level. The slot set matches the class rule used when
		/// the cart was filled.
		/// </summary>
		float GetLoadoutPrice()
		{
			float cost = 0;

            cost += Campaign.GetItemPrice(Classes.GameObjectClasses[cart[InventorySlot.WEAPON_1].ItemClass], cart[InventorySlot.WEAPON_1].AmmoBoxes);
			cost += Campaign.GetItemPrice(Classes.GameObjectClasses[cart[InventorySlot.WEAPON_3].ItemClass], cart[InventorySlot.WEAPON_3].AmmoBoxes);
			if (player.Class.PlayerType != PlayerType.Engineer)
			{
                cost += Campaign.GetItemPrice(Classes.GameObjectClasses[cart[InventorySlot.WEAPON_2].ItemClass], cart[InventorySlot.WEAPON_2].AmmoBoxes);
				cost += Campaign.GetItemPrice(Classes.GameObjectClasses[cart[InventorySlot.WEAPON_4].ItemClass], cart[InventorySlot.WEAPON_4].AmmoBoxes);
			}
			cost += Campaign.GetItemPrice(Classes.GameObjectClasses[cart[InventorySlot.ITEM_1].ItemClass], 0);
			cost += Campaign.GetItemPrice(Classes.GameObjectClasses[cart[InventorySlot.ITEM_2].ItemClass], 0);
			cost += Campaign.GetItemPrice(Classes.GameObjectClasses[cart[InventorySlot.ITEM_3].ItemClass], 0);
			cost += Campaign.GetItemPrice(Classes.GameObjectClasses[cart[InventorySlot.ITEM_4].ItemClass], 0);
			if (player.Class.PlayerType == PlayerType.Engineer)
			{
				cost += Campaign.GetItemPrice(Classes.GameObjectClasses[cart[InventorySlot.ITEM_5].ItemClass], 0);
				cost += Campaign.GetItemPrice(Classes.GameObjectClasses[cart[InventorySlot.ITEM_6].ItemClass], 0);
			}
			cost += Campaign.GetArmorPrice(player.Class, armorLevel);

            return cost;
		}

		/// <summary>
		/// Draws the category icon row with item counts and unseen-advance badges, the optional
		/// arrows, and the centered category title above categoryOrigin.
		/// </summary>
		void DrawLoadoutTitle(bool isGlow)
		{
			LoadoutCategory category = currentVisibleLoadouts[selectedCategoryIndex];
			string title = MiscFunc.GetLoadoutCategoryDisplayName(category).ToUpper();
			Vector2 size = titleFont.MeasureString(title);
			Vector2 position = categoryOrigin - new Vector2(0f, size.Y * titleTextScale * screenScale) - new Vector2(0f, margin);
			Color textColor = (isGlow ? green : Color.White) * TransitionAlpha * currentFadeForAmmoSelect;
			Texture2D iconTexture = ScreenManager.UIDict.Texture;

			// The first loop shifts the row's start left by the width of each icon before the
			// selected one. This places the selected icon near a fixed point offset from the
			// title.
			Vector2 categoryPosition = position - new Vector2(25, 70) * screenScale;
			foreach (var kvp in currentVisibleLoadouts)
            {
                // Only categories that have items and a registered icon take a place in the row.
                // The same test in both loops keeps the shift and the drawing in step.
                if (LoadoutCategoryItems.ContainsKey(kvp) && LoadoutCategoryItems[kvp].Count > 0)
				{
					if (this.ScreenManager.LoadoutCategoryIcons.ContainsKey(kvp) && currentVisibleLoadouts.IndexOf(kvp) < selectedCategoryIndex)
						categoryPosition.X -= (this.ScreenManager.LoadoutCategoryIcons[kvp].Width * screenScale + 10);
				}
            }

			foreach (var kvp in currentVisibleLoadouts)
			{
                if (LoadoutCategoryItems.ContainsKey(kvp) && LoadoutCategoryItems[kvp].Count > 0 && this.ScreenManager.LoadoutCategoryIcons.ContainsKey(kvp))
                {
                    Color categoryColor = textColor;
					Color newColor = green;
                    // Categories other than the selected one are drawn at 25% strength.
                    if (kvp != currentVisibleLoadouts[selectedCategoryIndex])
                    {
                        categoryColor *= 0.25f;
						newColor *= 0.25f;
                    }

					if (kvp != LoadoutCategory.None)
					{
                        var Count = LoadoutCategoryItems[kvp].Count.ToString();
                        Vector2 countPos = categoryPosition + new Vector2(25 - descriptionFont.MeasureString(Count).X * (0.5f) / 2, +50) * screenScale;

                        spriteBatch.DrawString(descriptionFont, Count, countPos, categoryColor, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 0);
                    }

                    spriteBatch.Draw(iconTexture, categoryPosition, this.ScreenManager.LoadoutCategoryIcons[kvp].Location, categoryColor, 0f, Vector2.Zero, screenScale, SpriteEffects.None, 0f);

					// A non-zero count of unseen tech advances adds the number and a "NEW" tag
					// above the icon, in green.
					int unseenCount = this.ScreenManager.CurrentCampaign.UnseenTechAdvances[kvp].Count;
					if (unseenCount > 0)
					{
                        string countStr = unseenCount.ToString();
                        Vector2 countPos = categoryPosition + new Vector2(25 - descriptionFont.MeasureString(countStr).X * (0.8f) / 2, -50) * screenScale;
                        string newStr = "NEW";
                        Vector2 newPos = categoryPosition + new Vector2(25 - descriptionFont.MeasureString(newStr).X * (0.5f) / 2, -23) * screenScale;

                        spriteBatch.DrawString(descriptionFont, countStr, countPos, newColor, 0, Vector2.Zero, 0.8f * screenScale, SpriteEffects.None, 0);
                        spriteBatch.DrawString(descriptionFont, newStr, newPos, newColor, 0, Vector2.Zero, 0.5f * screenScale, SpriteEffects.None, 0);
                    }

                    categoryPosition.X += (this.ScreenManager.LoadoutCategoryIcons[kvp].Width + 10f) * screenScale;
                }
			}

			// Arrows appear only when there is more than one category to cycle through, and they
			// are hidden during ammo selection, when left and right change the box count.
			if (currentVisibleLoadouts.Count > 1 && !isSelectingAmmoBoxes)
			{
				string prevArrow = "<";
				string nextArrow = ">";
				spriteBatch.DrawString(titleFont, prevArrow, position - new Vector2(infoPanelWidth * 0.5f, 0f), textColor, 0, Vector2.Zero, titleTextScale * screenScale, SpriteEffects.None, 0);
				spriteBatch.DrawString(titleFont, nextArrow, position + new Vector2((infoPanelWidth * 0.5f) - titleFont.MeasureString(nextArrow).X * titleTextScale * screenScale, 0f), textColor, 0, Vector2.Zero, titleTextScale * screenScale, SpriteEffects.None, 0);
			}

			spriteBatch.DrawString(titleFont, title, position, textColor, 0, new Vector2(size.X * 0.5f, 0f), screenScale * titleTextScale, SpriteEffects.None, 0);
		}

		/// <summary>
		/// Draws the current category's items as a vertical list to the left of the info panel,
		/// then the connector line toward the panel. It returns early for an empty category.
		/// </summary>
		void DrawPurchasableItems(bool isGlow) 
		{
            int connectorPadding = 5;
      
			if (!(selectedCategoryItems.Count > 0))
			{
				return;
			}

			for (int i = 0; i < selectedCategoryItems.Count; i++)
			{
				GameObjectClass item = Classes.GameObjectClasses[selectedCategoryItems[i]];
				Vector2 pos = categoryOrigin - new Vector2(infoPanelWidth * 0.5f + ScreenManager.ItemBox.Width * screenScale + margin, 0f);
				// Rows are itemSpacing apart and move together by currentPurchasableOffset, which
				// Update eases so that the selected row lines up with the info panel.
				Vector2 itemPosition = pos + new Vector2(0, i * itemSpacing + currentPurchasableOffset);
				Color color;
				if (isGlow)
					color = (selectedItemIndex == i) ? green : green * 0.5f;
				else
				{
					// Items listed as unseen advances in this category use the green highlight
					// colors even in the normal pass.
					if (campaign.UnseenTechAdvances[currentVisibleLoadouts[selectedCategoryIndex]].Contains(item))
						color = (selectedItemIndex == i) ? green : green * 0.5f;
					else
						color = (selectedItemIndex == i) ? selectedItemColor : deselectedItemColor;
				}
				color *= TransitionAlpha * currentFadeForAmmoSelect;
				this.ScreenManager.DrawItemBox(item, itemPosition, color, 1f);
			}
			// The line ends at the info panel's left edge and extends leftward by the animated
			// width. The +1 keeps it visible while the width starts from 0.
			spriteBatch.Draw(pixel, new Rectangle((int)(categoryOrigin.X - infoPanelWidth * 0.5f - currentConnectorLineWidth), (int)(categoryOrigin.Y + infoPanelMinHeight * 0.5f + itemSpacing * 0.5f ), (int)currentConnectorLineWidth + 1, connectorPadding), Color.White * TransitionAlpha * currentFadeForAmmoSelect);
		}

		void DrawItemInfoPanel(bool isGlow)
		{
			// Guards against a selection index past the end of the list, which also covers an
			// empty category.
			if (selectedItemIndex >= selectedCategoryItems.Count)
			{
				return;
			}
			lastInfoBoxHeight = this.ScreenManager.DrawItemInfoPanel(
                        Classes.GameObjectClasses[selectedCategoryItems[selectedItemIndex]],
			            categoryOrigin - new Vector2(infoPanelWidth * 0.5f, 0f),
			            infoPanelWidth,
						TransitionAlpha * currentFadeForAmmoSelect,
						isGlow,
						false);
		}

		/// <summary>
		/// Writes the prompt lines under the info panel: an ammo line for finite-ammo weapons, then
		/// a purchase or select prompt with the price of prepCartItem.
		/// </summary>
		void DrawInfoPanelActionText(bool isGlow)
		{
			if (!(selectedCategoryItems.Count > 0))
			{
				return;
			}
			GameObjectClass item = Classes.GameObjectClasses[selectedCategoryItems[selectedItemIndex]];

            Color textColor = (isGlow ? green : Color.White) * TransitionAlpha;
			string firstColumn = null;
			string secondColumn = null;
			
            string thirdColumn;

			float lineHeight = actionFont.MeasureString("M").Y * actionTextScale * screenScale;
			float posX = categoryOrigin.X - (infoPanelWidth * 0.5f);
			float posY = categoryOrigin.Y + lastInfoBoxHeight + margin;
            float spacing = screenScale * 10;
			
			// Percent-ammo items, Item and None categories have no ammo line, so only the purchase
			// prompt is shown.
			if (item.AmmoAsPercent || item.LoadoutCategory == LoadoutCategory.Item || item.LoadoutCategory == LoadoutCategory.None)
			{
				thirdColumn = InputHelper.instance.GamepadMode ? "PURCHASE: " + ScreenManager.SelectButtonText : "PURCHASE: ENTER";
			}

			else
			{
				firstColumn = item.AmmoName + ":";
				if (item.AmmoBoxQuantity > 0)
				{
					// Shown ammo is boxes times box size. For example, 3 boxes of 40 shows "x120".
					secondColumn = "x" + (prepCartItem.AmmoBoxes * item.AmmoBoxQuantity);
				}
				else
				{
					secondColumn = "INFINITE";
				}

				// SELECT means that confirming opens ammo selection. PURCHASE means the next
				// confirm commits the item, either during ammo selection or when ammo is infinite.
				if (isSelectingAmmoBoxes || item.AmmoBoxQuantity == 0)
				{
					thirdColumn = InputHelper.instance.GamepadMode ? "PURCHASE: " + ScreenManager.SelectButtonText : "PURCHASE: ENTER";
				}
				else
				{
					thirdColumn = InputHelper.instance.GamepadMode ? "SELECT: " + ScreenManager.SelectButtonText : "SELECT: ENTER";
				}
			}

			string thirdColumnValue = "$" + Campaign.GetItemPrice(item, prepCartItem.AmmoBoxes) + "k";

			if (firstColumn != null)
			{
				if (secondColumn != null)
				{
					// During ammo selection the count is bracketed by < and > at the right edge of
					// the panel, to show that left and right change it.
					if (isSelectingAmmoBoxes && item.AmmoBoxQuantity > 0)
					{
						Vector2 firstArrowPos = new Vector2(categoryOrigin.X + infoPanelWidth * 0.5f - actionFont.MeasureString("<  " + secondColumn).X * actionTextScale * screenScale, posY);
						Vector2 secondArrowPos = new Vector2(categoryOrigin.X + infoPanelWidth * 0.5f + actionFont.MeasureString("  ").X * actionTextScale * screenScale, posY);
						spriteBatch.DrawString(actionFont, "<", firstArrowPos, textColor, 0, Vector2.Zero, actionTextScale * screenScale, SpriteEffects.None, 0);
						spriteBatch.DrawString(actionFont, ">", secondArrowPos, textColor, 0, Vector2.Zero, actionTextScale * screenScale, SpriteEffects.None, 0);
					}
				}

				ScreenManager.DrawSplitText(posX, posY, infoPanelWidth, firstColumn, secondColumn, actionTextScale * screenScale, actionTextScale * screenScale, textColor);
                posY += lineHeight + spacing;
			}

			ScreenManager.DrawSplitText(posX, posY, infoPanelWidth, thirdColumn, thirdColumnValue, actionTextScale * screenScale, actionTextScale * screenScale, textColor);
		}

		/// <summary>
		/// Draws every cart slot down the left edge in inventorySlots order. At scale 1 a
		/// non-Engineer's weapons sit at y 160, 260, 360 and 460, and the items start at 460 + 175
		/// = 635.
		/// </summary>
		void DrawCurrentLoadout(bool isGlow) 
		{
			float yPosition = 160f * screenScale;
			float yOffset = 100f * screenScale;

			InventorySlot thisSlot = inventorySlots[selectedInventorySlotIndex];
			DrawItemBox(cart[InventorySlot.WEAPON_1], MiscFunc.GetSlotName(InventorySlot.WEAPON_1), yPosition, !isHullSelected && thisSlot == InventorySlot.WEAPON_1, isGlow);
			yPosition += yOffset;

			DrawItemBox(cart[InventorySlot.WEAPON_3], MiscFunc.GetSlotName(InventorySlot.WEAPON_3), yPosition, !isHullSelected && thisSlot == InventorySlot.WEAPON_3, isGlow);
			if (player.Class.PlayerType != PlayerType.Engineer)
			{
				yPosition += yOffset;
                DrawItemBox(cart[InventorySlot.WEAPON_2], MiscFunc.GetSlotName(InventorySlot.WEAPON_2), yPosition, !isHullSelected && thisSlot == InventorySlot.WEAPON_2, isGlow);
				yPosition += yOffset;

				DrawItemBox(cart[InventorySlot.WEAPON_4], MiscFunc.GetSlotName(InventorySlot.WEAPON_4), yPosition, !isHullSelected && thisSlot == InventorySlot.WEAPON_4, isGlow);
			}
			// The extra 0.75 step separates the weapon group from the item group.
			yPosition += yOffset * 1.75f;

			DrawItemBox(cart[InventorySlot.ITEM_1], MiscFunc.GetSlotName(InventorySlot.ITEM_1), yPosition, !isHullSelected && thisSlot == InventorySlot.ITEM_1, isGlow);
			yPosition += yOffset;

			DrawItemBox(cart[InventorySlot.ITEM_2], MiscFunc.GetSlotName(InventorySlot.ITEM_2), yPosition, !isHullSelected && thisSlot == InventorySlot.ITEM_2, isGlow);
			yPosition += yOffset;
			
			DrawItemBox(cart[InventorySlot.ITEM_3], MiscFunc.GetSlotName(InventorySlot.ITEM_3), yPosition, !isHullSelected && thisSlot == InventorySlot.ITEM_3, isGlow);
			yPosition += yOffset;

			DrawItemBox(cart[InventorySlot.ITEM_4], MiscFunc.GetSlotName(InventorySlot.ITEM_4), yPosition, !isHullSelected && thisSlot == InventorySlot.ITEM_4, isGlow);

			if (player.Class.PlayerType == PlayerType.Engineer)
			{
				yPosition += yOffset;

				DrawItemBox(cart[InventorySlot.ITEM_5], MiscFunc.GetSlotName(InventorySlot.ITEM_5), yPosition, !isHullSelected && thisSlot == InventorySlot.ITEM_5, isGlow);
				yPosition += yOffset;

				DrawItemBox(cart[InventorySlot.ITEM_6], MiscFunc.GetSlotName(InventorySlot.ITEM_6), yPosition, !isHullSelected && thisSlot == InventorySlot.ITEM_6, isGlow);
			}
		}

		/// <summary>
		/// Set by HandleInput while the loadout is hidden. Drawing then treats every slot as
		/// selected and skips the transition and ammo fades.
		/// </summary>
		public bool loadoutDisabled = false;
		/// <summary>
		/// Draws a slot's label, its item box 30 px (scaled) below, and, for finite non-percent
		/// ammo, the ammo count to the right of the box.
		/// </summary>
		void DrawItemBox(CartItem cartItem, string buttonLabel, float yOffset, bool selected, bool isGlow) 
		{
			GameObjectClass item = Classes.GameObjectClasses[cartItem.ItemClass];
			Vector2 pos = new Vector2(margin * 2f, yOffset);
			
			if (loadoutDisabled)
				selected = true;

			Color color;
			if (isGlow)
				color = selected ? green : green * 0.5f;
            else
				color = selected ? selectedItemColor : deselectedItemColor;
			if (!loadoutDisabled)
				color *= TransitionAlpha * currentFadeForAmmoSelect;
			
			// Item-category entries follow itemsAlpha and all other entries follow weaponsAlpha,
			// so each group can fade in on its own trigger.
			if(item.LoadoutCategory == LoadoutCategory.Item)
				color *= itemsAlpha;
			else
				color *= weaponsAlpha;
			
			spriteBatch.DrawString(itemBoxFont, buttonLabel, new Vector2(margin * 2f, yOffset), color, 0, Vector2.Zero, screenScale * itemTextScale, SpriteEffects.None, 0);
			
			this.ScreenManager.DrawItemBox(item, pos + new Vector2(0, 30 * screenScale), color, 1f);
			if (item.AmmoBoxQuantity > 0 && !item.AmmoAsPercent)
			{
				string ammoCount = "x" + (cartItem.AmmoBoxes * item.AmmoBoxQuantity);
				Vector2 bottomPosition = new Vector2(margin * 2f + ScreenManager.ItemBox.Width * screenScale + 15f * screenScale, yOffset + 38 * screenScale);
				spriteBatch.DrawString(itemBoxFont, ammoCount, bottomPosition, color, 0, Vector2.Zero, itemTextScale * screenScale, SpriteEffects.None, 0);
			}
		}

		/// <summary>
		/// Draws three right-aligned lines above the bottom edge, left of the sidebar, stacked
		/// upward: ship reward, bank, then total. It draws nothing when there is no enemy option.
		/// </summary>
		void DrawCostText(bool isGlow)
		{
			if (this.ScreenManager.LastEnemyOption == null)
				return;

			Vector2 viewport = ScreenManager.ScreenSize;
			
            int totalPrice = (int)GetLoadoutPrice();
			string priceLine1 = "TOTAL:   $" + totalPrice + "k";
			string priceLine2 = "BANK:   $" + campaign.Money + "k";
			string priceLine3 = "SHIP REWARD:   $" + this.ScreenManager.LastEnemyOption.Money + "k";
            Vector2 priceLine1Size = costFont.MeasureString(priceLine1) * screenScale * costTextScale;
			Vector2 priceLine2Size = costFont.MeasureString(priceLine2) * screenScale * costTextScale;
			Vector2 priceLine3Size = costFont.MeasureString(priceLine3) * screenScale * costTextScale;
            Color textColor = (isGlow ? green : Color.White) * TransitionAlpha;
            Color priceColor;
            float yCoord = viewport.Y - margin - priceLine2Size.Y;

            if (isGlow)
            {
                // Only the glow pass colors the total: red when it exceeds the bank, green
                // otherwise.
                priceColor = (totalPrice > campaign.Money) ? red : green;
            }
            else
            {
                priceColor = Color.White;
            }

			spriteBatch.DrawString(costFont, priceLine3, new Vector2(viewport.X - sidebarWidth - margin - priceLine3Size.X, yCoord), textColor, 0, Vector2.Zero, screenScale * costTextScale, SpriteEffects.None, 0);

			yCoord -= priceLine2Size.Y + (margin * 0.5f);
			spriteBatch.DrawString(costFont, priceLine2, new Vector2(viewport.X - sidebarWidth - margin - priceLine2Size.X, yCoord), textColor, 0, Vector2.Zero, screenScale * costTextScale, SpriteEffects.None, 0);

			yCoord -= priceLine1Size.Y + (margin * 0.5f);
            spriteBatch.DrawString(costFont, priceLine1, new Vector2(viewport.X - sidebarWidth - margin - priceLine1Size.X, yCoord), priceColor * TransitionAlpha, 0, Vector2.Zero, screenScale * costTextScale, SpriteEffects.None, 0);
		}

		/// <summary>
		/// Advances the easing animations once per update. Each moves a fixed fraction of the
		/// remaining distance, so larger gaps close faster.
		/// </summary>
		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			float screenScale = ScreenManager.ScreenScale;
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

			// categoryOrigin anchors the title, list, info panel and action text, and it is
			// refreshed every update to follow screen size and scale.
			categoryOrigin = ScreenManager.ScreenCenter - new Vector2(0, 90f) * screenScale;
			
			// Aligns the selected row with the info panel. At scale 1 with index 2 the target is
			// -120 + 25 = -95, which puts that row at 2*60 - 95 = 25 below the origin.
			targetPurchasableOffset = -selectedItemIndex * itemSpacing + infoPanelMinHeight * 0.5f;
			// Moves a quarter of the gap each update. From 0 toward a target of 100 it goes 25,
			// 43.75, 57.8 and so on.
			currentPurchasableOffset += (targetPurchasableOffset - currentPurchasableOffset) / 4f;

            currentConnectorLineWidth += (margin - currentConnectorLineWidth) / 4f;

			// Dividing by 10 makes the ammo-selection dim slower than the other eases.
			currentFadeForAmmoSelect += (targetFadeForAmmoSelect - currentFadeForAmmoSelect) / 10f;

            // At 0.005 per update a section fades in from 0 to full over about 200 updates once
            // its trigger is set.
            if (ScreenManager.CurrentCampaign.IsTriggered("ShowWeapons") && weaponsAlpha < 1.0)
                weaponsAlpha += 0.005f;

            if (ScreenManager.CurrentCampaign.IsTriggered("ShowHealth") && healthAlpha < 1.0)
                healthAlpha += 0.005f;

            if (ScreenManager.CurrentCampaign.IsTriggered("ShowItems") && itemsAlpha < 1.0)
                itemsAlpha += 0.005f;
		}

        /// <summary>
        /// Commits the cart and armor to the player, restores HUD state and the gamepad, then
        /// closes the screen.
        /// </summary>
        public override void ExitScreen()
		{
            InventorySlot[] slots;

			// This slot list must match the cart's keys for the class, or cart[kvp] throws. Its
			// order does not matter, because each slot writes its own field.
			if (player.Class.PlayerType == PlayerType.Engineer)
			{
                slots = new InventorySlot[] {
					InventorySlot.WEAPON_1,
					InventorySlot.WEAPON_3,
					InventorySlot.ITEM_1,
					InventorySlot.ITEM_2,
					InventorySlot.ITEM_3,
					InventorySlot.ITEM_4,
					InventorySlot.ITEM_5,
					InventorySlot.ITEM_6,
				};
			}
			else
			{
                slots = new InventorySlot[] {
                    InventorySlot.WEAPON_1,
                    InventorySlot.WEAPON_2,
                    InventorySlot.WEAPON_3,
                    InventorySlot.WEAPON_4,
                    InventorySlot.ITEM_1,
                    InventorySlot.ITEM_2,
                    InventorySlot.ITEM_3,
                    InventorySlot.ITEM_4,
                };
			}

            foreach (var kvp in slots)
			{
                CartItem cartItem = cart[kvp];

                if(kvp == InventorySlot.WEAPON_1)
				{
                    playerProps.Weapon1 = cartItem.ItemClass;
					playerProps.Weapon1AmmoBox = cartItem.AmmoBoxes;
				}
                else if (kvp == InventorySlot.WEAPON_2)
				{
                    playerProps.Weapon2 = cartItem.ItemClass;
					playerProps.Weapon2AmmoBox = cartItem.AmmoBoxes;
				}
                else if (kvp == InventorySlot.WEAPON_3)
				{
                    playerProps.Weapon3 = cartItem.ItemClass;
					playerProps.Weapon3AmmoBox = cartItem.AmmoBoxes;
				}
                else if (kvp == InventorySlot.WEAPON_4)
				{
                    playerProps.Weapon4 = cartItem.ItemClass;
					playerProps.Weapon4AmmoBox = cartItem.AmmoBoxes;
				}
				else if (kvp == InventorySlot.ITEM_1)
				{
					playerProps.Item1 = cartItem.ItemClass;
				}
				else if (kvp == InventorySlot.ITEM_2)
				{
					playerProps.Item2 = cartItem.ItemClass;
				}
				else if (kvp == InventorySlot.ITEM_3)
				{
					playerProps.Item3 = cartItem.ItemClass;
				}
				else if (kvp == InventorySlot.ITEM_4)
				{
					playerProps.Item4 = cartItem.ItemClass;
				}
				else if (kvp == InventorySlot.ITEM_5)
				{
					playerProps.Item5 = cartItem.ItemClass;
				}
				else if (kvp == InventorySlot.ITEM_6)
				{
					playerProps.Item6 = cartItem.ItemClass;
				}
			}

            // Low-ammo warnings are reset on the source inventory when one exists, otherwise on
            // the player's own inventory.
            if (player.Inventory.SourceInventory != null)
                foreach (InventoryItem item in player.Inventory.SourceInventory.Items.Values)
                    item.ShownLowAmmoWarning = false;
            else
                foreach (InventoryItem item in player.Inventory.Items.Values)
                    item.ShownLowAmmoWarning = false;

			playerProps.ArmorLevel = armorLevel;
            // The chosen hull level becomes both current and maximum health.
            player.Health = armorLevel;
			player.MaxHealth = armorLevel;

			ScreenManager.CurrentCampaign.AddTrigger("exit_loadout");

			CryptarkGame.instance_crypt.IsLoadoutSetup = false;
			CryptarkGame.instance_crypt.Hud.Enable();
			CryptarkGame.instance_crypt.Minimap.Enable();

			// With no enemy option the loadout costs nothing to confirm, so it is marked paid
			// here.
			if (this.ScreenManager.LastEnemyOption == null)
				CryptarkGame.instance_crypt.LoadoutPaid = true;

            InputHelper.instance.CurrentGamepad = oldGamepadIndex;
			base.ExitScreen();
		}

		/// <summary>
		/// Frees the pixel texture, adds a tutorial trigger when the tutorial is on, and clears the
		/// static instance only if it still refers to this screen.
		/// </summary>
		public override void UnloadContent()
		{
			pixel.Dispose();
			if (ScreenManager.CurrentCampaign.GiveTutorial)
				ScreenManager.CurrentCampaign.AddTrigger("LoadoutExit");

			if (instance == this)
				instance = null;
			base.UnloadContent();
		}

		/// <summary>
		/// Handles one of three modes: ammo selection, item container browsing, or slot and hull
		/// browsing. Each branch returns early where a later check must not see the same press.
		/// </summary>
		public override void HandleInput(InputHelper input, GameTime gameTime)
		{
			Character player = this.player;
			
			// While the loadout is hidden, all input is ignored, cancel included, so the player
			// cannot leave or edit it.
			if (ScreenManager.CurrentCampaign.IsTriggered("HideLoadout") && !ScreenManager.CurrentCampaign.IsTriggered("AllowLoadoutSelect"))
			{
                loadoutDisabled = true;
				return;
			}
			else
				loadoutDisabled = false;

			// Input is read from this player's pad. ExitScreen puts the earlier pad back.
			input.CurrentGamepad = player.CharPlayer.GamepadPlayer;

			base.HandleInput(input, gameTime);

			// The key bound to that binding entry works the same as menu select in every mode.
			bool interactPressed = input.IsNewKeyPress(ScreenManager.KeysBinds["互动"].Key);

			if (isItemContainerOpen == true)
			{
				InventorySlot currentSlot = inventorySlots[selectedInventorySlotIndex];
				bool validCategory = selectedCategoryItems.Count > 0;

				if (isSelectingAmmoBoxes)
				{
					if (input.IsMenuLeft())
					{
						ModifyAmmoBox(-1);
					}
					if (input.IsMenuRight())
					{
						ModifyAmmoBox(1);
					}
					// Commits the pending item and box count to the slot, leaves ammo mode and
					// closes the container.
					if (input.IsMenuSelect() || interactPressed)
					{
						cart[currentSlot] = prepCartItem;
						isSelectingAmmoBoxes = false;
						targetFadeForAmmoSelect = 1.0f;
						CloseItemContainer();
					}
					if (input.IsMenuCancel())
					{
						GameObjectClass prepItem = Classes.GameObjectClasses[prepCartItem.ItemClass];
						ScreenManager.PlayUISound("UI_ST_Menu_Back");
						// Cancel discards box changes. The count returns to the cart's value when
						// the item is the one already in the slot, otherwise to the item's
						// starting boxes, and the container stays open.
						prepCartItem = cart[currentSlot].ItemClass == prepCartItem.ItemClass ? cart[currentSlot] : new CartItem(prepCartItem.ItemClass, prepItem.StartingAmmoBoxes);
						isSelectingAmmoBoxes = false;
						targetFadeForAmmoSelect = 1.0f;
						return;
					}
				}
				else
				{
					if (input.IsMenuDown())
					{
						ScreenManager.PlayUISound("UI_ST_Menu_Change");
						SelectItem(selectedItemIndex + 1);
					}
					if (input.IsMenuUp())
					{
						ScreenManager.PlayUISound("UI_ST_Menu_Change");
						SelectItem(selectedItemIndex - 1);
					}
					if (input.IsMenuLeft())
					{
						ScreenManager.PlayUISound("UI_ST_Menu_Hover");
						// SelectCategory wraps the index and skips empty categories in the
						// direction of travel.
						SelectCategory(currentVisibleLoadouts, selectedCategoryIndex - 1);
					}
					if (input.IsMenuRight())
					{
						ScreenManager.PlayUISound("UI_ST_Menu_Hover");
						SelectCategory(currentVisibleLoadouts, selectedCategoryIndex + 1);
					}

					if (validCategory)
					{
						if (input.IsMenuSelect() || interactPressed)
						{
							GameObjectClass newItem = Classes.GameObjectClasses[selectedCategoryItems[selectedItemIndex]];

							// Counts energy weapons held in the other weapon slots. Any count
							// above 0 blocks the choice with a message.
							if (newItem.LoadoutCategory == LoadoutCategory.Energy)
							{
								int energyUsed = 0;

								if (currentSlot != InventorySlot.WEAPON_1 && cart.ContainsKey(InventorySlot.WEAPON_1) && Classes.GameObjectClasses[cart[InventorySlot.WEAPON_1].ItemClass].LoadoutCategory == LoadoutCategory.Energy) 
									energyUsed += 1;

								if (currentSlot != InventorySlot.WEAPON_2 && cart.ContainsKey(InventorySlot.WEAPON_2) && Classes.GameObjectClasses[cart[InventorySlot.WEAPON_2].ItemClass].LoadoutCategory == LoadoutCategory.Energy)
									energyUsed += 1;
								
								if (currentSlot != InventorySlot.WEAPON_3 && cart.ContainsKey(InventorySlot.WEAPON_3) && Classes.GameObjectClasses[cart[InventorySlot.WEAPON_3].ItemClass].LoadoutCategory == LoadoutCategory.Energy)
									energyUsed += 1;
								
								if (currentSlot != InventorySlot.WEAPON_4 && cart.ContainsKey(InventorySlot.WEAPON_4) && Classes.GameObjectClasses[cart[InventorySlot.WEAPON_4].ItemClass].LoadoutCategory == LoadoutCategory.Energy)
									energyUsed += 1;
								
								if (energyUsed > 0)
								{
									this.ScreenManager.AddScreen(new MessageBoxScreen("Only 1 energy weapon can be assigned per loadout", false));
									return;
								}
							}

							// Counts cart entries of the same passive item class in all slots, the
							// current one included. One is subtracted when the class's starting
							// loadout contains it, except for the class file named in the check.
							// Any remaining count blocks the choice.
							if (newItem.PassiveItem)
							{
								int itemUsed = 0;

								foreach (var kvp in cart.Values)
								{
									if (kvp.ItemClass == newItem.Classfile)
									{
										itemUsed += 1;
									}
								}

								if (newItem.Classfile != @"Items\laser_sight" && player.Class.StartItemLoadOut.Contains(newItem.Classfile))
									itemUsed -= 1;

								if (itemUsed > 0)
								{
									this.ScreenManager.AddScreen(new MessageBoxScreen("Can't equip more items of this type.", false));
									return;
								}
							}

							ScreenManager.PlayUISound("UI_ST_Menu_Change");
							// Items with finite, non-percent ammo go to ammo selection first.
							// Others are committed at once from prepCartItem, which SelectItem
							// built.
							if (newItem.AmmoBoxQuantity > 0 && !newItem.AmmoAsPercent)
							{
								isSelectingAmmoBoxes = true;
								targetFadeForAmmoSelect = 0.3f;
							}
							else
							{
								cart[currentSlot] = prepCartItem;
								CloseItemContainer();
							}
						}
					}
					if (input.IsMenuCancel())
					{
						CloseItemContainer();
						return;
					}
				}
			}
			else
			{
				if (input.IsMenuCancel())
				{
					this.ScreenManager.PlayUISound("UI_ST_Menu_Back");
					ExitScreen();
					return;
				}

				// Down cycles hull, slot 0, and so on to the last slot, then back to hull. Up
				// walks the same cycle in reverse.
				if (input.IsMenuDown())
				{
					this.ScreenManager.PlayUISound("UI_ST_Menu_Hover");
					if (isHullSelected)
					{
						isHullSelected = false;
						SelectInventorySlot(0);
					} else if (selectedInventorySlotIndex == inventorySlots.Count - 1)
					{
						isHullSelected = true;
					}
					else
					{
						SelectInventorySlot(selectedInventorySlotIndex + 1);
                    }
				}

				if (input.IsMenuUp())
				{
					this.ScreenManager.PlayUISound("UI_ST_Menu_Hover");
					if (isHullSelected)
					{
						isHullSelected = false;
						SelectInventorySlot(inventorySlots.Count - 1);
					}
					else if (selectedInventorySlotIndex == 0)
					{
						isHullSelected = true;
					}
					else
					{
						SelectInventorySlot(selectedInventorySlotIndex - 1);
                    }
				}

				// Opening needs a slot to be selected. Select on the hull row does nothing.
				if (input.IsMenuSelect() || interactPressed)
				{
					if (isHullSelected == false)
					{
						this.ScreenManager.PlayUISound("UI_ST_Menu_SelectB");
						if (!ScreenManager.CurrentCampaign.IsTriggered("loadout_selected")) { ScreenManager.CurrentCampaign.AddTrigger("loadout_selected"); }
						OpenItemContainer();
					}
				}

				if (isHullSelected && input.IsMenuLeft())
				{
					this.ScreenManager.PlayUISound("UI_ST_Menu_Change");

					// Hull is clamped to 1..MaxHull. For example, with MaxHull 12 pressing right
					// at 12 keeps 12, and pressing left at 1 keeps 1.
					int min = 1;
					armorLevel = Math.Max(armorLevel - 1, min);
				}

				if (isHullSelected && input.IsMenuRight())
				{
					this.ScreenManager.PlayUISound("UI_ST_Menu_Change");
					
					int max = player.Class.MaxHull;

					armorLevel = Math.Min(armorLevel + 1, max);
				}
			}
		}

		/// <summary>
		/// Changes the pending box count by amount. A change that would put the total ammo over
		/// 10000 is refused; for example, with a box size of 50, going from 200 to 201 boxes gives
		/// 10050 and is rejected.
		/// </summary>
		void ModifyAmmoBox(int amount)
		{
			GameObjectClass item = Classes.GameObjectClasses[prepCartItem.ItemClass];
			int newAmmoAmount = (int)((prepCartItem.AmmoBoxes + amount) * item.AmmoBoxQuantity);
			if(newAmmoAmount > 10000)
				return;

			prepCartItem.AmmoBoxes = prepCartItem.AmmoBoxes + amount;

			// Counts below zero are clamped to 0 without a sound, so pressing left at 0 is silent.
			if (prepCartItem.AmmoBoxes < 0)
			{
				prepCartItem.AmmoBoxes = 0;
			}
			else
			{
				this.ScreenManager.PlayUISound("UI_ST_Menu_Change");
			}
		}

		/// <summary>
		/// Wraps the index: past the end goes to 0, below 0 goes to the last item. It then rebuilds
		/// prepCartItem and restarts the connector animation.
		/// </summary>
		public void SelectItem(int Index)
		{
			if (!(selectedCategoryItems.Count > 0))
			{
				return;
			}
			if (Index > selectedCategoryItems.Count - 1)
			{
				selectedItemIndex = 0;
			}
			else if (Index < 0)
			{
				selectedItemIndex = Math.Max(selectedCategoryItems.Count - 1, 0);
			}
			else
			{
				selectedItemIndex = Index;
			}

			InventorySlot currentSlot = inventorySlots[selectedInventorySlotIndex];
			CartItem cartItem = cart[currentSlot];
			GameObjectClass currentItem = Classes.GameObjectClasses[cartItem.ItemClass];
			GameObjectClass newItem = Classes.GameObjectClasses[selectedCategoryItems[selectedItemIndex]];
			// Re-selecting the item already in the slot keeps its box count. Any other item starts
			// at its class's StartingAmmoBoxes.
			int AmmoBoxes = (currentItem == newItem) ? cartItem.AmmoBoxes : newItem.StartingAmmoBoxes;
			prepCartItem = new CartItem(newItem.Classfile, AmmoBoxes);
			currentConnectorLineWidth = 0f;
		}

		/// <summary>
		/// Selects a category in the given group with wraparound, loads and sorts its items, and
		/// keeps the previous item index, which SelectItem wraps if it is out of range.
		/// </summary>
		public void SelectCategory(List<LoadoutCategory> CategoryGroup, int Index)
		{
			int lastCategoryIndex = selectedCategoryIndex;

            currentVisibleLoadouts = CategoryGroup;

			// An index of -1, such as one from a failed IndexOf, wraps to the last category.
			if (Index > CategoryGroup.Count - 1)
			{
				selectedCategoryIndex = 0;
			}
			else if (Index < 0)
			{
                selectedCategoryIndex = CategoryGroup.Count - 1;
			}
			else
			{
				selectedCategoryIndex = Index;
			}

            // Starting the list a full screen height down makes it slide in from below.
            currentPurchasableOffset = ScreenManager.ScreenSize.Y;
			selectedCategoryItems = LoadoutCategoryItems[currentVisibleLoadouts[selectedCategoryIndex]];
			try
			{
				// An exception thrown while sorting is logged instead of propagated, and the list
				// keeps whatever order it has.
				selectedCategoryItems.Sort(SortObjectsByShortName);
            }
			catch (Exception e)
			{
				ScreenManager.console.AddErrorToLog("Category Sort Error:" + e.ToString());
			}
            if (selectedCategoryItems.Count > 0)
			{
				SelectItem(selectedItemIndex);
			}
			else
			{
                // An empty category is skipped by moving again in the direction the request came
                // from, compared with the index held before this call.
                if(lastCategoryIndex < Index)
				    SelectCategory(CategoryGroup, selectedCategoryIndex + 1);
				else
					SelectCategory(CategoryGroup, selectedCategoryIndex - 1);
            }

        }

        /// <summary>
        /// Orders items by short display name, with an entry named "NONE" placed before the others.
        /// Equal names compare as 0.
        /// </summary>
        public int SortObjectsByShortName(string A, string B)
		{
			GameObjectClass left = Classes.GameObjectClasses[A];
			GameObjectClass right = Classes.GameObjectClasses[B];
            if (left.ShortDisplayName == "NONE")
            {
                return -100;
            }
            if (right.ShortDisplayName == "NONE")
            {
                return 100;
            }
            if (left.ShortDisplayName == right.ShortDisplayName)
            {
                return 0;
            }
            return String.Compare(left.ShortDisplayName, right.ShortDisplayName);
        }

		/// <summary>
		/// Wraps the slot index and chooses weapon or item categories for the slot.
		/// OpenItemContainer relies on this choice through currentVisibleLoadouts.
		/// </summary>
		public void SelectInventorySlot(int Index)
		{
			if (Index > inventorySlots.Count - 1)
			{
				selectedInventorySlotIndex = 0;
			}
			else if (Index < 0)
			{
				selectedInventorySlotIndex = inventorySlots.Count - 1;
			}
			else
			{
				selectedInventorySlotIndex = Index;
			}

            InventorySlot currentSlot = inventorySlots[selectedInventorySlotIndex];

            if (currentSlot == InventorySlot.WEAPON_1 || currentSlot == InventorySlot.WEAPON_2 || currentSlot == InventorySlot.WEAPON_3 || currentSlot == InventorySlot.WEAPON_4)
            {
                currentVisibleLoadouts = weaponLoadouts;
            }
            else
            {
                currentVisibleLoadouts = itemLoadouts;
            }
        }

        /// <summary>
        /// Opens the item list on the category and item of the slot's current contents. A slot
        /// holding a None-category item opens on a default category chosen by slot instead.
        /// </summary>
        public void OpenItemContainer()
		{
			InventorySlot currentSlot = inventorySlots[selectedInventorySlotIndex];
			GameObjectClass item = Classes.GameObjectClasses[cart[currentSlot].ItemClass];
			// For item slots the group lacks None, so IndexOf returns -1, and SelectCategory wraps
			// that to the last, and only, entry, Item.
			if (item.LoadoutCategory == LoadoutCategory.None)
			{
				if (currentSlot == InventorySlot.WEAPON_1)
				{
					SelectCategory(currentVisibleLoadouts, currentVisibleLoadouts.IndexOf(LoadoutCategory.Machineguns));
				}
				else if (currentSlot == InventorySlot.WEAPON_2)
				{
					SelectCategory(currentVisibleLoadouts, currentVisibleLoadouts.IndexOf(LoadoutCategory.Melee));
                }
				else if (currentSlot == InventorySlot.WEAPON_3)
				{
					SelectCategory(currentVisibleLoadouts, currentVisibleLoadouts.IndexOf(LoadoutCategory.Shields));
                }
				else if (currentSlot == InventorySlot.WEAPON_4)
				{
					SelectCategory(currentVisibleLoadouts, currentVisibleLoadouts.IndexOf(LoadoutCategory.Bombs));
                }
                else
				{
                    SelectCategory(currentVisibleLoadouts, currentVisibleLoadouts.IndexOf(item.LoadoutCategory));
                }

				SelectItem(0);
			}
			else
			{
                SelectCategory(currentVisibleLoadouts, currentVisibleLoadouts.IndexOf(item.LoadoutCategory));
				// If the current item is not among the category's listed items, IndexOf gives -1
				// and SelectItem wraps it to the last item.
				SelectItem(selectedCategoryItems.IndexOf(item.Classfile));
			}

			isItemContainerOpen = true;
		}

		public void CloseItemContainer()
		{
			isItemContainerOpen = false;
		}

		/// <summary>
		/// Draws the hull bar with armorLevel as both value and maximum. It is dimmed to half when
		/// the hull row is not selected, unless the loadout is disabled.
		/// </summary>
		void DrawHealthBar(bool isGlow)
		{
			float yOffset = ScreenManager.Fonts.VCR_28.MeasureString("M").Y * 0.8f * ScreenManager.ScreenScale;
			float alpha = TransitionAlpha;
			if(!loadoutDisabled)
				alpha *= isHullSelected ? 1f : 0.5f;
            alpha *= healthAlpha;
            this.ScreenManager.DrawHealthBar(isGlow, margin * 2f, margin * 2f + yOffset, false, armorLevel, armorLevel, alpha, isHullSelected, true);
        }

		void DrawSidebar(bool isGlow)
		{
			this.ScreenManager.DrawShipSidebar(ScreenManager.LastEnemyOption, isGlow, TransitionAlpha);
		}

		/// <summary>
		/// Renders the glow versions of the same elements into the interface glow source target.
		/// The previous render targets are restored afterward.
		/// </summary>
		public override void PreDraw(GameTime gameTime)
		{
            GraphicsDeviceHelpers.PushRenderTargets(ScreenManager.GraphicsDevice);
			ScreenManager.GraphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.InterfaceGlow.GlowSource);

			spriteBatch.Begin();
			
			DrawCurrentLoadout(true);

			if (isItemContainerOpen)
			{
                DrawLoadoutTitle(true);
				DrawPurchasableItems(true);
				DrawItemInfoPanel(true);
				DrawInfoPanelActionText(true);
			}
			DrawHealthBar(true);
			DrawCostText(true);
			DrawOptions(true);
			DrawSidebar(true);
			
			spriteBatch.End();

			GraphicsDeviceHelpers.PopRenderTargets(ScreenManager.GraphicsDevice);
		}

		/// <summary>
		/// Composes the frame: a blurred copy of the game screen with a 50% black overlay,
		/// scanlines, then the normal pass of each element in the same order as PreDraw.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);

			ScreenManager.ScreenEffects.Blur.BeginDraw();

			ScreenManager.GraphicsDevice.Clear(Color.Black);
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);
			
			spriteBatch.Draw(ScreenManager.FinalScreen, new Rectangle(0, 0, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight), Color.White);
			
			spriteBatch.Draw(Engine.instance.Black, new Rectangle(0, 0, (int)ScreenManager.ScreenSize.X, (int)ScreenManager.ScreenSize.Y), Color.White * 0.5f);

			spriteBatch.End();
			ScreenManager.ScreenEffects.Blur.DrawBlur(gameTime);
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);
			ScreenManager.DrawScreenScanlines(0.07f, TransitionAlpha);
			spriteBatch.End();
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);
			
			DrawCurrentLoadout(false);


			if (isItemContainerOpen)
			{
                DrawLoadoutTitle(false);
                DrawPurchasableItems(false);
				DrawItemInfoPanel(false);
				DrawInfoPanelActionText(false);
			}
			DrawHealthBar(false);
			DrawCostText(false);
			DrawOptions(false);
			DrawSidebar(false);

			spriteBatch.End();
		}

		void DrawOptions(bool isGlow)
		{
        }
    }
}
