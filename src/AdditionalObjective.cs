/*
 * Holds one optional mission goal, paid either in money or in an artifact, and builds its
 * player-facing text. ShortDescription and LongDescription each test the settings in the same
 * priority order: LoadoutMax, MaxArmor, NoStations, NoRepairKits, NoSystem, System, then the
 * remaining ObjectiveType cases. Only the first match is described. Each result is cached in
 * ShortDesc or LongDesc, so changing the settings after the first call does not change text
 * already built. System names are looked up in Classes.GameObjectClasses under a "System\\" prefix
 * and made plural by SystemShorterPluralName.
 */
#region

using System;

#endregion

namespace Medusa
{
    /// <summary>
    /// Public fields are the goal's settings. ShortDesc and LongDesc are lazily filled caches for
    /// the description methods.
    /// </summary>
    [Serializable]
    public class AdditionalObjective
    {
        /// <summary>
        /// Consulted only after every field-based check fails, so for example a positive LoadoutMax
        /// decides the text whatever this type is.
        /// </summary>
        public ObjectiveType ObjectiveType;
        /// <summary>
        /// Shown in thousands: Money 2.5 renders as "$2.5k" through default float formatting.
        /// </summary>
        public float Money;
        /// <summary>
        /// Looked up as "System\\" plus this name, so "X" resolves the class stored under
        /// "System\\X".
        /// </summary>
        public string System;
        /// <summary>
        /// Tested before System, so when both are non-empty the text describes keeping these
        /// systems, not destroying the others.
        /// </summary>
        public string NoSystem;
        /// <summary>
        /// Only a value above zero selects the hull-limit wording; zero or negative falls through
        /// to the next check.
        /// </summary>
        public int MaxArmor;
        /// <summary>
        /// Highest-priority setting: any value above zero selects the loadout-cost wording.
        /// </summary>
        public float LoadoutMax;
        public bool NoStations;
        /// <summary>
        /// Appears only in the KeepNumSystems wording.
        /// </summary>
        public int NumSystemsToKeep;
        /// <summary>
        /// Bombs and Shields get their own short wording; any other category shows its enum member
        /// name.
        /// </summary>
        public LoadoutCategory NoOfCategory;
        public float Chance = 1.0f;

        /// <summary>
        /// When true, Reward returns an empty string and LongDescription names ArtifactClass.Title
        /// instead of a money amount.
        /// </summary>
        public bool Artifact;
        public string ArtifactClassName;

        internal bool Complete;
        internal int KillCount;
        internal int SystemKillCount;

        internal bool CanBeComplete = true;


        /// <summary>
        /// Must be assigned before LongDescription is called for an artifact goal, or that call
        /// yields an empty string.
        /// </summary>
        internal ArtifactClass ArtifactClass;
        internal string ShortDesc;
        internal string LongDesc;

        public string DescriptionAndReward()
        {
            // For an artifact goal Reward is empty, so the result ends in " - ", e.g. "No Shields
            // - ".
            return ShortDescription() + " - " + Reward();
        }

        public string Reward()
        {
            if (Artifact)
            {
                return "";
            }
            return "$" + Money + "k";
        }

        public string ShortDescription()
        {
            // Builds the text only on the first call; later calls return the cached string even if
            // fields have changed.
            if (ShortDesc == null)
            {
                if (LoadoutMax > 0)
                {
                    ShortDesc = "Loadout Max $" + LoadoutMax + "k";
                }
                else if (MaxArmor > 0)
                {
                    ShortDesc = MaxArmor + " Max Hull";
                }
                else if (NoStations)
                {
                    ShortDesc = "No Supply Pods";
                }
                else if (ObjectiveType == ObjectiveType.NoRepairKits)
                {
                    ShortDesc = "Don't Use Repair Kits";
                }
                else if (!string.IsNullOrEmpty(NoSystem))
                {
                    // The name is built from the class found under "System\\" + NoSystem, e.g.
                    // "Keep Turrets".
                    ShortDesc = "Keep " + SystemShorterPluralName(Classes.GameObjectClasses["System\\" + NoSystem]);
                }
                else if (!string.IsNullOrEmpty(System))
                {
                    ShortDesc = "Destroy " + SystemShorterPluralName(Classes.GameObjectClasses["System\\" + System]);
                }
                else if (ObjectiveType == ObjectiveType.NoTrippedAlarms)
                {
                    ShortDesc = "Don't Trip Alarms";
                }
                else if (ObjectiveType == ObjectiveType.DestroyAllSystems)
                {
                    ShortDesc = "Destroy All Systems";
                }
                else if (ObjectiveType == ObjectiveType.KillJugs)
                {
                    // The count of 5 is fixed text; no field supplies it.
                    ShortDesc = "Kill 5 Juggernauts";
                }
                else if (ObjectiveType == ObjectiveType.KeepNumSystems)
                {
                    ShortDesc = "Keep " + NumSystemsToKeep + " Systems";
                }
                else if (ObjectiveType == ObjectiveType.NoWeaponClass)
                {
                    if (NoOfCategory == LoadoutCategory.Bombs)
                    {
                        ShortDesc = "No Grenades";
                    }
                    else if (NoOfCategory == LoadoutCategory.Shields)
                    {
                        ShortDesc = "No Shields";
                    }
                    else
                    {
                        // Uses the enum's ToString, so a category member named C becomes "No C
                        // Weapons".
                        ShortDesc = "No " + NoOfCategory + " Weapons";
                    }
                }
                else
                {
                    // Even this fallback is cached, so later calls skip the chain.
                    ShortDesc = "No objectives";
                }
            }

            return ShortDesc;
        }

        public string SystemShorterPluralName(GameObjectClass System)
        {
            string name = "";

            // For these eight types the display name is kept whole; every other type has " System"
            // stripped before pluralising.
            if (System.Type != GameObjectType.SYSTEM_HAZARD && System.Type != GameObjectType.SYSTEM_DRONEHEALTH
                && System.Type != GameObjectType.SYSTEM_ALARM && System.Type != GameObjectType.SYSTEM_SHUFFLE
                && System.Type != GameObjectType.SYSTEM_DOOR && System.Type != GameObjectType.SYSTEM_SENTRY
                && System.Type != GameObjectType.SYSTEM_SHIELD && System.Type != GameObjectType.SYSTEM_REPAIR)
            {
                // Example: a display name "Turret System" becomes "Turret" and then "Turrets".
                name = System.Displayname.Replace(" System", "");
            }
            else
            {
                name = System.Displayname;

            }

            // Pluralising is a plain appended "s", so irregular plurals need the replacement
            // below.
            name += "s";

            // Repairs the one irregular plural this method handles: "Factory" becomes "Factorys"
            // and then "Factories". Replace acts anywhere in the string.
            name = name.Replace("Factorys", "Factories");

            return name;

        }

        public string LongDescription()
        {
            if (LongDesc == null)
            {
                if (Artifact)
                {
                    // Returns without caching, so a later call made after ArtifactClass is set
                    // still builds the full text.
                    if (ArtifactClass == null)
                    {
                        return "";
                    }
                    // Same priority order as ShortDescription, so both texts describe the same
                    // condition.
                    if (LoadoutMax > 0)
                    {
                        LongDesc = "You will receive the " + ArtifactClass.Title +
                                   " artifact for keeping the cost of your loadout under $" + LoadoutMax + ".";
                    }
                    else if (MaxArmor > 0)
                    {
                        LongDesc = "You will receive the " + ArtifactClass.Title + " artifact if your hull is " +
                                   MaxArmor + " or less.";
                    }
                    else if (NoStations)
                    {
                        LongDesc = "You will receive the " + ArtifactClass.Title +
                                   " artifact for not using any health or ammo stations.";
                    }
                    else if (ObjectiveType == ObjectiveType.NoRepairKits)
                    {
                        LongDesc = "You will receive the " + ArtifactClass.Title +
                                   " artifact for not using any repair kits.";
                    }
                    else if (!string.IsNullOrEmpty(NoSystem))
                    {
                        // Uses the same NoSystem lookup and pluralising as the short text, wrapped
                        // in artifact wording.
                        LongDesc = "You will receive the " + ArtifactClass.Title + " artifact if you leave all " +
                                   SystemShorterPluralName(Classes.GameObjectClasses["System\\" + NoSystem]) + " intact.";
                    }
                    else if (!string.IsNullOrEmpty(System))
                    {
                        LongDesc = "You will receive the " + ArtifactClass.Title + " artifact if you destroy all " +
                                   SystemShorterPluralName(Classes.GameObjectClasses["System\\" + System]) + ".";
                    }

                    else if (ObjectiveType == ObjectiveType.NoTrippedAlarms)
                    {
                        LongDesc = "You will receive the " + ArtifactClass.Title +
                                   " artifact if you don't trip any alarms.";
                    }
                    else if (ObjectiveType == ObjectiveType.DestroyAllSystems)
                    {
                        LongDesc = "You will receive the " + ArtifactClass.Title +
                                   " artifact for destroying all of the systems.";
                    }
                    else if (ObjectiveType == ObjectiveType.KillJugs)
                    {
                        LongDesc = "You will receive a the " + ArtifactClass.Title +
                                   " artifact for killing 5 juggernauts.";
                    }
                    else if (ObjectiveType == ObjectiveType.KeepNumSystems)
                    {
                        LongDesc = "You will receive a the " + ArtifactClass.Title +
                                   " artifact for keeping " + NumSystemsToKeep + " systems intact.";
                    }
                    else if (ObjectiveType == ObjectiveType.NoWeaponClass)
                    {
                        // Unlike the short text, this wording does not special-case Bombs or
                        // Shields, so every category is shown as its enum name followed by
                        // "Weapons".
                        LongDesc = "You will receive the " + ArtifactClass.Title +
                                   " artifact for not equiping any " + NoOfCategory + " Weapons";
                    }
                    else
                    {
                        LongDesc = "No objectives";
                    }
                }
                else
                {
                    // Money goals mirror the artifact chain but quote the Money bonus in
                    // thousands.
                    if (LoadoutMax > 0)
                    {
                        // LoadoutMax is quoted here without the "k" suffix that ShortDescription
                        // adds.
                        LongDesc = "You will receive a bonus of $" + Money +
                                   "k for keeping the cost of your loadout under $" + LoadoutMax + ".";
                    }
                    else if (MaxArmor > 0)
                    {
                        LongDesc = "You will receive a bonus of $" + Money + "k if your hull is " + MaxArmor +
                                   " or less.";
                    }
                    else if (NoStations)
                    {
                        LongDesc = "You will receive a bonus of $" + Money +
                                   "k for not using any health or ammo stations.";
                    }
                    else if (ObjectiveType == ObjectiveType.NoRepairKits)
                    {
                        LongDesc = "You will receive a bonus of $" + Money + "k for not using any repair kits.";
                    }
                    else if (!string.IsNullOrEmpty(NoSystem))
                    {
                        LongDesc = "You will receive a bonus of $" + Money + "k if you leave all " +
                                   SystemShorterPluralName(Classes.GameObjectClasses["System\\" + NoSystem]) + " intact.";
                    }
                    else if (!string.IsNullOrEmpty(System))
                    {
                        LongDesc = "You will receive a bonus of $" + Money + "k if you destroy all " +
                                   SystemShorterPluralName(Classes.GameObjectClasses["System\\" + System]) + ".";
                    }

                    else if (ObjectiveType == ObjectiveType.NoTrippedAlarms)
                    {
                        LongDesc = "You will receive a bonus of $" + Money + "k if you don't trip any alarms.";
                    }
                    else if (ObjectiveType == ObjectiveType.DestroyAllSystems)
                    {
                        LongDesc = "You will receive a bonus of $" + Money + "k for destroying all of the systems.";
                    }
                    else if (ObjectiveType == ObjectiveType.KillJugs)
                    {
                        LongDesc = "You will receive a bonus of $" + Money + "k for killing 5 juggernauts.";
                    }
                    else if (ObjectiveType == ObjectiveType.KeepNumSystems)
                    {
                        LongDesc = "You will receive a bonus of $" + Money + "k for keeping " + NumSystemsToKeep +
                                   " systems intact.";
                    }
                    else if (ObjectiveType == ObjectiveType.NoWeaponClass)
                    {
                        LongDesc = "You will receive a bonus of $" + Money + "k for not equiping any " + NoOfCategory +
                                   " Weapons";
                    }
                    else
                    {
                        // This fallback returns without storing into LongDesc, so each call
                        // re-runs the whole chain.
                        return "No objectives";
                    }
                }
            }

            // Reached with LongDesc either freshly built or cached from an earlier call.
            return LongDesc;
        }
    }
}
