// Stand-in for the MoreShopItems mod (not the real mod): it adds shelves to the shop on its own, so the pack's shop
// expansion must stand down while it is installed. The pack only looks for it in the plug-in table.
using BepInEx;

namespace MoreShopItems
{
    [BepInPlugin("Jettcodey.MoreShopItems", "MoreShopItems", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
