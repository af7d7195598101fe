// Stand-in for SLRUpgradePack's Heart of Gold manager (not the real mod): on start it tells every player to make their
// own copy active, through a PhotonView that the mod never registers, so in multiplayer the message has view ID 0
// and fails.
using Photon.Pun;
using UnityEngine;

namespace SLRUpgradePack.UpgradeManagers
{
    public class GoldenHeart : MonoBehaviour
    {
        public PhotonView photonView;
        public bool active;

        void Awake() => photonView = GetComponent<PhotonView>();

        void Start() => CreateOnlyMe();

        public void CreateOnlyMe()
        {
            if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(CreateOnlyMeRPC), RpcTarget.AllBuffered);
            else CreateOnlyMeRPC();
        }

        [PunRPC]
        void CreateOnlyMeRPC() => active = true;
    }
}
