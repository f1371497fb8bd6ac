/*
 * Defines the serializable save data for a player profile, which includes the profile's completion
 * flags and an ArtifactSave that tracks unlocked artifacts, characters and skins along with how
 * many artifacts have been spent.
 */
using System;
using System.Collections.Generic;

namespace Medusa
{
    [Serializable]
    public class Profile
    {
        public Profile()
        {
            ArtifactSave = new ArtifactSave();
        }
        public ArtifactSave ArtifactSave;
        public bool TutorialCompleted;
        public bool CampaignComplete;
        public bool RoguemodeComplete;
    }

    [Serializable]
    public class ArtifactSave
    {
        public ArtifactSave()
        {
            UnlockedArtifacts = new List<string>();
            UnlockedCharacters = new List<PlayerType>();
            UnlockedSkins = new List<string>();
        }

        /// <summary>
        /// Neither default list is read by the constructor, so a new ArtifactSave starts with empty
        /// unlock lists.
        /// </summary>
        internal List<PlayerType> DefaultUnlockedCharacters = new List<PlayerType>(new[] {PlayerType.Gunhead});

        internal List<string> DefaultUnlockedSkins = new List<string>(new[]
        {
            "suit_enforcer", "suit_enforcer_03", "suit_engineer", "suit_engineer_03", "gunhead", "gunhead_04",
            "suit_pyro", "suit_pyro_03", "suit_boxy", "suit_boxy_04", "suit_spy", "suit_spy_03", "suit_crab",
            "suit_crab_04"
        });

        /// <summary>
        /// Counts unspent artifacts; with 5 unlocked and 2 spent it returns 3, and it goes negative
        /// if SpentArtifacts exceeds the unlocked count.
        /// </summary>
        public int CurrentArtifactCount => UnlockedArtifacts.Count - SpentArtifacts;
        public List<string> UnlockedArtifacts = new List<string>();
        public int SpentArtifacts;
        public List<PlayerType> UnlockedCharacters = new List<PlayerType>();
        public List<string> UnlockedSkins = new List<string>();
    }

    [Serializable]
    public class SkinAtlas
    {
        public string Name;
        public string Atlas;
    }
}
