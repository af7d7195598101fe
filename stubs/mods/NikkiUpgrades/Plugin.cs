// Stand-in for Nikki's Upgrades mod (not the real mod): loads its asset bundle, which holds the Investor upgrade's
// networked manager, and registers that manager with REPOLib only while the local Investor upgrade is switched on.
using System.IO;
using BepInEx;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace NikkiUpgrades
{
    [BepInPlugin("NikkiUpgrades", "NikkisUpgrades", "1.0.0")]
    [BepInDependency("REPOLib")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            // The stand-in bundle reads nothing from the file, so the manager prefab is put in by hand.
            AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "nikkiupgrades_assets"));
            var manager = new GameObject("Investor Manager");
            manager.AddComponent<PhotonView>();
            manager.AddComponent<UpgradeManager.InvestorManager>();
            bundle.AddAsset("assets/nikkiupgrades/investor manager.prefab", manager);
            // Off here, as for a player who does not want the Investor in their shop; then no other player's
            // manager can be received either.
            if (Config.Bind("Upgrades", "Investor", false, "Offer the Investor upgrade.").Value)
                NetworkPrefabs.RegisterNetworkPrefab("investormanager", manager);
        }
    }
}

namespace NikkiUpgrades.UpgradeManager
{
    /// <summary>Pays out the Investor upgrade's interest; one per run, spawned over the network by the host.</summary>
    public class InvestorManager : MonoBehaviour { }
}
