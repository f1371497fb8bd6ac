/*
 * Runs the health and ammo supply stations, tech and artifact pickups, key terminals and the alien
 * pod. StationInteract checks that something is missing, prices the refill and opens a
 * confirmation box. ConfirmStationUse, called from that box or directly for arcade health, charges
 * the campaign, fails any no-stations objective, unhooks the handler and applies the refill
 * through GetSupplyPodContents. TerminalInteract and TechPickupInteract both lead to
 * GetTerminalContents, which ends the game, records a tech advance or grants a key. The entity's
 * LastInteractBy, set during interaction, is what the confirmation step later reads to know whom
 * to charge and refill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Medusa.Physics.Dynamics;

namespace Medusa {
  class Stations {
    /// <summary>
    /// Health stations restore full MaxHealth; ammo stations top up every equipped weapon that does
    /// not regenerate. Both then flag the campaign, drop the crate's light and mark the crate for
    /// removal off screen.
    /// </summary>
    public static void GetSupplyPodContents( Character C, GameObject crate ) {
      if ( crate.Class.StationType == StationType.HEALTH ) {
        Engine.instance.PlaySound( "FX_ST_PickUp_Health", C, 0, true );
        // The gain is truncated for the popup: MaxHealth 10 and Health 7.5 shows "+2 Health". A
        // gain under 1 shows no text, effect or voice line, though health is still set to full.
        int HealthAdded = (int)( C.MaxHealth - C.Health );
        C.Health = C.MaxHealth;
        if ( HealthAdded > 0 ) {
          CryptarkGame.instance_crypt.Hud.AddCharacterText( C, "+" + HealthAdded + " Health", 3 );

          Particles.GameParticles[ "_new_explosion_heal" ].Trigger( C.Position );
          ScreenManager.instance.PlayUIVoiceSound( "HullRepaired", true );
        }
      }
      else if ( crate.Class.StationType == StationType.AMMO ) {
        Engine.instance.PlaySound( "FX_ST_PickUp_Ammo", C, 0, true );
        ScreenManager.instance.PlayUIVoiceSound( "AmmunitionRearmed", true );

        List<InventorySlot> Slots = new List<InventorySlot>();

        List<InventorySlot> WeaponSlots = new List<InventorySlot>( new InventorySlot[] { InventorySlot.WEAPON_1, InventorySlot.WEAPON_2, InventorySlot.WEAPON_3, InventorySlot.WEAPON_4 } );
        InventoryItem item = null;
        foreach ( InventorySlot slot in WeaponSlots ) {
          item = null;
          // Every equipped weapon is refilled; this matches the refill cost, which charges one
          // per round when there is no box quantity.
          if ( C.Inventory.Items.TryGetValue( slot, out item ) ) {
            Slots.Add( slot );
          }
        }

        InventoryItem II;
        foreach ( InventorySlot Slot in Slots ) {
          II = C.Inventory.Items[ Slot ];
          // Regenerating weapons are skipped here, just as GetAmmoRefillCost charges nothing for
          // them.
          if ( II.GameObjectClass.RefillRate > 0 ) continue;//weapon regenerats anyway
          // Math.Max keeps ammo above FullAmmo from being lowered. FullAmmo 30 and Ammo 12 adds
          // 18.
          float AddAmmo = Math.Max( II.FullAmmo - II.Ammo, 0 );
          if ( AddAmmo != 0 ) {
            II.Ammo += AddAmmo;
            // Cleared so the low-ammo warning can fire again once the refilled ammo runs down.
            II.ShownLowAmmoWarning = false;
            CryptarkGame.instance_crypt.Hud.AddCharacterText( C, "+" + (int)AddAmmo + " " + II.GameObjectClass.Displayname, 3 );
          }
        }
      }
      // Set for either station type, after the refill has been applied.
      ScreenManager.instance.CurrentCampaign.UsedStation = true;
      Engine.instance.RemoveEntity( crate.LightObject );
      // The light is removed from the engine before the reference is dropped, so it does not
      // linger in the scene.
      crate.LightObject = null;
      crate.OffScreenRemove = true;
    }

    /// <summary>
    /// The pod shields itself while any Blacksuits remain and loses its shield once the count
    /// reaches zero.
    /// </summary>
    public static void AlienPodUpdate( Entity Ent ) {
      if ( Engine.instance.Blacksuits.Count > 0 ) {
        Ent.ShieldedBy = Ent.GameObject;
      }
      else {
        Ent.ShieldedBy = null;
      }
    }

    public static void TechPickupInteract( Entity ent, Fixture fixture, Character c, bool newInteract ) {
      // The Used flag blocks repeat pickups. It is set later by DeactivateTechTerminal inside
      // GetTerminalContents, not here.
      if ( ent.GameObject.Used ) return;
      ent.InteractBy = c;
      ent.LastInteractBy = c;
      Engine.instance.PlaySound( "FX_M_KeyTerminal_Close", ent );
      GetTerminalContents( c, ent.GameObject );
      
    }
    /// <summary>
    /// Clears animation track 1 before playing "deactivation" on track 0, then shrinks and steadies
    /// the light and silences the object.
    /// </summary>
    public static void DeactivateTechTerminal( Entity ent ) {
      ent.GameObject.Used = true;
      ent.AnimationState.ClearTrack( 1 );
      ent.AnimationState.SetAnimation( 0, "deactivation", false );
      ent.LightObject.Light.RadiusModifier = -2;
      ent.LightObject.Light.OscillateRadius = false;
      ent.LightObject.Light.MinRadius = 0;
      ent.GameObject.SoundOff = true;
    }
    public static void TerminalInteract( Entity ent, Fixture fixture, Character c, bool newInteract ) {
      if ( ent.GameObject.Used ) return;
      ent.InteractBy = c;
      ent.LastInteractBy = c;
      // Used is set before the contents are granted, so a second interaction during the same frame
      // returns at the guard above.
      ent.GameObject.Used = true;
      ent.AnimationState.SetAnimation( 0, "deactivation", false );
      ent.LightObject.Light.RadiusModifier = -2;
      ent.LightObject.Light.OscillateRadius = false;
      ent.LightObject.Light.MinRadius = 0;
      Engine.instance.PlaySound( "FX_M_KeyTerminal_Close", ent );
      ent.GameObject.SoundOff = true;
      ent.EmissivesDisabled = true;
      GetTerminalContents( c, ent.GameObject );
    }

    public static void GetTerminalContents( Character C, GameObject crate ) {
      Campaign campaign = ScreenManager.instance.CurrentCampaign;
      
      if ( crate.Class.Type == GameObjectType.ALIEN_POD ) {
        crate.AnimationState.SetAnimation( 0, "open", false);
        crate.AnimationState.AddAnimation( 0, "open idle", true, 0 );

        Engine.instance.EndedGame = true;
        Engine.instance.EndedGameAlienPod = true;
        // The game ends 4.5 seconds of real time later, while the "open" animation and its idle
        // loop play.
        Engine.instance.EndedGameTime = Engine.instance.RealTime + 4.5;
      }
      else if ( crate.Class.Type == GameObjectType.TECH_PICKUP || crate.Class.Type == GameObjectType.ARTIFACT_POD ) {
        Engine.instance.PlaySound( "FX_ST_PickUp_Key", C, 0, true );
        crate.CrateContentsSeen = true;
        // Arcade mode stores the raw TechPickup string and returns early. It skips the unseen and
        // new tech lists, the HUD display and the holo slots. Only artifacts are deactivated here;
        // tech goes to slot selection.
        if ( campaign.ArcadeMode ) {
          campaign.TechAdvances.Add( crate.TechPickup );
          if ( crate.Class.Type == GameObjectType.ARTIFACT_POD ) {
            ScreenManager.instance.UnlockArtifact( crate.ArtifactPickup, false );
            DeactivateTechTerminal( crate );
          }
          else {
            ScreenManager.instance.AddScreen( new ArcadeSlotSelect( crate ) );
          }
          return;
        }

        // A non-arcade pickup with no TechPickup stops here, after the sound and the seen flag but
        // without being deactivated.
        if ( String.IsNullOrEmpty( crate.TechPickup ) ) return;

        GameObjectClass gc = Classes.GameObjectClasses[ crate.TechPickup ];

        ScreenManager.instance.CurrentCampaign.AddTrigger( "first_tech" );

        crate.skeleton.FindSlot( "holo01" ).Disabled = true;
        crate.skeleton.FindSlot( "holo02" ).Disabled = true;
        crate.skeleton.FindSlot( "holo03" ).Disabled = true;


        // The class file goes into TechAdvances, while the class object goes into both the
        // per-category unseen list and the new list.
        campaign.TechAdvances.Add( gc.Classfile );
        campaign.UnseenTechAdvances[ gc.LoadoutCategory ].Add( gc );
        campaign.NewTechAdvances.Add( gc );

        if ( ScreenManager.instance.LastEnemyOption != null ) {
          EnemyOption eo = ScreenManager.instance.LastEnemyOption;

          if ( eo.ShipSidebar != null ) {
        
            // The sidebar shows how many advances are left: TechAdvanceNum 3 with 1 new shows "2".
            eo.ShipSidebar.TechTitleEntry.RightText = ( eo.TechAdvanceNum - campaign.NewTechAdvances.Count ).ToString();
          }
        }
      
        Hud.instance.ShowTechPickup( Classes.GameObjectClasses[ gc.Classfile ], 2.5f );

        ScreenManager.instance.console.AddToLog( "NewTech:" + Classes.GameObjectClasses[ gc.Classfile ].Displayname );

        DeactivateTechTerminal( crate );
        ScreenManager.instance.PlayUIVoiceSound( "DataRecovered_01", true );
      }
      else {
        Engine.instance.PlaySound( "FX_ST_PickUp_Key", C, 0, true );

        // The powerup is checked on the engine's Player, not on C. Health is capped at the class's
        // Health value rather than MaxHealth.
        if ( ItemsFunc.HasPowerup( Engine.instance.Player, PowerupEffectType.KeyToHealth ) ) {
          C.Health = Math.Min( C.Health + 2, C.Class.Health );
          CryptarkGame.instance_crypt.Hud.AddCharacterText( C, "+2 Health", 3 );
          ScreenManager.instance.PlayUIVoiceSound("KeyCodeRecovered", true);
        }
        else {
          // Keys are credited to the source inventory when one exists, otherwise to the
          // character's own inventory.
          Inventory inv = ( C.Inventory.SourceInventory == null ) ? C.Inventory : C.Inventory.SourceInventory;
          inv.Items[ InventorySlot.KEYS ].ItemQuantity += 1;

          CryptarkGame.instance_crypt.Hud.AddCharacterText( C, "+1 Key", 3 );

          ScreenManager.instance.PlayUIVoiceSound( "KeyCodeRecovered", true );
        }
      }
    }

    public static void StationInteract( Entity ent, Fixture fixture, Character C, bool newInteract ) {
      GameObject crate = ent.GameObject;

      if ( crate.Class.StationType == StationType.HEALTH ) {
        // A full hull returns before InteractBy is set, so no confirmation or charge happens.
        if ( C.Health == C.MaxHealth ) {
          Engine.instance.AddConsoleText( "Hull Strength Full" );
          return;
        }
      }
      ent.InteractBy = C;
      ent.LastInteractBy = C;

      bool Tutorial = false;
      // Tutorial missions replace the priced prompt with a plain question, and ConfirmStationUse
      // makes the same check to skip charging.
      if ( ScreenManager.instance.LastEnemyOption != null && ScreenManager.instance.LastEnemyOption.ShipOption.Tutorial ) {
        Tutorial = true;
      }

      if ( crate.Class.StationType == StationType.HEALTH ) {

        if ( ScreenManager.instance.CurrentCampaign.ArcadeMode ) {
          ConfirmStationUse( crate );
        }
        else {
          // Missing health costs 5k per point, rounded up: 2.3 missing gives 11.5, shown as
          // "$12k".
          float cost = (float)Math.Ceiling( ( ( C.MaxHealth - C.Health ) * 5 ) );
          string Text = "Repair Hull for $" + cost.ToString() + "k?";
          if ( Tutorial ) Text = "Repair Hull?";
          MessageBoxScreen msg = new MessageBoxScreen( Text, "", ConfirmStationUse, crate );
          ScreenManager.instance.AddScreen( msg );
        }
      }
      else {
        float cost = GetAmmoRefillCost( C );

        // The cost is truncated before the check, so a total of 0.6 counts as nothing missing.
        if ( (int)cost == 0 ) {
          Engine.instance.AddConsoleText( "Not missing any ammo" );
          return;
        }

        string Text = "Refill All Ammo for $" + (int)cost + "k?";
        if ( Tutorial ) Text = "Refill Ammo?";
        MessageBoxScreen msg = new MessageBoxScreen( Text, "", ConfirmStationUse, crate );

        ScreenManager.instance.AddScreen( msg );
      }
    }
    /// <summary>
    /// Sums, over the four weapon slots, missing rounds times the price per round. The price per
    /// round is Price divided by AmmoBoxQuantity when that quantity is positive, and 1 otherwise.
    /// Price 20 and box 40 with 10 missing gives 5.
    /// </summary>
    public static float GetAmmoRefillCost( Entity Ent ) {
      InventorySlot[] Slots = new InventorySlot[] { InventorySlot.WEAPON_1, InventorySlot.WEAPON_2, InventorySlot.WEAPON_3, InventorySlot.WEAPON_4 };
      float cost = 0;
      foreach ( InventorySlot Slot in Slots ) {
        if ( Ent.Inventory.Items.ContainsKey( Slot ) ) {
          InventoryItem II = Ent.Inventory.Items[Slot];
          float costperAmmo = 1;
          // Empty slots, weapons without ammo, full weapons and regenerating weapons add nothing.
          if ( II.GameObjectClass.Classfile == "Items\\none" ) continue;
          if ( II.FullAmmo <= 0 ) continue;
          if ( II.Ammo >= II.FullAmmo ) continue;
          if ( II.GameObjectClass.RefillRate > 0 ) continue;
          float Amount = II.FullAmmo - II.Ammo;
          if ( II.GameObjectClass.AmmoBoxQuantity > 0 ) {
            costperAmmo = II.GameObjectClass.Price / II.GameObjectClass.AmmoBoxQuantity;
          }

          cost += Amount * costperAmmo;
        }
      }

      return cost;
    }

    /// <summary>
    /// The argument is the crate passed to the message box as its state.
    /// </summary>
    public static void ConfirmStationUse( object o ) {
      GameObject crate = (GameObject)o;
      Campaign campaign = ScreenManager.instance.CurrentCampaign;

      bool Tutorial = false;
      if ( ScreenManager.instance.LastEnemyOption != null && ScreenManager.instance.LastEnemyOption.ShipOption.Tutorial ) {
        Tutorial = true;
      }

      if ( !Tutorial ) {
        if ( crate.Class.StationType == StationType.HEALTH ) {
          if ( !ScreenManager.instance.CurrentCampaign.ArcadeMode ) {
            // The cost is recomputed from LastInteractBy at confirm time, using the same formula
            // as the prompt.
            float cost = (float)Math.Ceiling( ( ( crate.LastInteractBy.MaxHealth - crate.LastInteractBy.Health ) * 5 ) );
            //refill cost is based on refill amount
            CryptarkGame.instance_crypt.Hud.AddCharacterText( crate.LastInteractBy, "-$" + ( (int)cost ).ToString() + "k", 3 );
            campaign.Money -= (int)cost;
            Minimap.instance.AddBankCost( (int)cost );
            campaign.ResupplyCosts += (int)cost;
            // Only the health path adds a bank graph point; the ammo path below does not.
            campaign.BankGraphData.Add( new GraphData( (float)campaign.TotalGameTime, (float)campaign.Money ) );

            ScreenManager.instance.console.AddToLog( "Health Refill: $" + cost.ToString() );
          }
        }
        else {
          float cost = GetAmmoRefillCost( crate.LastInteractBy );
          // The cost is truncated to whole thousands, matching the amount shown in the prompt.
          campaign.Money -= (int)cost;
          Minimap.instance.AddBankCost( (int)cost );
          campaign.ResupplyCosts += (int)cost;
          CryptarkGame.instance_crypt.Hud.AddCharacterText( crate.LastInteractBy, "-$" + ( (int)cost ).ToString() + "k", 3 );

          ScreenManager.instance.console.AddToLog( "Ammo Refill: $" + ( (int)cost ).ToString() );
        }
      }

      

     

      if ( !ScreenManager.instance.CurrentCampaign.ArcadeMode ) {
        // Using any station permanently fails every NoStations objective of the current mission.
        foreach ( AdditionalObjective ao in ScreenManager.instance.LastEnemyOption.Objectives ) {
          if ( ao.ObjectiveType == ObjectiveType.NoStations ) {
            ao.Complete = false;
            ao.CanBeComplete = false;
          }
        }
      }

      crate.AnimationState.SetAnimation( 0, "open", false );
      crate.HasBeenPickedUp = true;
      crate.Used = true;

      crate.LightObject.Light.RadiusModifier = -1;
      crate.LightObject.Light.MinRadius = 0;
      crate.LightObject.Light.OscillateRadius = false;
      // Unhooking the handler stops the station from being offered again once it has been used.
      crate.Interact -= StationInteract;

      // The refill runs last because both cost formulas depend on the missing amount, which the
      // refill brings to zero.
      GetSupplyPodContents( crate.LastInteractBy, crate );
    }
  }
}
