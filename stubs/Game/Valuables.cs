// Stand-in for the game's valuable, physics-object and trap classes (Assembly-CSharp, not the real game):
// the valuable director and volumes, grabbable bodies, impact detectors, hinges, breakable floors, the
// Halloween extraction tower and the trap scripts on valuables. Plain bodies; missing scene references
// fail here as they do in the game, which is what the pack's repairs guard against.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public partial class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
}

public partial class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public Value valuePreset = new Value();
    public float dollarValueOriginal, dollarValueCurrent;
    public bool dollarValueSet, discovered, committedToExtraction;

    void Start()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || dollarValueSet) return;
        dollarValueOriginal = Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax));
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }
}

public partial class ValuablePropSwitch : MonoBehaviour { }

public partial class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<PrefabRef> tinyValuables = new List<PrefabRef>(), smallValuables = new List<PrefabRef>(), mediumValuables = new List<PrefabRef>(),
        bigValuables = new List<PrefabRef>(), wideValuables = new List<PrefabRef>(), tallValuables = new List<PrefabRef>(), veryTallValuables = new List<PrefabRef>();
    public bool setupComplete;
    void Awake() => instance = this;
    void Start() { if (SemiFunc.IsMasterClientOrSingleplayer()) StartCoroutine(SetupHost()); }

    // Once the level is built, the host puts a valuable of the right size on each volume.
    public IEnumerator SetupHost()
    {
        while (!LevelGenerator.Instance.Generated) yield return null;
        foreach (var volume in FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
        {
            var list = ValuablesFor(volume.VolumeType);
            if (list.Count == 0) continue;
            SpawnValuable(list[Random.Range(0, list.Count)], volume);
            yield return null;
        }
        setupComplete = true;
    }

    List<PrefabRef> ValuablesFor(ValuableVolume.Type type) => type switch
    {
        ValuableVolume.Type.Tiny => tinyValuables,
        ValuableVolume.Type.Small => smallValuables,
        ValuableVolume.Type.Medium => mediumValuables,
        ValuableVolume.Type.Big => bigValuables,
        ValuableVolume.Type.Wide => wideValuables,
        ValuableVolume.Type.Tall => tallValuables,
        _ => veryTallValuables,
    };

    public ValuableObject SpawnValuable(PrefabRef _valuable, ValuableVolume _volume)
    {
        GameObject prefab = _valuable.Prefab;
        if (prefab == null) return null;
        // This stub always spawns the valuable with a local Instantiate, so other clients never
        // receive it, while the game spawns valuables as networked room objects when it is
        // multiplayer.
        GameObject spawned = Instantiate(prefab, _volume.transform.position, _volume.transform.rotation);
        return spawned.GetComponent<ValuableObject>();
    }
}

public partial class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed, grabbedLocal, hasNeverBeenGrabbed = true;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 centerPoint;
    public PhotonTransformView photonTransformView;
    public float overrideMaterialTimer;

    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        photonTransformView = GetComponent<PhotonTransformView>();
        centerPoint = transform.position;
    }

    void Update()
    {
        centerPoint = transform.position;
        grabbed = playerGrabbing.Count > 0;
        grabbedLocal = playerGrabbing.Any(grabber => grabber != null && grabber.isLocal);
        if (grabbed) hasNeverBeenGrabbed = false;
        OverrideTimersTick();
    }

    // A temporary physics-material override ends by putting the grab material back on the collider.
    void OverrideTimersTick()
    {
        if (overrideMaterialTimer <= 0f) return;
        overrideMaterialTimer -= Time.deltaTime;
        if (overrideMaterialTimer <= 0f) transform.GetComponent<Collider>().material = SemiFunc.PhysicMaterialPhysGrabObject();
    }

    public void Teleport(Vector3 _position, Quaternion _rotation)
    {
        transform.position = _position;
        transform.rotation = _rotation;
        centerPoint = _position;
    }

    public void DestroyPhysGrabObject() => Destroy(gameObject);
}

public partial class StaticGrabObject : MonoBehaviour { }
public partial class PhysGrabObjectCollider : MonoBehaviour { }
public partial class PhysAttribute : ScriptableObject { public float mass = 1f; }
public partial class PhysAudio : ScriptableObject { }

public partial class NotValuableObject : MonoBehaviour
{
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public int hits;
    void Start() { var body = GetComponent<Rigidbody>(); if (body != null) body.mass = physAttributePreset.mass; }
    public void Hit() => hits++;
}

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public NotValuableObject notValuableObject;
    public bool isNotValuable;
    public UnityEvent onAllImpacts = new UnityEvent(), onImpactLight = new UnityEvent(), onImpactMedium = new UnityEvent(), onImpactHeavy = new UnityEvent();
    void Start() { notValuableObject = GetComponent<NotValuableObject>(); isNotValuable = notValuableObject != null; }

    public void BreakLight() => Break(onImpactLight);
    public void BreakMedium() => Break(onImpactMedium);
    public void BreakHeavy() => Break(onImpactHeavy);

    void Break(UnityEvent impact)
    {
        if (isNotValuable) notValuableObject.Hit();
        onAllImpacts.Invoke();
        impact.Invoke();
    }
}

public partial class PhysGrabHinge : MonoBehaviour
{
    public HingeAudio hingeAudio;
    public float moveVolume;
    void Awake() => moveVolume = hingeAudio.moveLoop.Volume;
}

public partial class BreakableFloor : MonoBehaviour
{
    public List<PhysGrabObject> physGrabObjects = new List<PhysGrabObject>();
    public float strength = 10f;
    void Update() => PhysObjectLogic();

    // The floor gives way when the bodies resting on it are too heavy.
    void PhysObjectLogic()
    {
        float load = 0f;
        foreach (var body in physGrabObjects) load += body.rb.mass;
        if (load > strength) gameObject.SetActive(false);
    }
}

public partial class ExtractionHalloweenContact : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();
}

public partial class ExtractionHalloweenTower : MonoBehaviour
{
    public List<ExtractionHalloweenContact> heightContacts = new List<ExtractionHalloweenContact>();
    public float height;

    // The tower stands as high as its highest resting contact.
    void Update()
    {
        if (heightContacts.Count == 0) HeightContactsFind();
        height = 0f;
        foreach (var contact in heightContacts) height = Mathf.Max(height, contact.physGrabObject.centerPoint.y);
    }

    void HeightContactsFind() => heightContacts = FindObjectsByType<ExtractionHalloweenContact>(FindObjectsSortMode.None).ToList();
}

public partial class Trap : MonoBehaviour
{
    public bool trapStart, trapActive;
    public float trapTimer;
    public PhotonView photonView;
    void Awake() => photonView = GetComponent<PhotonView>();
    public virtual void Update() { if (trapActive) trapTimer += Time.deltaTime; }

    [PunRPC]
    public void TrapActivateSyncRPC(PhotonMessageInfo _info = default) { trapStart = true; trapActive = true; }
}

public partial class ToyMonkeyTrap : Trap
{
    public Transform head, leftArm, rightArm;
    public override void Update()
    {
        base.Update();
        if (trapStart) ToyMonkeyTrapActivated();
        if (trapActive) { head.Rotate(0f, 90f * Time.deltaTime, 0f); leftArm.Rotate(30f, 0f, 0f); rightArm.Rotate(-30f, 0f, 0f); }
    }
    public void ToyMonkeyTrapActivated() => trapStart = false;
}

public partial class IceSawValuable : Trap
{
    public Transform blade, meshTransform;
    void Start() => meshTransform.localScale = Vector3.one;
    public override void Update() { base.Update(); blade.Rotate(0f, 0f, 720f * Time.deltaTime); }
}

public partial class GrandfatherClockTrap : Trap
{
    public Transform pendulum;
    void Start() => pendulum.localEulerAngles = Vector3.zero;
    public override void Update() { base.Update(); pendulum.localEulerAngles = new Vector3(0f, 0f, Mathf.Sin(Time.time * 2f) * 20f); }
}

public partial class ValuableEgg : MonoBehaviour { public Transform armL, armR, legL, legR; void Start() { armL.localScale = armR.localScale = legL.localScale = legR.localScale = Vector3.one; } }
public partial class PhoneValuable : Trap { public Transform phoneMesh; void Start() => phoneMesh.localPosition = Vector3.zero; }
public partial class AnimalCrateTrap : Trap { public Transform Crate; void Start() => Crate.localPosition = Vector3.zero; }
public partial class BabyHeadValuable : MonoBehaviour { public Transform head; void Start() => head.localRotation = Quaternion.identity; }
public partial class BottleTrap : Trap { public Transform Bottle; void Start() => Bottle.localPosition = Vector3.zero; }
public partial class PropaneTankTrap : Trap { public Transform Tank; void Start() => Tank.localPosition = Vector3.zero; }
public partial class TrapTV : Trap { public Transform TVBackground; void Start() => TVBackground.gameObject.SetActive(false); }

public partial class MusicBoxTrap : Trap
{
    public Transform MusicBoxLid;
    public Sound MusicBoxMusic = new Sound();
    public void Start() => MusicBoxLid.localRotation = Quaternion.identity;
    public override void Update() { base.Update(); if (trapActive) MusicBoxMusic.PlayLoop(true, 2f, 2f, 1f, 1f); }
}

public partial class MoneyValuable : MonoBehaviour
{
    public ParticleSystem moneyBurst;
    public void MoneyBurst() => moneyBurst.Play();
}

public partial class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover, Reminder, Bad }
    public State state;
    public PhysGrabObject target;
    void Start() => state = State.Discover;
}
