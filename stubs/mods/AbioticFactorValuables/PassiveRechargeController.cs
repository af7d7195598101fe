// Stand-in for AbioticFactorValuables' Energy Pistol recharge (not the real mod): the charge sound plays while the
// battery is not full. Every frame it sends the play or stop sound RPC to all players, whether or not anything changed.
using Photon.Pun;
using UnityEngine;

namespace AbioticFactorValuables.MiscScripts
{
    public class PassiveRechargeController : MonoBehaviour
    {
        public PhotonView photonView;
        public ItemBattery itemBattery;
        public bool chargeSoundPlaying;

        void Update()
        {
            if (itemBattery.batteryLife < 100f) photonView.RPC("PlayChargeSoundRPC", RpcTarget.All);
            else photonView.RPC("StopChargeSoundRPC", RpcTarget.All);
        }

        [PunRPC]
        void PlayChargeSoundRPC() => chargeSoundPlaying = true;

        [PunRPC]
        void StopChargeSoundRPC() => chargeSoundPlaying = false;
    }
}
