/*
 * Registers one entity with the engine and builds whatever it brings with it. First the entity is
 * checked against its layer and its class, and some objects are dropped depending on the game
 * mode. It then gets an ID and goes into EntityDict. In gameplay, a level-section object fills
 * itself by loading candidate layouts, moving their entities into place and adding them through
 * this same method, then keeping the first layout that passes the checks. After that the entity is
 * added to the tag map, the entity list and its layer list. SetupFunctions runs, a physics body is
 * built from the entity type and class, and the entity joins the lists for its type, its lights
 * and the spatial grid. Spawned characters, layout contents and spawn-on-add objects also go
 * through AddEntity, so the shared engine collections fill depth-first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Spine;
using Medusa.Physics.Common;
using Medusa.Physics.Common.Decomposition;
using Medusa.Physics.Common.PolygonManipulation;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Factories;

namespace Medusa
{
    public partial class Engine : GameScreen
    {
        #region Entities

        /// <summary>
        /// Copied, when not null, places Ent directly before Copied in Entities and in its layer
        /// list rather than at the end. FromSaved keeps the StartPosition and StartRotation already
        /// stored on the entity. The method returns early at several points, and an early return
        /// skips all of the registration that follows it.
        /// </summary>
        public void AddEntity(Entity Ent, bool ForceOnClient = false, Entity Copied = null, bool FromSaved = false)
        {
            // These three assignments run before any check. An entity rejected below still ends up
            // with Added set, a fresh AudioEmitter and a white color.
            Ent.Added = true;
            Ent.Emitter = new AudioEmitter();
            Ent.Color = Color.White;

            // The layer must already have a list in EntityLayers. When it doesn't, the method
            // returns before an ID is assigned, so the entity reaches none of the engine
            // collections.
            if (!EntityLayers.ContainsKey(Ent.Layer))
            {
                AddDevConsoleText("No layer: " + Ent.ID + " - " + Ent.Layer + " - not added");
                return;
            }

            // An object's class is resolved and filtered here, before the ID step. An object
            // dropped here is never placed in EntityDict.
            if (Ent.Type == EntityType.OBJECT)
            {
                // Ent.GameObject holds the typed reference, and the rest of the method reads it
                // from there instead of casting again.
                Ent.GameObject = Ent as GameObject;
                var gameObject = Ent.GameObject;

                // The class file is loaded if possible before the lookup. The ContainsKey check
                // below handles the case where the class still isn't available.
                ScreenManager.LoadClasses.TryLoadGameObjectClassFile(gameObject.Classfile);

                //Get the game object class
                if (!Classes.GameObjectClasses.ContainsKey(gameObject.Classfile))
                {
                    AddDevConsoleText("Could not find class file: " + gameObject.Classfile);
                    return;
                }
                gameObject.Class = Classes.GameObjectClasses[gameObject.Classfile];

                // A class with SpawnCharacter replaces the object with a new Character at the same
                // position and rotation. The character goes through AddEntity, and the object
                // itself is never registered.
                if (!String.IsNullOrEmpty(gameObject.Class.SpawnCharacter))
                {
                    Character spawnChar = new Character();
                    spawnChar.Position = Ent.Position;
                    spawnChar.Rotation = Ent.Rotation;
                    spawnChar.Classname = gameObject.Class.SpawnCharacter;
                    AddEntity(spawnChar);
                    return;
                }

                // Mode filtering is skipped in the editor, so the editor loads every object in the
                // level.
                if (GameType != GameType.Editor)
                {
                    // Tutorial and finale ships drop targets whose classfile lacks
                    // "target_tutorial", every armoury, and triggers named "beside_loadout". When
                    // LastEnemyOption is null, or the ship is neither tutorial nor finale, the
                    // else branch drops the "tutdoor" door and the tutorial targets instead.
                    if (ScreenManager.LastEnemyOption != null && (ScreenManager.LastEnemyOption.ShipOption.Tutorial || ScreenManager.LastEnemyOption.ShipOption.Finale))
                    {
                        // The two branches split targets by classfile. One whose classfile
                        // contains "target_tutorial" is kept in this branch and removed by the
                        // check in the else branch, and any other target is the reverse.
                        if (gameObject.Class.Type == GameObjectType.TARGET && !gameObject.Classfile.Contains("target_tutorial"))
                        {
                            return;
                        }
                        else if (gameObject.Class.Type == GameObjectType.ARMOURY)
                        {
                            return;
                        }
                        else if (gameObject.Class.Type == GameObjectType.TRIGGER && gameObject.Trigger == "beside_loadout")
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Outside tutorial and finale ships the tutorial door and tutorial targets
                        // are removed, so they only appear on those ships.
                        if (gameObject.Class.Type == GameObjectType.DOOR && gameObject.Trigger == "tutdoor")
                        {
                            return;
                        }
                        if (gameObject.Class.Type == GameObjectType.TARGET && gameObject.Classfile.Contains("target_tutorial"))
                        {
                            return;
                        }
                    }
                }
            }

            //Set a new ID
            if (Ent.ID == 0 || EntityDict.ContainsKey(Ent.ID)) SetNewEntityID(Ent);

            //Add to entity dictionary
            EntityDict.Add(Ent.ID, Ent);

            //Level editing checks
            if (Ent.Type == EntityType.OBJECT)
            {
                GameObject gameObject = Ent.GameObject;
                // Only in gameplay does a level-section object build its contents. In the editor
                // it stays a single placeholder object.
                if (gameObject.Class.Type == GameObjectType.LEVELSECTION && GameType != GameType.Editor)
                {
                    // A section class with an empty LevelSections list has nothing to try, and the
                    // method stops here.
                    if (gameObject.Class.LevelSections.Count == 0) return;

                    // This list collects the engine's already-added waypoints whose WaypointIDList
                    // names this section's ID. Waypoints enter the engine's WaypointList as they
                    // are added further down, so only earlier waypoints can match. The list is
                    // cleared again once placement ends.
                    gameObject.WaypointList = new List<GameObject>();
                    if (!gameObject.Class.NoCheckingWaypoints)
                    {
                        foreach (var waypoint in WaypointList)
                        {
                            if (waypoint.WaypointIDList.Contains(gameObject.ID))
                            {
                                // When this section sits inside another section, a linked waypoint
                                // that belongs to a different parent section is rejected and
                                // logged. A top-level section, whose Section is null, skips this
                                // test.
                                if (gameObject.Section != null && waypoint.Section != gameObject.Section)
                                {
                                    AddDevConsoleText("Waypoint trying to connect to waypoint not in section");
                                }
                                else if (gameObject.Class.OnlyCheckCoverWaypoints && waypoint.Tag != STR_cover)
                                {
                                    // Skip
                                }
                                else
                                {
                                    gameObject.WaypointList.Add(waypoint);
                                }
                            }
                        }
                    }

                    // The candidate list starts from the class's LevelSections names. Names from
                    // ship-specific ClassSections are added, and the flip and rotation variants
                    // are added after that.
                    List<SectionToTry> SectionsToTry = new List<SectionToTry>();
                    List<string> sectionStrings = new List<string>();
                    sectionStrings.AddRange(gameObject.Class.LevelSections);

                    // An entry in ClassSections counts only when its Class equals the current
                    // enemy ship's class file. A tutorial-only entry also needs a tutorial ship.
                    // OverRide clears every name gathered so far, including names from matching
                    // entries that came before it.
                    if (gameObject.Class.ClassSections != null && Medusa.ScreenManager.instance.LastEnemyOption != null)
                    {
                        foreach (var classSection in gameObject.Class.ClassSections)
                        {
                            if (classSection.Class == Medusa.ScreenManager.instance.LastEnemyOption.ShipClass.File)
                            {
                                if (!classSection.Tutorial || Medusa.ScreenManager.instance.LastEnemyOption.ShipOption.Tutorial)
                                {
                                    if (classSection.OverRide) sectionStrings.Clear();
                                    for (int i = 0; i < classSection.LevelNames.Count; i++)
                                    {
                                        // In arcade campaigns, level names containing "-tech-" are
                                        // left out. Otherwise every name in the entry is added.
                                        if (!this.ScreenManager.CurrentCampaign.ArcadeMode ||
                                            !classSection.LevelNames[i].Contains("-tech-"))
                                        {
                                            sectionStrings.Add(classSection.LevelNames[i]);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Each name gives one unflipped candidate. Horizontal flip adds one copy per
                    // name, vertical flip adds one, and allowing both adds a further copy flipped
                    // both ways. Three names with both flips allowed give 3 + 3 + 3 + 3 = 12
                    // candidates.
                    foreach (var sectionString in sectionStrings)
                    {
                        SectionsToTry.Add(new SectionToTry(sectionString));
                    }
                    if (gameObject.Class.AllowFlipHorizontally)
                    {
                        foreach (var sectionString in sectionStrings)
                        {
                            SectionsToTry.Add(new SectionToTry(sectionString, true));
                        }
                    }
                    if (gameObject.Class.AllowFlipVertically)
                    {
                        foreach (var sectionString in sectionStrings)
                        {
                            SectionsToTry.Add(new SectionToTry(sectionString, false, true));
                        }
                    }
                    if (gameObject.Class.AllowFlipHorizontally && gameObject.Class.AllowFlipVertically)
                    {
                        foreach (var sectionString in sectionStrings)
                        {
                            SectionsToTry.Add(new SectionToTry(sectionString, true, true));
                        }
                    }

                    // Rotation adds a quarter-turn copy and a half-turn copy of every candidate so
                    // far, which triples the list. The 12 candidates above become 36. No
                    // three-quarter-turn variant is made.
                    if (gameObject.Class.AllowRotation)
                    {
                        List<SectionToTry> secondSectionsToTry = new List<SectionToTry>();
                        foreach (var sectionToTry in SectionsToTry)
                        {
                            secondSectionsToTry.Add(new SectionToTry(sectionToTry.Name, sectionToTry.FlipH, sectionToTry.FlipV, (float)Math.PI / 2f));
                        }
                        foreach (var sectionToTry in SectionsToTry)
                        {
                            secondSectionsToTry.Add(new SectionToTry(sectionToTry.Name, sectionToTry.FlipH, sectionToTry.FlipV, (float)Math.PI));
                        }
                        SectionsToTry.AddRange(secondSectionsToTry);
                    }

                    // The shuffle seed adds the level Seed to this object's ID, so each section
                    // object in a level gets a different seed value.
                    SectionsToTry.Shuffle(Seed + (int)gameObject.ID);

                    // On mothership ships other than the finale, a 100x100 section gets the core
                    // layout inserted at the front until one core has been placed. On finale ships
                    // it gets the pod layout instead. If the special layout fails, the shuffled
                    // candidates after it are tried as usual.
                    if (!SectionPlaced_CryptarkCore && ScreenManager.LastEnemyOption != null && ScreenManager.LastEnemyOption.ShipOption.Mothership && !ScreenManager.LastEnemyOption.ShipOption.Finale && gameObject.Classfile.Contains("100x100"))
                    {
                        SectionsToTry.Insert(0, new SectionToTry("100x100-cryptarkcore", false, false, 0, false, true));
                    }
                    else if (!SectionPlaced_AlienPod && ScreenManager.LastEnemyOption != null && ScreenManager.LastEnemyOption.ShipOption.Finale && gameObject.Classfile.Contains("100x100"))
                    {
                        SectionsToTry.Insert(0, new SectionToTry("100x100-finalepod", false, false, 0, true, false));
                    }

                    // InSection records the entities that were actually added for the current
                    // candidate, so a failed candidate can be torn down.
                    gameObject.InSection = new List<Entity>();
                    for (int i = 0; i < SectionsToTry.Count; i++)
                    {
                        SectionToTry sectionToTry = SectionsToTry[i];
                        // These fields are overwritten on every attempt. After the loop they
                        // describe the layout that was placed, or the last one tried if all
                        // failed.
                        gameObject.SectionName = sectionToTry.Name;
                        gameObject.SectionFlipH = sectionToTry.FlipH;
                        gameObject.SectionFlipV = sectionToTry.FlipV;
                        gameObject.SectionRotated = sectionToTry.Rotation;
                        string name = sectionToTry.Name;
                        // A candidate's rotation adds to the object's own rotation. For example,
                        // an object at π/2 with a half-turn candidate gives 3π/2. Core and pod
                        // layouts ignore both and are always placed unrotated.
                        float addRotation = gameObject.Rotation + sectionToTry.Rotation;

                        if (sectionToTry.CryptarkCore || sectionToTry.FinalPod)
                        {
                            addRotation = 0;
                        }

                        // A short name becomes a path under Content\Levels with ".xml" appended,
                        // so "room-a" turns into "Content\Levels\room-a.xml". A name that already
                        // contains "Content\" only gets the extension.
                        if (!name.Contains("Content\\"))
                        {
                            name = "Content\\Levels\\" + name + ".xml";
                        }
                        else
                        {
                            name = name + ".xml";
                        }

                        // The flip and placement steps below change the positions and rotations of
                        // these loaded entities in place.
                        var lvlSection = LoadLevelSection(name);
                        // The layout's entities are put in the order OrderEntitySpawnList gives
                        // before anything is transformed or added. Spawn order follows that
                        // function, not the order in the file.
                        lvlSection.Entities = OrderEntitySpawnList(lvlSection.Entities.ToList()).ToArray();

                        if (sectionToTry.FlipH)
                        {
                            foreach (var item in lvlSection.Entities)
                            {
                                // X is mirrored about the layout's centre, x' = W - x. With W =
                                // 20, x = 3 gives 10 + (10 - 3) = 17. Rotation is negated, and
                                // brushes and objects toggle FlippedHorizontal so their sprites
                                // mirror too.
                                item.Position.X = (lvlSection.Width / 2) + ((lvlSection.Width / 2) - item.Position.X);
                                item.Rotation = -item.Rotation;

                                if (item.Type == EntityType.BRUSH)
                                {
                                    Brush brush = item as Brush;
                                    brush.FlippedHorizontal = !brush.FlippedHorizontal;
                                }

                                if (item.Type == EntityType.OBJECT)
                                {
                                    GameObject obj = item as GameObject;
                                    obj.FlippedHorizontal = !obj.FlippedHorizontal;
                                }
                            }
                        }
                        if (sectionToTry.FlipV)
                        {
                            foreach (var item in lvlSection.Entities)
                            {
                                // Layout Y runs negative downward from the top edge, so Y is
                                // mirrored about -H/2, y' = -H - y. With H = 10, y = -2 gives -5 +
                                // (-5 + 2) = -8. Rotation becomes π minus the old value, and
                                // brushes and objects toggle FlippedHorizontal.
                                item.Position.Y = -lvlSection.Height / 2 + ((-lvlSection.Height / 2) - item.Position.Y);
                                item.Rotation = (float)Math.PI - item.Rotation;

                                if (item.Type == EntityType.BRUSH)
                                {
                                    Brush brush = item as Brush;
                                    brush.FlippedHorizontal = !brush.FlippedHorizontal;
                                }

                                if (item.Type == EntityType.OBJECT)
                                {
                                    GameObject obj = item as GameObject;
                                    obj.FlippedHorizontal = !obj.FlippedHorizontal;
                                }
                            }
                        }

                        // These counts cover only the current candidate. They feed the
                        // system-location check after the children are added.
                        int currentWaypointCount = 0;
                        int currentLocationCount = 0;
                        foreach (var item in lvlSection.Entities)
                        {
                            // Each child is moved from the layout's top-left-origin coordinates to
                            // coordinates centred on the section, then rotated about that centre,
                            // then offset by the section's world position. With width 10 and
                            // height 6, a child at (5, -3) becomes (0, 0) and ends up exactly at
                            // gameObject.Position.
                            item.Position -= new Vector2(gameObject.Width / 2, -gameObject.Height / 2);
                            item.Position = ProjectMercury.Util.RotateZ(item.Position, addRotation);
                            item.Rotation += addRotation;

                            item.Position = gameObject.Position + item.Position;

                            // Section links each child back to this section object, and
                            // FromLevelSection links it to the loaded layout. The waypoint check
                            // near the top of the method compares these Section links.
                            item.Section = gameObject;
                            item.FromLevelSection = lvlSection;

                            if (item.Type == EntityType.OBJECT && (item as GameObject).Classfile.Contains("location_systems"))
                            {
                                currentLocationCount++;
                            }

                            if (item.Type == EntityType.OBJECT && (item as GameObject).Classfile.Contains(STR_waypoint))
                            {
                                currentWaypointCount++;
                            }

                            // A child goes through the whole AddEntity path. A nested section
                            // object therefore builds its own contents here, and a child may be
                            // filtered out or rejected.
                            AddEntity(item);

                            // Only children that actually reached Entities are recorded, so
                            // teardown never removes an entity that was never listed. Contains is
                            // a linear search, run once per child.
                            if (Entities.Contains(item))
                            {
                                gameObject.InSection.Add(item);
                            }
                        }

                        bool failed = false;

                        // For a large section (class width plus height over 100) that is not the
                        // core or the pod, fewer system locations may have been placed than the
                        // enemy option's IncludedSystems asks for. In that case a candidate with
                        // waypoints but no "location_systems" object is rejected. With 3 systems
                        // needed, 1 placed, and a layout holding 4 waypoints and no locations,
                        // this candidate fails.
                        if (!gameObject.Class.NoSystemLocationsNeeded && !sectionToTry.CryptarkCore && !sectionToTry.FinalPod && ScreenManager.LastEnemyOption != null && ((gameObject.Class.Height + gameObject.Class.Width) > 100) &&
                            currentLocationCount == 0 &&
                            SystemLocations.Count < ScreenManager.LastEnemyOption.IncludedSystems.Count)
                        {
                            if (currentWaypointCount > 0)
                            {
                                failed = true;
                            }
                        }

                        // TestSection runs only when the system-location rule passed, and a true
                        // result from it counts as failure.
                        if (!failed) failed = TestSection(gameObject);

                        if (failed)
                        {
                            bool breakOut = false;

                            // When the last candidate fails, its children stay in the world and
                            // the section is marked Broken. The number in the message is the
                            // zero-based index i, for example 11 when there were 12 candidates.
                            if (i == SectionsToTry.Count - 1)
                            {
                                string failString = gameObject.Classfile + " failed after " + i + " attempts - " + gameObject.ID;

                                if (gameObject.Section != null)
                                {
                                    failString += " - in Section: " + gameObject.Section.SectionName;
                                }

                                AddDevConsoleText(failString);

                                gameObject.Broken = true;
                                breakOut = true;
                            }

                            if (!breakOut)
                            {
                                // For every earlier failure, the bodies are disabled and the
                                // entities removed down three levels of nested InSection lists,
                                // innermost first. The list is then emptied and TotalFails counts
                                // one more discarded attempt.
                                foreach (var item in gameObject.InSection)
                                {
                                    if (item.Body != null)
                                    {
                                        item.Body.Enabled = false;
                                    }

                                    if (item.InSection != null)
                                    {
                                        foreach (var item2 in item.InSection)
                                        {
                                            if (item2.Body != null)
                                            {
                                                item2.Body.Enabled = false;
                                            }

                                            if (item2.InSection != null)
                                            {
                                                foreach (var item3 in item2.InSection)
                                                {
                                                    if (item3.Body != null)
                                                    {
                                                        item3.Body.Enabled = false;
                                                    }

                                                    RemoveEntity(item3, true);
                                                }
                                            }
                                            RemoveEntity(item2, true);
                                        }
                                    }
                                    RemoveEntity(item, true);
                                }
                                gameObject.InSection.Clear();

                                TotalFails++;
                            }
                        }
                        else
                        {
                            // A successful placement sets the matching placed flag, so the core or
                            // pod layout is inserted in front of at most one section each. The
                            // loop then ends and no further candidates are tried.
                            if (sectionToTry.FinalPod)
                            {
                                SectionPlaced_AlienPod = true;
                            }
                            if (sectionToTry.CryptarkCore)
                            {
                                SectionPlaced_CryptarkCore = true;
                                break;
                            }
                            break;
                        }
                    }
                    // The waypoint list is only used while placing and is emptied whether
                    // placement worked or not.
                    gameObject.WaypointList.Clear();
                }
            }

            //Characters
            else if (Ent.Type == EntityType.CHARACTER)
            {
                // Each character gets a new Inventory, and InventoryFunc.UpdateInventory is hooked
                // onto its Update event.
                Ent.Character = Ent as Character;
                Character character = Ent.Character;
                character.Inventory = new Inventory(character);
                character.Update += InventoryFunc.UpdateInventory;

                // Four older classnames are renamed before the class lookup, so levels that store
                // the old names still resolve to the current character classes.
                if (character.Classname == "medusa\\sentry")
                {
                    character.Classname = "Picket";
                }
                else if (character.Classname == "medusa\\bigguard")
                {
                    character.Classname = "Jackal";
                }
                else if (character.Classname == "medusa\\guard")
                {
                    character.Classname = "Gundog";
                }
                else if (character.Classname == "medusa\\bigsentry")
                {
                    character.Classname = "Jockey";
                }

                // A classname containing "Player" is replaced by the class the active player
                // picked in the campaign, when the campaign has one for this character.
                if (character.Classname.Contains("Player") && ScreenManager.CurrentCampaign != null)
                {
                    PlayerProperties playerProperties = ScreenManager.CurrentCampaign.GetActivePlayerProperties(character);
                    if (playerProperties != null && !String.IsNullOrEmpty(playerProperties.SelectedClassName))
                    {
                        character.Classname = playerProperties.SelectedClassName;
                    }
                }

                //Load Character Class
                if (character.Classname != null && !Classes.CharacterClasses.ContainsKey(character.Classname))
                {
                    ScreenManager.LoadClasses.LoadCharacterFile(character.Classname);
                }

                if (character.Classname == null)
                {
                    AddDevConsoleText("Classname is null");
                    return;
                }

                if (!Classes.CharacterClasses.ContainsKey(character.Classname))
                {
                    AddDevConsoleText("Could not find class file: " + character.Classname);
                    return;
                }

                // A character with no AI state starts stationary. Its starting AI state and State
                // are kept in AIState_Start and State_Start.
                if (character.AIState == AIState.NONE)
                {
                    character.AIState = AIState.STATIONARY;
                }
                character.AIState_Start = character.AIState;
                character.State_Start = character.State;

                // A class of Player type marks the character as a player and passes it to
                // SetPlayer before its body is built.
                if (Classes.CharacterClasses[character.Classname].Type == CharacterType.Player)
                {
                    character.Player = true;
                    SetPlayer(Ent);
                }
            }

            //Group by tag
            if (!String.IsNullOrEmpty(Ent.Tag))
            {
                // The tag map keeps one list per tag, created the first time the tag is seen.
                // Entities with a null or empty tag are not grouped.
                List<Entity> entityList;
                if (EntityTagDict.TryGetValue(Ent.Tag, out entityList) == false)
                {
                    entityList = new List<Entity>();
                    EntityTagDict.Add(Ent.Tag, entityList);
                }
                entityList.Add(Ent);
            }

            //Add to entity lists
            if (Copied != null)
            {
                // Inserting at Copied's index places the new entity just before Copied, next to it
                // in list order.
                Entities.Insert(Entities.IndexOf(Copied), Ent);
            }
            else
            {
                Entities.Add(Ent);
            }
            {
                // Entities start out updatable. Brushes are excluded always, and waypoints, level
                // sections and spawn locations are excluded outside the editor. Only updatable
                // entities get ToUpdate and later go into AllUpdateEntities.
                bool isOnScreenUpdatable = true;

                if (Ent.Type == EntityType.BRUSH)
                {
                    isOnScreenUpdatable = false;
                }
                else if (Ent.Type == EntityType.OBJECT && GameType != Medusa.GameType.Editor)
                {
                    if (Ent.GameObject.Class.Type == GameObjectType.WAYPOINT)
                    {
                        isOnScreenUpdatable = false;
                    }
                    if (Ent.GameObject.Class.Type == GameObjectType.LEVELSECTION)
                    {
                        isOnScreenUpdatable = false;
                    }
                    if (Ent.GameObject.Class.Type == GameObjectType.SPAWN_LOCATION)
                    {
                        isOnScreenUpdatable = false;
                    }
                }

                if (isOnScreenUpdatable)
                {
                    Ent.ToUpdate = true;
                }

                if (Ent.Type == EntityType.OBJECT)
                {
                    // A class SetLayer moves the object to another layer after the entry check
                    // near the top of the method. If that layer has no list, the object is logged
                    // below but still goes through the rest of setup.
                    if (Classes.GameObjectClasses[Ent.GameObject.Classfile].SetLayer != Layer.NONE)
                    {
                        Ent.Layer = Classes.GameObjectClasses[Ent.GameObject.Classfile].SetLayer;
                    }

                    // A class with SetToProjectile marks every instance as a projectile and as on
                    // screen from the start.
                    if (Classes.GameObjectClasses[Ent.GameObject.Classfile].SetToProjectile)
                    {
                        Ent.GameObject.Projectile = true;
                        Ent.GameObject.OffScreen = false;
                    }

                    if (Classes.GameObjectClasses[Ent.GameObject.Classfile].NoFlipping)
                    {
                        Ent.GameObject.FlippedHorizontal = false;
                        Ent.GameObject.FlipVertical = false;
                    }

                    // The random rotation is picked before the start transform is saved, so
                    // StartRotation records the random value.
                    if (Ent.GameObject.Class.RandomStartRotation)
                    {
                        Ent.Rotation = MiscFunc.RandomBetween(0, (float)Math.PI * 2);
                    }
                }

                if (EntityLayers.ContainsKey(Ent.Layer))
                {
                    if (Copied != null)
                    {
                        EntityLayers[Ent.Layer].Insert(EntityLayers[Ent.Layer].IndexOf(Copied), Ent);
                    }
                    else
                    {
                        EntityLayers[Ent.Layer].Add(Ent);
                    }
                }
                else
                {
                    AddDevConsoleText("No layer: " + Ent.ID + " - " + Ent.Layer);
                }

                //Set start position

                instance = this;
                // Saved entities keep the start transform they were stored with. StartTime is
                // reset to the current engine time either way.
                if (!FromSaved)
                {
                    Ent.StartPosition = Ent.Position;
                    Ent.StartRotation = Ent.Rotation;
                }
                Ent.StartTime = instance.Time;

                // If SetupFunctions throws, the error is printed, the selection is cleared and the
                // entity is taken out of Entities. The method then stops before any body is
                // created.
                try
                {
                    SetupFunctions(Ent);
                }
                catch (Exception e)
                {
                    AddConsoleText(e.ToString());
                    SelectedEntities.Clear();
                    Entities.Remove(Ent);
                    return;
                }
                //Set up body parameators
                bool setDynamic = false;
                // These two flags decide the body type when the body is configured further down.
                // When neither is set, the body stays Static.
                bool setKinematic = false;
                if (Ent.Type == EntityType.CHARACTER)
                {
                    Character character = Ent.Character;
                    // Every character joins CharacterList. Flak turrets and blacksuits also go
                    // into CharacterListOnSystemsIconsMap.
                    CharacterList.Add(character);

                    if (character.Class.Type == CharacterType.FlakTurret || character.Class.Type == CharacterType.Blacksuit)
                    {
                        CharacterListOnSystemsIconsMap.Add(character);
                    }
                    // A character's size always comes from its class and overwrites any stored
                    // size.
                    character.Height = character.Class.Height;
                    character.Width = character.Class.Width;

                    if (character.Class.RectangleBody)
                    {
                        // Both shapes use half the class density. The ellipse takes half the width
                        // and half the height as its radii and uses 32 edges, so a 2 by 3
                        // character gets radii 1 and 1.5.
                        character.Body = BodyFactory.CreateRectangle(World, character.Width, character.Height, 32, character.Class.Density / 2);
                    }
                    else
                    {
                        character.Body = BodyFactory.CreateEllipse(World, character.Width / 2, character.Height / 2, 32, character.Class.Density / 2);
                    }
                    // IsBullet turns on the physics engine's continuous collision for the body,
                    // and restitution 1 makes bounces fully elastic.
                    character.Body.IsBullet = true;
                    character.Body.Restitution = 1f;

                    // A class Inertia of 0 keeps the inertia worked out from the shape.
                    // StartInertia records whichever value is in effect.
                    if (character.Class.Inertia != 0)
                    {
                        character.Body.Inertia = character.Class.Inertia;
                    }

                    character.StartInertia = character.Body.Inertia;

                    character.MinCombatDistance = character.Class.MinCombatDistance;

                    character.Color = Color.White;

                    setDynamic = true;

                    // The wall fixture is an extra ellipse scaled from the character's size and
                    // given density 0, so it adds no mass. A scale of 1.5 on a 2 by 2 character
                    // gives radii of 1.5.
                    if (character.Class.WallFixtureScale != 0)
                    {
                        character.WallHitFixture = FixtureFactory.AttachEllipse(character.Class.WallFixtureScale * character.Width / 2f, character.Class.WallFixtureScale * character.Height / 2f, 32, 0f, character.Body);
                    }

                    // Character lights are made only in gameplay. A player clone uses the clone
                    // light color. A light with a FollowBoneName follows the character's bone, and
                    // any other light follows the body.
                    if (character.Class.Light != null && GameType != Medusa.GameType.Editor)
                    {
                        var light = new Light(character.Class.Light);
                        if (character.PlayerClone)
                        {
                            light.Color = ScreenManager.SingleplayerSettings.PlayerCloneLightColor;
                        }
                        character.LightObject = ScreenManager.ScreenEffects.Bumpmapping.CreateLightObject(light, character.Position, character);
                        if (!String.IsNullOrEmpty(light.FollowBoneName))
                        {
                            light.FollowEntity = character;
                        }
                        else
                        {
                            character.LightObject.BodyToFollow = character.Body;
                        }
                    }
                }
                else if (Ent.Type == EntityType.BRUSH)
                {
                    Brush brush = Ent as Brush;
                    Ent.Brush = brush;
                    if (brush.TextureName != null)
                    {
                        // The short name, with "Brushes\" removed, is used to look up the
                        // normal-map name. The base name keeps the value from before the
                        // "-gamepad" suffix, so a gamepad tutorial texture still loads the normal
                        // map of the plain texture.
                        string shortTextureName = brush.TextureName.Replace("Brushes\\", "");
                        string baseTextureName = brush.TextureName;

                        if (ScreenManager.GameConfig.GamepadMode && GameType == Medusa.GameType.Medusa &&
                            brush.TextureName.Contains("tutorial"))
                        {
                            brush.TextureName += "-gamepad";
                        }

                        // A texture that fails to load is replaced by ScreenManager.Transparent,
                        // and the brush is still added. The inner exception is logged when there
                        // is one.
                        try
                        {
                            brush.Texture = ScreenManager.LevelContentManager.Load<Texture2D>(brush.TextureName);
                        }
                        catch (Exception e)
                        {
                            brush.Texture = ScreenManager.Transparent;

                            if (e.InnerException != null)
                            {
                                AddDevConsoleText("Failed to load texture: " + brush.TextureName + " - " + e.ToString() + " - " + e.InnerException.ToString());
                            }
                            else
                            {
                                AddDevConsoleText("Failed to load texture: " + brush.TextureName + " - " + e.ToString());
                            }
                        }

                        // An authored "_norm" texture comes first. Without one, a generated normal
                        // map is used, except on HORIZON3 brushes and on full-white or transparent
                        // textures.
                        if (ScreenManager.TextureNames.Contains(shortTextureName + "_norm"))
                        {
                            brush.TextureNormalMap = ScreenManager.LevelContentManager.Load<Texture2D>(baseTextureName + "_norm");
                        }
                        else if (brush.Layer != Layer.HORIZON3 &&
                                 !brush.TextureName.Contains("_fullwhite") &&
                                 !brush.TextureName.Contains("_transparent") &&
                                 ScreenManager.GeneratedNormalMaps.ContainsKey(brush.TextureName))
                        {
                            brush.TextureNormalMap = ScreenManager.GeneratedNormalMaps[brush.TextureName];
                        }

                        // The display size in pixels is the sim size converted and cut down to a
                        // whole number.
                        brush.displayWidth = (int)ConvertUnits.ToDisplayUnits(Ent.Width);
                        brush.displayHeight = (int)ConvertUnits.ToDisplayUnits(Ent.Height);
                    }
                    if (brush.PolygonPoints != null)
                    {
                        brush.SetTexturePolygon();
                    }

                    // A solid brush gets a body in gameplay, and every brush gets one in the
                    // editor. The polygon shape is used when PolygonPoints exist, otherwise a
                    // rectangle, in both cases with density 1.
                    if (brush.Solid || GameType == Medusa.GameType.Editor)
                    {
                        if (brush.PolygonPoints != null)
                        {
                            Vertices polyPoints = new Vertices(brush.PolygonPoints);
                            brush.Body = BodyFactory.CreatePolygon(World, polyPoints, 1);
                        }
                        else
                        {
                            brush.Body = BodyFactory.CreateRectangle(World, Ent.Width, Ent.Height, 1);
                        }
                        brush.Body.IsBullet = true;
                        brush.Body.Restitution = 0.5f;
                    }

                    // A shadow stays only on solid brushes in the FOREGROUND layer. Any other
                    // brush has its shadow turned off, and developer mode logs the change.
                    if (brush.Shadow)
                    {
                        if (brush.Layer != Layer.FOREGROUND || !brush.Solid)
                        {
                            if (instance.ScreenManager.GameConfig.DeveloperMode)
                                AddDevConsoleText("Brush " + brush.ID +
                                                  " has shadow and not in foreground or not solid, disabling");
                            brush.Shadow = false;
                        }
                    }

                    // With no BrushColor name, the palette entry whose color matches supplies the
                    // name, and the last match wins. With a name that is in the palette, the color
                    // is taken from the palette. An unknown name leaves the color as it was.
                    if (brush.BrushColor == null)
                    {
                        foreach (KeyValuePair<string, Color> kv in ScreenManager.BrushColors)
                        {
                            if (brush.Color == kv.Value)
                            {
                                brush.BrushColor = kv.Key;
                            }
                        }
                    }
                    else
                    {
                        if (ScreenManager.BrushColors.ContainsKey(brush.BrushColor))
                        {
                            brush.Color = ScreenManager.BrushColors[brush.BrushColor];
                        }
                    }

                    // BrushNum is the brush's index in BrushEntities, read before the brush is
                    // added.
                    brush.BrushNum = BrushEntities.Count;
                    BrushEntities.Add(brush);

                    // Brushes go into the entity grid once here. They get no UpdateGrid handler,
                    // so the grid update at the end of the method doesn't run for them.
                    UpdateEntityGrid(brush);

                    // Opaque background brushes and both horizon layers are marked NoOffscreen,
                    // which later puts them in the always-rendered lists.
                    if ((brush.Layer == Layer.BACKGROUND && brush.Opaque) ||
                        brush.Layer == Layer.HORIZON2 ||
                        brush.Layer == Layer.HORIZON3)
                    {
                        brush.NoOffscreen = true;
                    }
                }
                else if (Ent.Type == EntityType.PARTICLE)
                {
                    // Particles are not added
                    return;
                }
                else if (Ent.Type == EntityType.SOUNDEFFECT)
                {
                    // Sound-effect entities are also kept in their own SoundEffectEntities list.
                    SoundEffectEnt sndEntity = Ent as SoundEffectEnt;
                    this.SoundEffectEntities.Add(sndEntity);
                }
                else if (Ent.Type == EntityType.OBJECT)
                {
                    GameObject gameObject = Ent.GameObject;

                    // NoFlipping is applied here again, and both flip flags end up false for these
                    // classes.
                    if (gameObject.Class.NoFlipping)
                    {
                        gameObject.FlippedHorizontal = false;
                        gameObject.FlipVertical = false;
                    }

                    // The class's spatial-system setting and bounding-box rate are copied onto the
                    // object. A LIGHT object may replace them below with its light's values.
                    gameObject.UseSpatialSystem = gameObject.Class.UseSpatialSystem;
                    gameObject.BoundingBoxUpdateRate = gameObject.Class.BoundingBoxUpdateRate;

                    // The size is set when the class isn't editor-resizable or the stored size is
                    // zero. The class size is used when it is non-zero, otherwise the texture's
                    // pixel size in sim units, otherwise 3 by 3. A class with width 0 and a 128 by
                    // 64 texture takes ToSimUnits(128) by ToSimUnits(64).
                    if (!gameObject.Class.EditorResizeable || Ent.Width == 0 || Ent.Height == 0)
                    {
                        if (gameObject.Class.Width == 0 || gameObject.Class.Height == 0)
                        {
                            if (gameObject.Texture == null)
                            {
                                Ent.Width = 3;
                                Ent.Height = 3;
                            }
                            else
                            {
                                Ent.Width = ConvertUnits.ToSimUnits(gameObject.Texture.Width);
                                Ent.Height = ConvertUnits.ToSimUnits(gameObject.Texture.Height);
                            }
                        }
                        else
                        {
                            Ent.Width = gameObject.Class.Width;
                            Ent.Height = gameObject.Class.Height;
                        }
                    }

                    // Solid objects without CustomBody get a body, and the first match among these
                    // options wins: a Spine bounding-box slot, a shape traced from the texture, an
                    // ellipse, a solid arc, or a rectangle.
                    if (gameObject.Class.Solid && !gameObject.Class.CustomBody)
                    {
                        var texForCollisions = gameObject.Texture;
                        // A class CollisionTexture is loaded from the GameObjects folder and
                        // replaces the visible texture as the source for tracing.
                        if (gameObject.Class.CollisionTexture != null)
                        {
                            gameObject.CollisionTexture = ScreenManager.LevelContentManager.Load<Texture2D>("GameObjects\\" + gameObject.Class.CollisionTexture);
                        }
                        if (gameObject.CollisionTexture != null)
                        {
                            texForCollisions = gameObject.CollisionTexture;
                        }

                        if (!String.IsNullOrEmpty(gameObject.Class.BoundingBoxBody))
                        {
                            // A slot that isn't found in the skeleton is logged, and the object
                            // falls back to a rectangle of its size and class density.
                            var slot = gameObject.skeleton.FindSlot(gameObject.Class.BoundingBoxBody);
                            if (slot == null)
                            {
                                instance.AddDevConsoleText(gameObject.Classfile + " - Can't find slot for bounding box body: " + gameObject.Class.BoundingBoxBody);
                                gameObject.Body = BodyFactory.CreateRectangle(World, Ent.Width, Ent.Height, gameObject.Class.Density);
                            }
                            else
                            {
                                gameObject.Body = SpineFunc.CreateBodyFromBoundingBox(slot, gameObject, true);
                            }
                            gameObject.Body.Position = gameObject.Position;
                        }
                        else if (gameObject.Class.TextureGeom && texForCollisions != null)
                        {
                            try
                            {
                                // The texture's pixels are read into one uint per pixel, one row
                                // after another.
                                uint[] data = new uint[texForCollisions.Width * texForCollisions.Height];
                                texForCollisions.GetData(data);

                                // A horizontal flip reverses each row. For a vertical flip,
                                // reversing the whole array flips both axes, and reversing each
                                // row afterwards undoes the horizontal part. A 2 by 2 image [a b;
                                // c d] becomes [d c b a] and then [c d; a b].
                                if (gameObject.FlippedHorizontal)
                                {
                                    for (int i = 0; i < texForCollisions.Height; i++)
                                    {
                                        Array.Reverse(data, texForCollisions.Width * i, texForCollisions.Width);
                                    }
                                }
                                if (gameObject.FlipVertical)
                                {
                                    Array.Reverse(data);
                                    for (int i = 0; i < texForCollisions.Height; i++)
                                    {
                                        Array.Reverse(data, texForCollisions.Width * i, texForCollisions.Width);
                                    }
                                }

                                // The outline is traced from the pixel data, with vertices in
                                // texture pixel coordinates.
                                var verts = PolygonTools.CreatePolygon(data, texForCollisions.Width, false);

                                // Despite its name, this vector is the object's size in display
                                // pixels. For resizable classes the vertices are stretched from
                                // the texture's pixel size to that size, so a 100-pixel-wide
                                // texture on an object shown 200 pixels wide doubles every x.
                                var textureSizeInSim = new Vector2(ConvertUnits.ToDisplayUnits(gameObject.Width),
                                    ConvertUnits.ToDisplayUnits(gameObject.Height));
                                if (gameObject.Class.EditorResizeable)
                                {
                                    for (int i = 0; i < verts.Count; i++)
                                    {
                                        verts[i] *= (textureSizeInSim / new Vector2(texForCollisions.Width,
                                            texForCollisions.Height));
                                    }
                                }

                                if (gameObject.Class.CollisionOffset != Vector2.Zero)
                                {
                                    for (int i = 0; i < verts.Count; i++)
                                    {
                                        verts[i] = verts[i] + gameObject.Class.CollisionOffset;
                                    }
                                }

                                // The shape is moved so that its centroid sits at the origin, or
                                // the texture's centre when TextureGeomExactCenter is set. Origin
                                // stores the opposite of that move, so the sprite's origin matches
                                // the body.
                                Vector2 center = -verts.GetCentroid();
                                if (gameObject.Class.TextureGeomExactCenter)
                                {
                                    center = -1f * new Vector2(texForCollisions.Width, texForCollisions.Height) / 2;
                                }
                                verts.Translate(ref center);

                                // Vertices closer than 4 pixels to their neighbours are merged
                                // before the shape is split, which keeps the number of pieces
                                // down.
                                verts = SimplifyTools.ReduceByDistance(verts, 4f);

                                // The traced outline can be concave, so it is split into convex
                                // pieces, which the physics engine's polygon fixtures require.
                                List<Vertices> list = BayazitDecomposer.ConvexPartition(verts);

                                // Each convex piece is scaled from pixels to sim units by the size
                                // of one pixel in sim units.
                                Vector2 scale = new Vector2(ConvertUnits.ToSimUnits(1));
                                foreach (Vertices vertices in list)
                                {
                                    vertices.Scale(ref scale);
                                }

                                gameObject.VertexArray = list;

                                // The body is created as dynamic, and its final type is set later
                                // in the method once all flags are known.
                                gameObject.Body = BodyFactory.CreateCompoundPolygon(World, list, gameObject.Class.Density, BodyType.Dynamic);
                                gameObject.Origin = -center;
                            }
                            catch (Exception e)
                            {
                                // If tracing throws, the error is logged and the object is
                                // removed. The method then stops, so the object gets no lists,
                                // lights or grid entry.
                                if (e.InnerException != null)
                                {
                                    AddDevConsoleText("TextureGeom error with " + gameObject.Classfile + ": " + e.Message + " - " + e.InnerException.Message.ToString());
                                }
                                else
                                {
                                    AddDevConsoleText("TextureGeom error with " + gameObject.Classfile + ": " + e.Message);
                                }
                                RemoveEntity(gameObject, false);
                                return;
                            }
                        }
                        else if (gameObject.Class.EclipseBody)
                        {
                            gameObject.Body = BodyFactory.CreateEllipse(World, Ent.Width / 2, Ent.Height / 2, 32, gameObject.Class.Density);
                        }
                        else if (gameObject.Class.SolidArcBody)
                        {
                            // The arc uses the class width as its radius, ArcRadians as its sweep
                            // and ArcSides as its segment count. It is rotated by -π/2 around the
                            // body's origin.
                            gameObject.Body = BodyFactory.CreateSolidArc(World, gameObject.Class.Density, gameObject.Class.ArcRadians, gameObject.Class.ArcSides, gameObject.Class.Width, Vector2.Zero, -MathHelper.Pi / 2);
                        }
                        else
                        {
                            gameObject.Body = BodyFactory.CreateRectangle(World, Ent.Width, Ent.Height, gameObject.Class.Density);
                        }

                        // Damping, restitution and gravity come from the class every time.
                        // Friction is changed only when SetFriction is on.
                        gameObject.Body.LinearDamping = gameObject.Class.LinearDamping;
                        gameObject.Body.AngularDamping = gameObject.Class.AngularDamping;
                        gameObject.Body.Restitution = gameObject.Class.Restitution;

                        if (gameObject.Class.SetFriction) gameObject.Body.Friction = gameObject.Class.Friction;

                        gameObject.Body.IgnoreGravity = gameObject.Class.IgnoreGravity;

                        if (gameObject.Class.NoRotation)
                        {
                            gameObject.Body.FixedRotation = true;
                        }

                        if (gameObject.Class.Sensor)
                        {
                            gameObject.Body.IsSensor = true;
                        }

                        // Kinematic takes priority over dynamic. A class marked Static leaves both
                        // flags false, so its body ends up Static.
                        if (gameObject.Class.Kinematic)
                        {
                            setKinematic = true;
                        }
                        else if (!gameObject.Class.Static)
                        {
                            setDynamic = true;
                        }
                    }
                    // When tracing hasn't already set an origin, the class origin is used, then
                    // the texture centre, then half the object's size. The texture centre uses
                    // integer halves, so a 65-pixel-wide texture gives 32.
                    if (gameObject.Origin == Vector2.Zero)
                    {
                        if (gameObject.Class.CustomTexOrigin)
                        {
                            gameObject.Origin = new Vector2(gameObject.Class.TexOriginX, gameObject.Class.TexOriginY);
                        }
                        else if (gameObject.Texture != null)
                        {
                            gameObject.Origin = new Vector2(gameObject.Texture.Width / 2, gameObject.Texture.Height / 2);
                        }
                        else
                        {
                            gameObject.Origin = new Vector2(gameObject.Width / 2, gameObject.Height / 2);
                        }
                    }

                    // A LIGHT object is itself the light and is driven by the bump-mapping
                    // UpdateLightObject handler. A directional light is never culled off screen,
                    // and the light's own spatial settings replace the class ones.
                    if (gameObject.Class.Type == GameObjectType.LIGHT)
                    {
                        if (gameObject.Class.Light != null)
                        {
                            gameObject.Light = new Light(gameObject.Class.Light);
                        }

                        gameObject.Update += ScreenManager.ScreenEffects.Bumpmapping.UpdateLightObject;
                        if (gameObject.Light != null)
                        {
                            if (gameObject.Light.Type == LightType.Directional)
                            {
                                gameObject.NoOffscreen = true;
                            }

                            gameObject.UseSpatialSystem = gameObject.Light.UseSpatialSystem;
                            gameObject.BoundingBoxUpdateRate = gameObject.Light.BoundingBoxUpdateRate;
                        }
                    }
                    else if (gameObject.Class.Light != null && GameType != Medusa.GameType.Editor)
                    {
                        var light = new Light(gameObject.Class.Light);
                        gameObject.LightObject = ScreenManager.ScreenEffects.Bumpmapping.CreateLightObject(light, gameObject.Position, gameObject);
                        if (!String.IsNullOrEmpty(light.FollowBoneName))
                        {
                            light.FollowEntity = gameObject;
                        }
                        else
                        {
                            gameObject.LightObject.BodyToFollow = gameObject.Body;
                        }
                    }

                    // A non-zero maximum schedules removal at a random delay after the current
                    // time, between the class's minimum and maximum.
                    if (gameObject.Class.MaxRandRemoveAfterStarted > 0)
                    {
                        gameObject.RemoveAtTime = instance.Time + MiscFunc.RandomBetween((float)gameObject.Class.MinRandRemoveAfterStarted, (float)gameObject.Class.MaxRandRemoveAfterStarted);
                    }

                    // A non-zero BeamColor sets the object's color, and OriginalBeamColor keeps a
                    // copy of it.
                    if (gameObject.Class.BeamColor != Vector4.Zero)
                    {
                        gameObject.Color = new Color(gameObject.Class.BeamColor);
                        gameObject.OriginalBeamColor = gameObject.Color;
                    }
                }

                // In the editor any entity still without a body gets one, such as a sound effect.
                // A zero size becomes 2 by 2. Ellipse-bodied classes use a 16-edge ellipse and
                // everything else a rectangle.
                if (GameType == Medusa.GameType.Editor && Ent.Body == null)
                {
                    if (Ent.Width == 0 || Ent.Height == 0) { Ent.Width = 2f; Ent.Height = 2f; }
                    if (Ent.Type == EntityType.OBJECT && Ent.GameObject.Class.EclipseBody)
                    {
                        Ent.Body = BodyFactory.CreateEllipse(World, Ent.Width / 2, Ent.Height / 2, 16, 1);
                    }
                    else
                    {
                        Ent.Body = BodyFactory.CreateRectangle(World, Ent.Width, Ent.Height, 1);
                    }
                }

                if (Ent.Body != null)
                {
                    // Before the game starts, the body's position and rotation are set directly.
                    // Afterwards SetTransformIgnoreContacts moves it without updating the contacts
                    // it already has.
                    if (!StartedGame)
                    {
                        Ent.Body.Position = Ent.Position;
                        Ent.Body.Rotation = Ent.Rotation;
                    }
                    else
                    {
                        Ent.Body.SetTransformIgnoreContacts(ref Ent.Position, Ent.Rotation);
                    }

                    // UserData points back to the entity, so physics callbacks can find the entity
                    // that owns a body.
                    Ent.Body.UserData = Ent;

                    // In the editor every body is Static whatever its flags say. Otherwise
                    // kinematic beats dynamic, and dynamic beats the Static default.
                    if (GameType == Medusa.GameType.Editor)
                    {
                        Ent.Body.BodyType = BodyType.Static;
                    }
                    else if (setKinematic)
                    {
                        Ent.Body.BodyType = BodyType.Kinematic;
                    }
                    else if (setDynamic)
                    {
                        Ent.Body.BodyType = BodyType.Dynamic;
                    }
                    else
                    {
                        Ent.Body.BodyType = BodyType.Static;
                    }
                }

                //Set muzzle names and factory spawn stuff
                if (Ent.Type == EntityType.OBJECT)
                {
                    GameObject gameObject = Ent.GameObject;
                    // Each system and incinerator type gets its fixed list of skeleton bone names
                    // here. Other object types get none.
                    if (gameObject.Class.Type == GameObjectType.CORE)
                    {
                        gameObject.CoreTurretAnimation = "turret_spin_track";
                        gameObject.CoreMuzzleNames = new[]
                                                         {
                                                             "muzzle01",
                                                             "muzzle02",
                                                             "muzzle03",
                                                             "muzzle04"
                                                         };
                    }
                    else if (gameObject.Class.Type == GameObjectType.SYSTEM_ALARM)
                    {
                        gameObject.AlarmMuzzleNames = new[]
                                                          {
                                                              "muzzle01", "muzzle02",
                                                              "muzzle03"
                                                          };
                    }
                    else if (gameObject.Class.Type == GameObjectType.SYSTEM_FACTORY)
                    {
                        gameObject.FactoryMuzzleNames = new[]
                                                            {
                                                                "spike_01", "spike_02", "spike_03",
                                                                "spike_a", "spike_b", "spike_c"
                                                            };

                        // Factory spawn options are built only when Nemesis.instance exists and
                        // has a ShipClass. Otherwise FactorySpawnOptions stays as it was.
                        if (Nemesis.instance != null && Nemesis.instance.ShipClass != null)
                        {
                            gameObject.FactorySpawnOptions = new List<SpawnType>();
                            // A Juggernaut factory gets one room-spawn option, whose Classfile is
                            // set to "Juggernaut" only above system level 1. At level 1 the
                            // SpawnType keeps its default Classfile.
                            if (gameObject.Class.FactoryType == FactoryType.Juggernaut)
                            {
                                SpawnType type = new SpawnType();
                                if (gameObject.Class.SystemLevel > 1)
                                {
                                    type.Classfile = "Juggernaut";
                                }
                                type.LocationType = SpawnLocationType.ROOM;
                                gameObject.FactorySpawnOptions.Add(type);
                            }
                            else if (gameObject.Class.FactoryType == FactoryType.Sentry)
                            {
                                // A sentry factory lists every usable ship spawn type whose
                                // character class is marked SentryFactory. Each one appears once.
                                foreach (var item in Nemesis.instance.ShipClass.SpawnTypes)
                                {
                                    if (item.CanUseSpawnType() && Classes.CharacterClasses.ContainsKey(item.Classfile) && Classes.CharacterClasses[item.Classfile].SentryFactory && !gameObject.FactorySpawnOptions.Contains(item))
                                    {
                                        gameObject.FactorySpawnOptions.Add(item);
                                    }
                                }
                            }
                            else
                            {
                                // Other factories use DroneFactory classes and add each usable
                                // type FactoryAmount times. Amounts of 3 and 1 give a four-entry
                                // list in which three entries are the first type. Because the
                                // Contains check sees the earlier copies, a type listed twice in
                                // SpawnTypes is added only once.
                                foreach (var item in Nemesis.instance.ShipClass.SpawnTypes)
                                {
                                    if (item.CanUseSpawnType() && Classes.CharacterClasses.ContainsKey(item.Classfile) && Classes.CharacterClasses[item.Classfile].DroneFactory && !gameObject.FactorySpawnOptions.Contains(item))
                                    {
                                        for (int i = 0; i < Classes.CharacterClasses[item.Classfile].FactoryAmount; i++)
                                        {
                                            gameObject.FactorySpawnOptions.Add(item);
                                        }
                                    }
                                }
                            }
                            // The first character to spawn is picked at random now, and only when
                            // at least one option exists.
                            if (gameObject.FactorySpawnOptions.Count > 0)
                            {
                                gameObject.FactoryNextSpawnCharacter = MiscFunc.RandomElement(gameObject.FactorySpawnOptions);
                            }
                        }
                    }
                    else if (gameObject.Class.Type == GameObjectType.SYSTEM_FACTORY_ADVANCED)
                    {
                        gameObject.FactoryMuzzleNames = new[]
                                                            {
                                                                "spike_01", "spike_02", "spike_03",
                                                                "spike_a", "spike_b", "spike_c"
                                                            };
                    }
                    else if (gameObject.Class.Type == GameObjectType.SYSTEM_DOOR)
                    {
                        gameObject.DoorInteractBoneNames = new[] { "door_01_interact", "door_02_interact", "door_03_interact" };
                    }
                    else if (gameObject.Class.Type == GameObjectType.SYSTEM_REPAIR)
                    {
                        gameObject.RepairMuzzleNames = new[]
                                                           {
                                                               "muzzle_01", "muzzle_02", "muzzle_03", "muzzle_04",
                                                               "muzzle_05"
                                                           };
                    }
                    else if (gameObject.Class.Type == GameObjectType.INCINERATOR_WHEEL)
                    {
                        gameObject.MuzzleNames = new[] { "muzzle1", "muzzle2", "muzzle3", "muzzle4" };
                    }
                    else if (gameObject.Class.Type == GameObjectType.INCINERATOR_FORK)
                    {
                        gameObject.MuzzleNames = new[] { "muzzle01", "muzzle02" };
                    }
                    else if (gameObject.Class.Type == GameObjectType.INCINERATOR_STATIONARY)
                    {
                        // The long stationary incinerator is recognised by its skeleton data name
                        // and gets four muzzles. Every other variant gets one.
                        if (gameObject.skeleton.Data.Name == "incinerator_stationary_long")
                        {
                            gameObject.MuzzleNames = new[] { "muzzle1", "muzzle2", "muzzle3", "muzzle4" };
                        }
                        else
                        {
                            gameObject.MuzzleNames = new[] { "muzzle" };
                        }
                    }
                }

                // SetupBody runs after the type-specific body, flags and muzzle names are all set.
                SetupBody(Ent);

                if (Ent.Type == EntityType.OBJECT)
                {
                    GameObject gameObject = Ent.GameObject;

                    // Spawn locations, waypoints and level sections stay out of GameObjectsList.
                    // They have their own lists or none.
                    if (gameObject.Class.Type != GameObjectType.SPAWN_LOCATION && gameObject.Class.Type != GameObjectType.WAYPOINT && gameObject.Class.Type != GameObjectType.LEVELSECTION)
                    {
                        GameObjectsList.Add(gameObject);
                    }
                    Ent.ContinuousInteraction = gameObject.Class.ContinuousInteraction;
                    Ent.InteractionDistance = gameObject.Class.InteractionDistance;

                    if (gameObject.Class.NoOffscreen)
                    {
                        gameObject.NoOffscreen = true;
                    }

                    // An object appears on the map when its class has a projectile map texture or
                    // a minimap texture, or when it is a tripwire, slow explosion or vortex.
                    bool objectOnMap = false;
                    if (gameObject.Class.ProjectileMapTexture != null)
                    {
                        objectOnMap = true;
                    }
                    else if (gameObject.Class.Type == GameObjectType.TRIPWIRE || gameObject.Class.Type == GameObjectType.SLOW_EXPLOSION || gameObject.Class.Type == GameObjectType.VORTEX)
                    {
                        objectOnMap = true;
                    }
                    else if (gameObject.Class.MinimapTexture != null)
                    {
                        objectOnMap = true;
                    }

                    if (objectOnMap)
                    {
                        GameObjectsOnMapList.Add(gameObject);
                    }

                    // Every door goes into DoorsList. An outside door tagged "g1" also goes into
                    // the outside list. Any other door not tagged "g2" goes into the inside list,
                    // so a door tagged "g2" is in neither.
                    if (gameObject.Class.Type == GameObjectType.DOOR)
                    {
                        DoorsList.Add(gameObject);

                        if (gameObject.Class.OutsideDoor && gameObject.Tag == "g1")
                        {
                            DoorsOutsideList.Add(gameObject);
                        }
                        else if (gameObject.Tag != "g2")
                        {
                            DoorsInsideList.Add(gameObject);
                        }
                    }

                    if (gameObject.Class.Type == GameObjectType.TARGET)
                    {
                        TargetsList.Add(gameObject);
                    }
                    if (gameObject.Class.Type == GameObjectType.SPAWN_LOCATION)
                    {
                        SpawnLocationsList.Add(gameObject);
                    }

                    // Only projectile weapons and carry items are tracked in ProjectilesList.
                    if (gameObject.Projectile)
                    {
                        if (gameObject.Class.Type == GameObjectType.WEAPON || gameObject.Class.Type == GameObjectType.CARRY_ITEM)
                        {
                            ProjectilesList.Add(gameObject);
                        }
                    }

                    if (gameObject.Class.Type == GameObjectType.WAYPOINT)
                    {
                        // Waypoints added here are what later section objects search when they
                        // collect linked waypoints.
                        WaypointList.Add(gameObject);
                    }

                    // System spawn locations are counted by the placement rule, which compares
                    // SystemLocations.Count with the number of included systems.
                    if (gameObject.Class.Type == GameObjectType.SPAWN_LOCATION &&
                        gameObject.Class.SpawnLocationType == SpawnLocationType.SYSTEM)
                    {
                        SystemLocations.Add(gameObject);
                    }

                    // Automatic fading starts after the delay and lasts the duration. At time 10
                    // with delay 2 and duration 3, the fade runs from 12 to 15, and
                    // RemoveOnFadeOut schedules removal at 15.
                    if (gameObject.Class.FadeOutDuration > 0 && !gameObject.Class.ManualFadeOut)
                    {
                        gameObject.FadeOutStart = (float)instance.Time + gameObject.Class.FadeOutStartDelay;
                        gameObject.FadeOutEnd = gameObject.FadeOutStart + gameObject.Class.FadeOutDuration;
                        if (gameObject.Class.RemoveOnFadeOut)
                        {
                            gameObject.RemoveAtTime = gameObject.FadeOutEnd;
                        }
                    }

                    // BASIC objects get a random rotation between -π and π. Fluid sprayers start
                    // with the class's total particle count.
                    if (gameObject.Class.Type == GameObjectType.BASIC)
                    {
                        gameObject.Rotation = MiscFunc.RandomBetween(-MathHelper.Pi, MathHelper.Pi);
                    }
                    else if (gameObject.Class.Type == GameObjectType.FLUID_SPRAYER)
                    {
                        gameObject.SprayerTotalParticleCount = gameObject.Class.SprayerTotalParticles;
                    }

                    // After MapTime passes 1, SendToBack and SendToFront reorder the object within
                    // the GAME layer list, moving it to the front or the end of that list.
                    if (MapTime > 1)
                    {
                        if (gameObject.Class.SendToBack)
                        {
                            EntityLayers[Layer.GAME].Remove(gameObject);
                            EntityLayers[Layer.GAME].Insert(0, gameObject);
                        }
                        if (gameObject.Class.SendToFront)
                        {
                            EntityLayers[Layer.GAME].Remove(gameObject);
                            EntityLayers[Layer.GAME].Add(gameObject);
                        }
                    }

                    // Each class mesh effect is created from the MeshEffects folder, kept on the
                    // object and switched on at once.
                    if (gameObject.Class.MeshEffects != null)
                    {
                        gameObject.MeshEffects = new List<MeshEffect>();
                        foreach (var mType in gameObject.Class.MeshEffects)
                        {
                            var effect = ScreenManager.ScreenEffects.MeshEffects.CreateEffect(gameObject, "MeshEffects\\" + mType);
                            gameObject.MeshEffects.Add(effect);
                            ScreenManager.ScreenEffects.MeshEffects.EnableEffect(effect);
                        }
                    }

                    if (gameObject.Class.Type == GameObjectType.TRIPWIRE)
                    {
                        gameObject.LaserLength = 100f;
                    }

                    // The add sound plays at the object's position. A SpawnObjectOnAdd class
                    // creates a second object at the same spot through AddEntity.
                    if (!String.IsNullOrEmpty(gameObject.Class.OnAddSound))
                    {
                        PlaySound(gameObject.Class.OnAddSound, gameObject, gameObject.Position);
                    }
                    if (!String.IsNullOrEmpty(gameObject.Class.SpawnObjectOnAdd))
                    {
                        GameObject spawnObj = new GameObject();
                        spawnObj.Classfile = gameObject.Class.SpawnObjectOnAdd;
                        spawnObj.Position = gameObject.Position;
                        AddEntity(spawnObj);
                    }

                    // The object follows the named bone on its Owner's skeleton, with rotation.
                    // Its rotation offset is the owner's rotation at spawn time, converted to
                    // degrees.
                    if (!String.IsNullOrEmpty(gameObject.Class.BoneToFollowSpawn))
                    {
                        gameObject.BoneFollowingSelf = gameObject.Owner.skeleton.FindBone(gameObject.Class.BoneToFollowSpawn);
                        gameObject.BoneFollowingSelfRotation = true;
                        gameObject.BoneFollowingSelfRotationOffset = MathHelper.ToDegrees(gameObject.Owner.Rotation);
                    }

                    gameObject.RefractionAlpha = gameObject.Class.RefractionAlpha;
                    gameObject.RefractionAlphaMod = gameObject.Class.RefractionAlphaMod;

                    // Core doors start both locked and sealed.
                    if (gameObject.Class.CoreDoor)
                    {
                        gameObject.Locked = true;
                        gameObject.Sealed = true;
                    }
                }
                else if (Ent.Type == EntityType.CHARACTER)
                {
                    Character character = Ent.Character;
                    Ent.InteractionDistance = character.Class.InteractionDistance;

                    // Players and pirates get a CharPlayer with default (all-zero) controls.
                    if (character.Player || character.Class.Type == CharacterType.Pirate)
                    {
                        character.CharPlayer = new CharPlayer();
                        character.CharPlayer.Controls = default(Controls);
                    }

                    if (character.Class.Type == CharacterType.Blacksuit)
                    {
                        Blacksuits.Add(character);
                    }

                    if (character.Class.NoOffscreen)
                    {
                        character.NoOffscreen = true;
                    }

                    // The aiming light follows the muzzle bone from WeaponsFunc.GetMuzzleName, or
                    // an "aimlight" bone when the skeleton has one. It rotates with that bone and
                    // is kept in ExtraLightObjects, which is created on first use.
                    if (character.Class.AimingLight != null && GameType != Medusa.GameType.Editor)
                    {
                        string aimBoneName = WeaponsFunc.GetMuzzleName(character, null);
                        var aimingLight = new Light(character.Class.AimingLight);
                        var aimingLightObject = ScreenManager.ScreenEffects.Bumpmapping.CreateLightObject(aimingLight, character.Position, character);
                        if (character.skeleton.FindBone("aimlight") != null)
                        {
                            aimBoneName = "aimlight";
                        }
                        aimingLight.FollowEntity = character;
                        aimingLight.FollowBoneName = aimBoneName;
                        aimingLight.FollowBoneRotation = true;
                        aimingLightObject.BodyToFollow = character.Body;
                        if (character.ExtraLightObjects == null)
                        {
                            character.ExtraLightObjects = new List<GameObject>();
                        }
                        character.ExtraLightObjects.Add(aimingLightObject);
                    }

                    // The thruster light follows the "muzzle_thrust" bone with rotation. It is
                    // kept both as ThrusterLight and in ExtraLightObjects.
                    if (character.Class.ThrusterLight != null && GameType != Medusa.GameType.Editor)
                    {
                        string thrusterBoneName = "muzzle_thrust";
                        var thrusterLight = new Light(character.Class.ThrusterLight);
                        var thrusterLightObject = ScreenManager.ScreenEffects.Bumpmapping.CreateLightObject(thrusterLight, character.Position, character);
                        thrusterLight.FollowEntity = character;
                        thrusterLight.FollowBoneName = thrusterBoneName;
                        thrusterLight.FollowBoneRotation = true;
                        thrusterLightObject.BodyToFollow = character.Body;
                        character.ThrusterLight = thrusterLightObject;
                        if (character.ExtraLightObjects == null)
                        {
                            character.ExtraLightObjects = new List<GameObject>();
                        }
                        character.ExtraLightObjects.Add(thrusterLightObject);
                    }
                }

                //Spatial grid registration
                if (Ent.Type == EntityType.CHARACTER)
                {
                    // Characters always take part in the moving spatial grid. Objects do only when
                    // UseSpatialSystem is on, and otherwise go into NonSpatialSystemObjects. Level
                    // sections and spawn locations skip both. ZAP entities get only the grid
                    // handler.
                    MovableEntities.Add(Ent);
                    Ent.KeepUpdatingGrid = true;
                    Ent.UpdateGrid += UpdateEntityGrid;
                }
                else if (Ent.Type == EntityType.OBJECT)
                {
                    if (Ent.GameObject.Class.Type != GameObjectType.LEVELSECTION && Ent.GameObject.Class.Type != GameObjectType.SPAWN_LOCATION)
                    {
                        if (Ent.GameObject.UseSpatialSystem)
                        {
                            MovableEntities.Add(Ent);
                            Ent.KeepUpdatingGrid = true;
                            Ent.UpdateGrid += UpdateEntityGrid;
                        }
                        else
                        {
                            NonSpatialSystemObjects.Add(Ent.GameObject);
                        }
                    }
                }
                else if (Ent.Type == EntityType.ZAP)
                {
                    Ent.UpdateGrid += UpdateEntityGrid;
                }

                // The team and class density at add time are recorded as the entity's original
                // values.
                Ent.OriginalTeam = Ent.Team;
                if (Ent.Type == EntityType.CHARACTER)
                {
                    Ent.OriginalDensity = Ent.Character.Class.Density;
                }
                else if (Ent.Type == EntityType.OBJECT)
                {
                    Ent.OriginalDensity = Ent.GameObject.Class.Density;
                }

                // NoOffscreen entities are marked on screen and go straight into the render and
                // update lists. Other entities with an OffScreenUpdate handler go into
                // OffscreenUpdateEntities instead.
                if (Ent.NoOffscreen)
                {
                    Ent.OffScreen = false;
                    RenderableEntities.Add(Ent);
                    OnScreenUpdatableEntities.Add(Ent);
                }
                else if (Ent.OffScreenUpdate != null)
                {
                    OffscreenUpdateEntities.Add(Ent);
                }

                // AllUpdateEntities gets every entity whose ToUpdate was set in the updatable
                // check or stored on it before.
                if (Ent.ToUpdate)
                {
                    AllUpdateEntities.Add(Ent);
                }
            }

            // Start runs after all registration, so the callback can see the entity's body, lists
            // and lights.
            if (Ent.Start != null)
            {
                Ent.Start(Ent);
            }

            // A warning is logged for any entity left at the exact origin, except directional
            // lights.
            if (Ent.Position == Vector2.Zero)
            {
                if (Ent.GameObject == null || Ent.GameObject.Light == null ||
                    Ent.GameObject.Light.Type != LightType.Directional)
                {
                    AddDevConsoleText("Ent has zero position");
                }
            }

            // The first grid update places the entity in the spatial grid straight away, for
            // entities whose UpdateGrid handler was hooked above.
            if (Ent.UpdateGrid != null) Ent.UpdateGrid(Ent);
        }

        #endregion
    }
}
