// Stand-in for the game's player and enemy classes (Assembly-CSharp, not the real game): the avatar, its
// health, controller, voice and grabber, and the enemy director with its enemies. Plain bodies.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public string playerName, steamID;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        physGrabber = GetComponentInChildren<PhysGrabber>(true);
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Add(this);
    }
}

// The class and PlayerAvatar.localCamera are in PreloaderApi.cs; the camera transform, with any override, is here.
public partial class PlayerLocalCamera
{
    public Transform overrideTransform;
    public Transform GetOverrideTransform() => overrideTransform != null ? overrideTransform : transform;
}

public partial class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public void HealOther(int _healAmount, bool _effect) => health = Mathf.Min(maxHealth, health + _healAmount);
}

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public GameObject cameraGameObject, cameraGameObjectLocal;
    public float InputDisableTimer;
    void Awake() => instance = this;
    void Update() { if (InputDisableTimer > 0f) InputDisableTimer -= Time.deltaTime; }
}

public partial class PlayerVoiceChat : MonoBehaviour
{
    public AudioSource audioSource;
    void Start() => audioSource = GetComponent<AudioSource>();
}

public partial class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public PhysGrabObject grabbedPhysGrabObject;
    public Vector3 physGrabPointPullerPosition;
    public Transform physGrabPointPuller, overrideGrabPointTransform;
    public float grabDistance = 1f, physGrabForcesDisabledTimer, overrideGrabDistanceTimer;
    public bool climbGrab;
    public bool MountedVehicleGrab { get; set; }

    void Start() { playerAvatar = GetComponentInParent<PlayerAvatar>(); if (isLocal) instance = this; }

    void Update()
    {
        if (physGrabPointPuller != null) physGrabPointPullerPosition = physGrabPointPuller.position;
        if (overrideGrabDistanceTimer > 0f) overrideGrabDistanceTimer -= Time.deltaTime;
        if (physGrabForcesDisabledTimer > 0f) physGrabForcesDisabledTimer -= Time.deltaTime;
    }

    public void OverrideGrabDistance(float _distance) { grabDistance = _distance; overrideGrabDistanceTimer = 0.1f; }
    public bool ClimbGrabCursorActive() => climbGrab;

    // With a gamepad the held object is pulled to a point straight ahead of the camera.
    Vector3 GamepadGrabTargetGet(Transform _camera, Transform _grabbed) => _camera.position + _camera.forward * grabDistance;

    public void StartGrabbingPhysObject(RaycastHit _hit, PhysGrabObject _physGrabObject)
    {
        grabbedPhysGrabObject = _physGrabObject;
        grabbed = true;
        _physGrabObject.playerGrabbing.Add(this);
        _physGrabObject.grabbed = true;
        grabDistance = _hit.distance;
        _hit.collider.GetComponent<PhysGrabObjectCollider>().enabled = true;
    }
}

public partial class EnemyRigidbody : MonoBehaviour { }
public partial class EnemyStateStunned : MonoBehaviour { public float stunTimer; }
public partial class EnemyParent : MonoBehaviour { public LevelPoint firstSpawnPoint; }

public partial class Enemy : MonoBehaviour
{
    public EnemyRigidbody Rigidbody;
    public bool Stunned;
    public int health = 100, orbsDropped;
    public void Hurt(int _damage) => health -= _damage;
    // A killed enemy drops its valuable orb.
    public void OrbDrop() => orbsDropped++;
}

public partial class EnemyJump : MonoBehaviour { public Enemy enemy; }

public partial class EnemySetup : ScriptableObject { public List<PrefabRef> spawnObjects = new List<PrefabRef>(); }

public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>(), enemyListCurrent = new List<EnemySetup>();
    public int totalAmount;
    void Awake() => instance = this;

    // More enemies the further the run has come.
    public void AmountSetup()
    {
        enemyList.Clear();
        enemyListCurrent.Clear();
        totalAmount = 1 + (RunManager.instance != null ? RunManager.instance.levelsCompleted : 0);
        for (int i = 0; i < totalAmount; i++) PickEnemies(enemiesDifficulty1);
    }

    void PickEnemies(List<EnemySetup> _enemiesList)
    {
        EnemySetup picked = _enemiesList.Count > 0 ? _enemiesList[Random.Range(0, _enemiesList.Count)] : null;
        enemyListCurrent.Add(picked);
        enemyList.Add(picked);
    }

    // An enemy's first spawn point is the level point farthest from the truck.
    public void FirstSpawnPointAdd(EnemyParent _enemyParent)
    {
        Vector3 truck = LevelGenerator.Instance.LevelPathTruck.transform.position;
        _enemyParent.firstSpawnPoint = FindObjectsByType<LevelPoint>(FindObjectsSortMode.None)
            .OrderByDescending(point => Vector3.Distance(point.transform.position, truck)).FirstOrDefault();
    }
}
