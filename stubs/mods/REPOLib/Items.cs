// Stand-in for the REPOLib library mod (not the real library), its item API: mods register an item by its prefab's
// ItemAttributes; REPOLib queues it, then adds the queued items to the game's item dictionary when items are registered.
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static partial class Items
    {
        static readonly List<Item> Registered = new List<Item>();
        static readonly List<Item> _itemsToRegister = new List<Item>();

        public static IReadOnlyList<Item> RegisteredItems => Registered;

        public static void RegisterItem(ItemAttributes itemAttributes)
        {
            if (itemAttributes == null || itemAttributes.item == null || _itemsToRegister.Contains(itemAttributes.item) || Registered.Contains(itemAttributes.item)) return;
            _itemsToRegister.Add(itemAttributes.item);
        }

        public static void RegisterItems()
        {
            foreach (Item item in _itemsToRegister)
            {
                Registered.Add(item);
                if (StatsManager.instance != null) StatsManager.instance.itemDictionary[item.name] = item;
            }
            _itemsToRegister.Clear();
        }
    }
}
