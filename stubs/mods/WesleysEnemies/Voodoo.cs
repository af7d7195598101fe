// Stand-in for Wesley's Enemies' Voodoo enemy (not the real mod): its AI, animation controller and cursed doll. When
// the game stuns Voodoo, its stun callback ends the stun at once and its stun state wakes it, so its lethal animation
// hit still lands; each appearance leaves another doll; a doll names whoever holds it as Voodoo's target, every time.
using Photon.Pun;
using UnityEngine;

namespace WesleysEnemies.AI
{
    public class Voodoo : MonoBehaviour
    {
        public enum State { Spawn, Idle, Roam, Investigate, Notice, Attack, Eliminate, Leave, Stun }
        public State CurrentState;
        public string TargetName;
        Enemy _enemy;
        EnemyStateStunned _enemyStateStunned;

        void Awake() { _enemy = GetComponent<Enemy>(); _enemyStateStunned = GetComponent<EnemyStateStunned>(); }
        void Update() { if (CurrentState == State.Stun || _enemy.Stunned) StateStun(); }

        // The game's stun reached Voodoo: it enters its stun state and clears the game's stun timer.
        public void OnStun()
        {
            CurrentState = State.Stun;
            _enemyStateStunned.stunTimer = 0f;
        }

        // The stun state ends as soon as no stun time is left. Not inlined into Update (as the game's runtime doesn't),
        // so a Harmony patch on it takes effect there too.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void StateStun()
        {
            if (_enemyStateStunned.stunTimer > 0f) return;
            _enemy.Stunned = false;
            CurrentState = State.Idle;
        }

        // On appearing, Voodoo leaves a cursed doll where it stands.
        public void SpawnVoodooItem() => SpawnNetworkPrefab("Voodoo Doll", transform.position, Quaternion.identity);

        GameObject SpawnNetworkPrefab(string _prefab, Vector3 _position, Quaternion _rotation)
        {
            var doll = new GameObject(_prefab);
            doll.transform.SetPositionAndRotation(_position, _rotation);
            return doll;
        }

        public void SetPlayerTarget(string _playerName) { TargetName = _playerName; CurrentState = State.Attack; }
    }

    public class VoodooAnimationController : MonoBehaviour
    {
        public Voodoo Controller;

        // Animation event of the attack: the target dies.
        public void EliminateTarget()
        {
            foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
                if (player.playerName == Controller.TargetName) player.playerHealth.health = 0;
        }
    }

    public class VoodooKiller : MonoBehaviour
    {
        public PhysGrabObject PhysGrabObject;
        bool _canAggroDoll = true;
        PlayerAvatar _playerTarget;
        float _targetCooldown;

        void Awake() => PhysGrabObject = GetComponent<PhysGrabObject>();
        void Update() { if (_targetCooldown > 0f) _targetCooldown -= Time.deltaTime; else if (PhysGrabObject.grabbed) SetTargetPlayer(); }

        // The doll marks whoever holds it.
        void SetTargetPlayer()
        {
            _playerTarget = PhysGrabObject.playerGrabbing[0].playerAvatar;
            GetComponent<PhotonView>().RPC(nameof(SetTargetPlayerRPC), RpcTarget.All, _playerTarget.playerName);
            _targetCooldown = 5f;
        }

        [PunRPC]
        void SetTargetPlayerRPC(string _playerName)
        {
            if (!_canAggroDoll) return;
            foreach (Voodoo voodoo in FindObjectsByType<Voodoo>(FindObjectsSortMode.None)) voodoo.SetPlayerTarget(_playerName);
        }
    }
}
