/*
 * Holds the saved settings for one enemy ship on the map. GetEnemyList turns the ship class's
 * usable spawn types, plus any Juggernaut factory systems in IncludedSystems, into one list of the
 * character and object classes that can appear aboard. It gathers characters and objects into
 * separate de-duplicated lists, joins them, and sorts the result alphabetically by display name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace Medusa
{
    [Serializable]
    public class EnemyOption
    {
        public bool DemoEnemy;
        public bool TestEnemy; //in pit
        public ShipClass ShipClass;
        public string Levelname;
        public EnemyImage EnemyImage;
        public float Rotation;
        public bool FlipH;
        public bool FlipV;
        public ShipOption ShipOption;
        public Vector2 MapPosition;
        public List<string> IncludedSystems;
        public List<string> RandomSystems;
        public bool Destroyed = false;
        public bool Abandoned;

        public int Money;// The amount of money the foe will actually pay out.

        public int Seed; // We need to store a seed for level generation.

        public List<AdditionalObjective> Objectives;

        public int TechAdvanceNum; // the amount of ship crashes to give under story mode.

        public bool HasArtifact; // artifacts! Give to Convicts/MarsPrisoners ships to make them carry artfiacts

        public float GoalTime;

        public ClassLighting Lighting;

        public string MusicTrack;

        internal ShipSidebar ShipSidebar;

        public List<object> GetEnemyList()
        {
            var spawnObjects = new List<GameObjectClass>(); //containing all kind of enemy/goodguy/system
            var spawnCharacters = new List<CharacterClass>(); //only contain convicts/imps
            var finalEnemyList = new List<object>();

            // Included system names get the "System\\" prefix and are looked up with the indexer,
            // not TryGetValue, so unlike the spawn types below an unknown name writes no log
            // entry.
            foreach (var s in IncludedSystems)
            {
                var gObjClass = Classes.GameObjectClasses["System\\" + s];
                if (gObjClass.Type == GameObjectType.SYSTEM_FACTORY)
                {
                    // Only factory systems of the Juggernaut type contribute, and the Juggernaut
                    // character class is added once however many such systems are included.
                    if (gObjClass.FactoryType == FactoryType.Juggernaut)
                    {
                        var jugg = Classes.CharacterClasses["Juggernaut"];
                        if (!spawnCharacters.Contains(jugg))
                            spawnCharacters.Add(jugg);    
                    }                    
                }
            }

            foreach (var s in ShipClass.SpawnTypes)
            {
                // Spawn types that fail CanUseSpawnType are skipped before any lookup.
                if (!s.CanUseSpawnType())
                    continue;

                // The Object flag decides which table the class file is looked up in: object
                // classes go to spawnObjects and the rest to spawnCharacters.
                if (s.Object)
                {
                    GameObjectClass gObjClass;
                    if (Classes.GameObjectClasses.TryGetValue(s.Classfile, out gObjClass))
                    {
                        if (!spawnObjects.Contains(gObjClass))
                        {
                            // Terminals and INVALID object types are left out even when their
                            // class file loads.
                            if (gObjClass.Type != GameObjectType.TERMINAL && gObjClass.Type != GameObjectType.INVALID)
                                spawnObjects.Add(gObjClass);                            
                        }
                    }
                    else
                        ScreenManager.instance.console.AddToLog("GetEnemyList() - Couldn't load spawnType's object class: " + s.Classfile);
                }
                else
                {
                    CharacterClass charClass;
                    if (Classes.CharacterClasses.TryGetValue(s.Classfile, out charClass))
                    {
                        if (!spawnCharacters.Contains(charClass))
                            spawnCharacters.Add(charClass);
                    }
                    else
                        ScreenManager.instance.console.AddToLog("GetEnemyList() - Couldn't load spawnType's character class: " + s.Classfile);
                }
            }

            finalEnemyList.AddRange(spawnCharacters);            
            finalEnemyList.AddRange(spawnObjects);
            // The joined list holds only GameObjectClass and CharacterClass entries, so each side
            // of the comparison reads one of the two display-name properties, and string.Compare
            // gives culture-sensitive alphabetical order, for example "Convict" before
            // "Juggernaut".
            finalEnemyList.Sort((objX, objY) =>
                {
                    var classX = objX is GameObjectClass ? (objX as GameObjectClass).Displayname : (objX as CharacterClass).DisplayName;
                    var classY = objY is GameObjectClass ? (objY as GameObjectClass).Displayname : (objY as CharacterClass).DisplayName;
                    return string.Compare(classX, classY);
                });

            return finalEnemyList;
        }
    }
}
