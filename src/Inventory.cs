/*
 * Holds an entity's items keyed by slot, a list of passive items and a link to another inventory.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace Medusa
{
    public class Inventory
    {
        public Entity Entity;
        public Dictionary<InventorySlot, InventoryItem> Items;

        public Inventory SourceInventory;

        public List<InventoryItem> PassiveItems;

        /// <summary>
        /// Both collections start empty, so callers can add to them at once; SourceInventory stays
        /// null.
        /// </summary>
        public Inventory(Entity entity)
        {
            this.Entity = entity;
            this.Items = new Dictionary<InventorySlot, InventoryItem>();
            this.PassiveItems = new List<InventoryItem>();
        }
    }
}
