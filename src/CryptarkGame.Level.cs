/*
 * Sets up a level when it starts and settles the campaign when it ends. StartLevel makes sure
 * player characters exist, adds extra local players who share the first player's inventory and
 * health, and updates and saves campaign state. It then hands out contents to tech pickup
 * terminals through AssignTechPickups, and only after that calls the base start. EndLevel records
 * the outcome on the campaign, the enemy and its objectives, and then shows the next screen: an
 * end screen, a debrief, or the next arcade wave.
 */
using System.Collections.Generic;

namespace Medusa {
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using ProjectMercury;
using ProjectMercury.Renderers;

public partial class CryptarkGame : Engine {

	public override void StartLevel() {
		StartedGame = true;
		Nemesis.StartLevel();

		ScreenManager.MapHighlightDescriptions.Clear();
		ScreenManager.MapHighlightNames.Clear();

		if (ScreenManager.MapForeground != null) {
			ScreenManager.MapForeground.Dispose();
			ScreenManager.MapForeground = null;
		}

		// When started from the command line, add a player built from the active campaign
		// properties, but only if no character of player type is already in the level.
		if (FromCLI) {
			bool playerFound = false;

			foreach (Character character in CharacterList) {
				if (character.Class.Type == CharacterType.Player) {
					playerFound = true;
					break;
				}
			}

			if (!playerFound) {
				Character newPlayer = new Character();
				PlayerProperties playerProperties = ScreenManager.CurrentCampaign.GetActivePlayerProperties(newPlayer);
				newPlayer.Classname = playerProperties.SelectedClassName;
				AddEntity(newPlayer);
			}
		}

		// Slot 0 is the main Player, so extras start at index 1. They spawn on Player's position
		// and draw from its inventory and health, which means Player must already exist here.
		if (ScreenManager.CurrentCampaign.ActivePlayerProperties.Count > 1) {
			for (int i = 1; i < ScreenManager.CurrentCampaign.ActivePlayerProperties.Count; i++) {
				Character extraCharacter = new Character();
				PlayerProperties playerProperties = ScreenManager.CurrentCampaign.ActivePlayerProperties[i];
				extraCharacter.Classname = playerProperties.SelectedClassName;
				extraCharacter.ActivePlayerSlot = playerProperties.PlayerSlot;
				extraCharacter.Position = Player.Position;
				AddEntity(extraCharacter);
				extraCharacter.CharPlayer.GamepadPlayer = i;
				extraCharacter.Inventory.SourceInventory = Player.Inventory;
				extraCharacter.CharHealthSource = Player;
			}
		}

		ScreenManager.CurrentCampaign.ResupplyCosts = 0;
		ScreenManager.CurrentCampaign.NewTechAdvances.Clear();
		ScreenManager.CurrentCampaign.StartedMission = true;
		ScreenManager.CurrentCampaign.LastEnemyOption = ScreenManager.LastEnemyOption;
		// The game is saved after the mission is marked started and before any tech is assigned.
		ScreenManager.instance.SaveGame();

		EnemyOption enemyOption = ScreenManager.CurrentCampaign.LastEnemyOption;

		if (enemyOption != null) {
			enemyOption.ShipSidebar = null;
			string cur = "Ship:" + enemyOption.ShipOption.OptionName +
				", LevelName:" + enemyOption.Levelname +
				"Seed:" + enemyOption.Seed;

			AnalyticsManager.Instance.AddEvent("Ingame", "StartLevel", cur);
		}

		if (ScreenManager.CurrentCampaign.ArcadeMode) {
			// LastHealth is written by EndLevel, so an arcade run carries health from one level
			// into the next. A value of zero or less leaves the class default.
			if (ScreenManager.CurrentCampaign.LastHealth > 0)
				Player.Health = ScreenManager.CurrentCampaign.LastHealth;

			// Remove the first armoury from the level
			foreach (GameObject gameObject in GameObjectsList) {
				if (gameObject.Class.Type == GameObjectType.ARMOURY) {
					RemoveEntity(gameObject, false);
					// Stop after the first match so that only one armoury is removed.
					break;
				}
			}
		}
		AssignTechPickups();

		// Print the fail count to the dev console, then reset it for this level.
		AddDevConsoleText("Fails: " + instance.TotalFails);
		instance.TotalFails = 0;

		base.StartLevel();
	}

	private void AssignTechPickups() {
		Campaign campaign = ScreenManager.CurrentCampaign;
		Character player = instance.Player;

		// A level opened without an enemy (from the command line) has no tech to hand out.
		if (campaign.LastEnemyOption == null)
			return;

		// Tech advances list
		List<string> techAdvance = new List<string>();
		List<string> usedTechAdvance = new List<string>();

		// The seed depends only on the campaign and level seeds, so replaying the same level deals
		// out the same pickups.
		Random rand = new Random(ScreenManager.instance.CurrentCampaign.Seed + Engine.instance.Seed + 1777);

		foreach (string techAdvanceName in ScreenManager.instance.TechAdvances) {
			if (Classes.GameObjectClasses.ContainsKey(techAdvanceName)) {
				// Each name is added TechChanceNumber times, which weights the draw. A class with
				// 3 is three times as likely to be picked as one with 1.
				for (int i = 0; i < Classes.GameObjectClasses[techAdvanceName].TechChanceNumber; i++)
					techAdvance.Add(techAdvanceName);
			}
		}
		List<LoadoutCategory> cats = new List<LoadoutCategory>();
		// For a TechAdvanceNum of 30, idealPickups is ceil(1.5) = 2 and healthpackOffset is
		// ceil(6) = 6.
		int idealPickups = (int) Math.Ceiling(0.05f * ScreenManager.CurrentCampaign.LastEnemyOption.TechAdvanceNum);
		int healthpackOffset = (int) Math.Ceiling(0.2f * ScreenManager.CurrentCampaign.LastEnemyOption.TechAdvanceNum);
		if (ScreenManager.CurrentCampaign.LastEnemyOption.ShipOption.Finale) {
			healthpackOffset = 0;
			idealPickups = 0;
		}
		int pickupCount = 0;

		foreach (GameObject gameObject in GameObjectsList) {
			if (gameObject.Class.Type == GameObjectType.TECH_PICKUP) {
				// Up to 1000 random draws per terminal. The checks below reject a candidate, and
				// some arcade limits only apply to early attempts, so later attempts accept more.
				for (int i = 0; i < 1000; i++) {
					string techAdvanceName = techAdvance[rand.Next(techAdvance.Count)];
					GameObjectClass techAdvanceClass = Classes.GameObjectClasses[techAdvanceName];

					if (campaign.ArcadeMode && techAdvanceName == "Items\\healthpack")
						continue;
					if (techAdvanceClass.LoadoutCategory == LoadoutCategory.Test || techAdvanceClass.DevOnly || techAdvanceClass.DemoOnly)
						continue;
					if (techAdvanceClass.HudTexture == null || techAdvanceClass.Displayname == null) {
						instance.AddDevConsoleText("No hud texture or displayname set for loadout item " + techAdvanceName);
						continue;
					}
					if (player.Class.PassiveItems != null && player.Class.PassiveItems.Contains(techAdvanceName))
						continue;
					if (campaign.TechAdvances.Contains(techAdvanceName))
						continue;
					if (campaign.ArcadeMode && techAdvanceClass.ItemType == ItemType.Key)
						continue;
					// Each advance goes to at most one terminal in this level.
					if (usedTechAdvance.Contains(techAdvanceName))
						continue;
					if (campaign.ArcadeMode && techAdvanceClass.CampaignModeOnly)
						continue;

					// This counts candidates that passed the checks above, including ones the
					// arcade rules below may still reject.
					pickupCount++;

					if (campaign.ArcadeMode) {
						// With an offset of 6, the first six counted candidates are replaced by
						// healthpacks. This uses the same class lookup, so the healthpack must
						// exist in GameObjectClasses.
						if (pickupCount <= healthpackOffset) {
							techAdvanceName = "Items\\healthpack";
							techAdvanceClass = Classes.GameObjectClasses[techAdvanceName];
						} else {
							// For the first 50 attempts, while passive items are still owed,
							// accept only passive items.
							if (campaign.ArcadeMode && i < 50 && idealPickups > 0) {
								if (!techAdvanceClass.PassiveItem)
									continue;
							} else {
								// For the first 30 attempts, keep loadout categories distinct
								// across terminals.
								if (i < 30) {
									// Don't give two upgradetower pickups, or two scanarea pickups
									if (cats.Contains(techAdvanceClass.LoadoutCategory))
										continue;
									cats.Add(techAdvanceClass.LoadoutCategory);
								}
								if (i < 40) {
									// For the first 40 attempts, avoid tech already handed out in
									// earlier levels of this run, and record each new pick.
									if (ScreenManager.instance.CurrentCampaign.RogueModeUsedTech.Contains(techAdvanceName))
										continue;
									ScreenManager.instance.CurrentCampaign.RogueModeUsedTech.Add(techAdvanceName);
								}
							}
						}
					}

					gameObject.TechPickup = techAdvanceName;
					gameObject.TechPickupItemQuantity = techAdvanceClass.StartItemQuantity;
					// Ammo is the number of starting boxes times the box size. For example, 2
					// boxes of 50 gives 100, and that same value is stored as the full amount.
					gameObject.TechPickupAmmo = techAdvanceClass.StartingAmmoBoxes * techAdvanceClass.AmmoBoxQuantity;
					gameObject.TechPickupFullAmmo = gameObject.TechPickupAmmo;
					usedTechAdvance.Add(techAdvanceName);
					if (techAdvanceClass.PassiveItem) {
						idealPickups -= 1;
					}
					break;
				}
				// If all 1000 attempts were rejected, the terminal is left without tech and only a
				// dev message is logged.
				if (String.IsNullOrEmpty(gameObject.TechPickup))
					instance.AddDevConsoleText("Couldn't find a tech advance for tech pickup terminal!");
			}
		}
	}

	public void EndLevel(EnemyOption enemy, bool victory, bool abandoned = false) {
		// Nothing is recorded while the game is exiting or when there is no enemy.
		if (IsExiting) {
			return;
		}

		if (enemy == null) {
			return;
		}

		// This is the end of the demo!
		if (enemy.DemoEnemy) {
			ScreenManager.ExitAllScreens();
			ScreenManager.AddScreen(new MessageBoxScreen("You beat the Cryptark demo! Congrats!", false));
			ScreenManager.MainMenuWhenEmpty = true;
			return;
		}

		// Beating the finale goes straight to the video, so no campaign state below is written.
		if (victory && enemy.ShipOption.Finale) {
			ScreenManager.ExitAllScreens();
			ScreenManager.AddScreen(new PlayVideo("finale_wmv", false));
			return;
		}

		// The inventory and health are kept for StartLevel's arcade health restore.
		ScreenManager.CurrentCampaign.LastPlayerInventory = Player.Inventory;
		ScreenManager.CurrentCampaign.LastHealth = Player.Health;

		Campaign c = ScreenManager.CurrentCampaign;
		if (victory)
			c.WaveVictories.Add(c.WaveNumber);
		else
			c.WaveFailures.Add(c.WaveNumber);
		c.StartedMission = false;
		c.FailMissionOnContinueGame = false;

		if (victory && ScreenManager.CurrentCampaign.GiveTutorial && !ScreenManager.CurrentCampaign.TutorialFinished) {
			ScreenManager.CurrentCampaign.TutorialFinished = true;
		}

		// A lost mothership fight leaves the enemy unmarked. Other ships are marked destroyed on
		// victory or abandoned on failure.
		if (enemy.ShipOption.Mothership) {
			if (victory) {
				c.MothershipBeat = true;
				enemy.Destroyed = true;
			}
		} else
			if (victory)
			enemy.Destroyed = true;
		else
			enemy.Abandoned = true;

		if (victory) {
			foreach (AdditionalObjective ao in enemy.Objectives) {
				bool cantDo = false;
				// A NoSystem objective completes if that system still has members and the
				// objective could be completed. A System objective completes once its system has
				// none. Any objective not completed here is closed with CanBeComplete set to
				// false.
				if (!string.IsNullOrEmpty(ao.NoSystem)) {
					if (Nemesis.SystemsByCodename[ao.NoSystem].Count > 0 && ao.CanBeComplete) {
						ao.Complete = true;
						// Can't do the rest of it
						cantDo = true;
					}
				} else if (!string.IsNullOrEmpty(ao.System)) {
					if (Nemesis.SystemsByCodename[ao.System].Count == 0) {
						ao.Complete = true;
						cantDo = true;
					}
				}
				if (!cantDo)
					ao.CanBeComplete = false;
			}
		} else {
			// A loss fails every objective.
			foreach (AdditionalObjective ao in enemy.Objectives) {
				ao.Complete = false;
				ao.CanBeComplete = false;
			}
		}

		Hud.TargetAlpha = 0;
		Minimap.TargetAlpha = 0;

		ScreenManager.ExitAllScreens();

		if (c.ArcadeMode) {
			// Create a new wave- we use the last wave's enemies lists
			if (!victory) {
				ScreenManager.AddScreen(new EndGameScreen());
				ScreenEffects.Instance.Bloom.SettingsLerp = 0.1f;
			} else if (c.WaveNumber == c.GetTotalWaves()) {
				ScreenManager.AddScreen(new EndGameScreen());
			} else {
				c.WaveNumber++;
				// GenerateWave appends a wave to c.Waves, and the next enemy is picked from that
				// newest wave using the campaign seed.
				GenerateWave(Vector2.Zero);
				Wave newWave = c.Waves[c.Waves.Count - 1];
				EnemyOption enemyOption = newWave.Enemies.RandomElement(c.Seed);
				ScreenManager.LoadLevel(enemyOption);
			}
		} else {
			// Outside arcade mode, return to enemy selection with a debrief that shows the result
			// and whether the loadout was paid.
			if (ScreenManager.CurrentCampaign.Waves.Count > 0) {
				EnemySelect enemySelect = new EnemySelect(ScreenManager, false, false);
				enemySelect.ShowDebrief = true;
				enemySelect.LastLevelVictory = victory;
				enemySelect.LastLevelLoadoutConfirmed = LoadoutPaid;
				ScreenManager.AddScreen(enemySelect);
			}
		}

		string cur = "Levelname:" + enemy.Levelname + ", Victory:" + victory + ", Abandoned:" + abandoned;
		AnalyticsManager.Instance.AddEvent("Ingame", "EndLevel", cur);
	}
}
}
