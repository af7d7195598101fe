// Stand-in for the Minecraft Stronghold level mod (not the real mod): its firework trap and its food valuables make
// whoever holds them let go through the game's release RPC, sent with the three arguments of the older game. The
// current release also takes the grab revision, so no RPC method matches and the holder keeps the item in multiplayer.
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace MinecraftStrongholdLevel
{
    [BepInPlugin("MinecraftStrongholdLevel", "MinecraftStrongholdLevel", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

/// <summary>A firework that goes off in the player's hands.</summary>
public class FireworkTrap : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    /// <summary>After the blast every holder lets go.</summary>
    public void GrenadeReset()
    {
        int viewID = physGrabObject.GetComponent<PhotonView>().ViewID;
        foreach (PhysGrabber grabber in physGrabObject.playerGrabbing)
            grabber.GetComponent<PhotonView>().RPC("ReleaseObjectRPC", RpcTarget.All, false, 1f, viewID);
    }
}

namespace Minecraft_Stronghold_Scripts.StrongholdLevelAssets
{
    /// <summary>Food a full player can't eat: it is pushed out of their hands.</summary>
    public class FoodValuable : MonoBehaviour
    {
        public PhysGrabObject physGrabObject;

        [PunRPC]
        public void RejectRPC()
        {
            int viewID = physGrabObject.GetComponent<PhotonView>().ViewID;
            foreach (PhysGrabber grabber in physGrabObject.playerGrabbing)
                grabber.GetComponent<PhotonView>().RPC("ReleaseObjectRPC", RpcTarget.All, false, 1f, viewID);
        }
    }
}
