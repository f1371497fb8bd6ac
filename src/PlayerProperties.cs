/*
 * Loadout for one player slot: the selected class and skin, four weapons with their ammo box
 * counts, an armor level and six item slots.
 */
using Microsoft.Xna.Framework;

namespace Medusa
{
    public class PlayerProperties
    {
        public int PlayerSlot;
        /// <summary>
        /// Defaults are backslash content paths; weapons start as "Items\none" and items as
        /// "Items\none_item", except the first item, which is a health pack.
        /// </summary>
        public string SelectedClassName = "Players\\Gunhead";
        public string Weapon1 = "Items\\none";
        public string Weapon2 = "Items\\none";
        public string Weapon3 = "Items\\none";
        public string Weapon4 = "Items\\none";
        public int ArmorLevel = 9;
        public int Weapon1AmmoBox = 1;
        public int Weapon2AmmoBox = 1;
        public int Weapon3AmmoBox = 1;
        public int Weapon4AmmoBox = 1;
        public string Item1 = "Items\\healthpack";
        public string Item2 = "Items\\none_item";
        public string Item3 = "Items\\none_item";
        public string Item4 = "Items\\none_item";
        public string Item5 = "Items\\none_item";
        public string Item6 = "Items\\none_item";
        public string SelectedSkinName;
        /// <summary>
        /// Not set here; only SelectedClassName has a default.
        /// </summary>
        internal CharacterClass SelectedClass;
    }
}
