// Stand-in for the game's item behaviours (Assembly-CSharp, not the real game): guns, melee weapons,
// batteries and their meters, hurt colliders, lights, health packs, carts and the uranium item. Plain
// bodies; the methods the pack's repairs transpile keep the IL shapes they look for, and the faults those
// repairs correct (null references, missing parts) happen here as in the game.
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

public partial class ItemGun : MonoBehaviour
{
    public GameObject bulletPrefab;
    public Transform gunMuzzle;
    public float distanceKeep = 0.8f, batteryDrain = 10f;
    public Vector3 aimTarget;
    public ItemBattery itemBattery;
    public PhysGrabObject physGrabObject;
    void Awake() { itemBattery = GetComponent<ItemBattery>(); physGrabObject = GetComponent<PhysGrabObject>(); }
    void Update() { if (physGrabObject != null && physGrabObject.grabbed) AimTargetUpdate(); }

    // A held gun aims where its holder pulls the grab point.
    void AimTargetUpdate()
    {
        if (physGrabObject.playerGrabbing.Count == 0) return;
        aimTarget = physGrabObject.playerGrabbing[0].physGrabPointPullerPosition;
    }

    [PunRPC]
    public void ShootRPC()
    {
        itemBattery.batteryLife -= batteryDrain;
        ShootBulletRPC(gunMuzzle.position, aimTarget);
    }

    [PunRPC]
    public void ShootBulletRPC(Vector3 _start, Vector3 _end)
    {
        GameObject bullet = Instantiate<GameObject>(bulletPrefab, _start, Quaternion.LookRotation(_end - _start));
        bullet.SetActive(true);
    }
}

public partial class ItemMelee : MonoBehaviour
{
    public float durabilityLoss = 5f;
    public ItemBattery itemBattery;
    public PhotonView photonView;
    public HurtCollider hurtCollider;
    void Start() { photonView = GetComponent<PhotonView>(); itemBattery = GetComponent<ItemBattery>(); hurtCollider = GetComponentInChildren<HurtCollider>(true); }

    [PunRPC]
    public void SwingHitRPC(bool _durabilityLoss)
    {
        if (_durabilityLoss) itemBattery.batteryLife -= durabilityLoss;
    }
}

public partial class ItemMeleeWhip : MonoBehaviour
{
    public ItemBattery itemBattery;
    public bool crackHitWindow;
    public float crackTimer;
    void Awake() => itemBattery = GetComponent<ItemBattery>();

    void CrackHitWindowStart() { crackHitWindow = true; crackTimer = 0.2f; }

    // Each crack that hits costs durability.
    void CrackDurabilityUse(int _hits, PlayerAvatar _player, float _loss)
    {
        if (_hits <= 0) return;
        itemBattery.batteryLife = Mathf.Max(0f, itemBattery.batteryLife - _loss);
        itemBattery.TriggerSmallBatteryDeduction();
    }
}

public partial class ItemRubberDuck : MonoBehaviour { }
public partial class ItemVehicle : MonoBehaviour { }
public partial class PowerCrystal : MonoBehaviour { }

public partial class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 6, batteryLifeInt = 6;
    public bool batteryActive, charging;
    public ItemAttributes itemAttributes;
    public PhysGrabObject physGrabObject;
    public BatteryVisualLogic batteryVisualLogic;
    public float smallDeductionTimer;

    void Awake() { itemAttributes = GetComponent<ItemAttributes>(); physGrabObject = GetComponent<PhysGrabObject>(); batteryVisualLogic = GetComponentInChildren<BatteryVisualLogic>(true); }

    void Update()
    {
        if (charging)
        {
            BatteryChargingVisuals();
            batteryVisualLogic.OverrideBatteryCharge(0.2f);
        }
        if (batteryLife <= 0f) batteryVisualLogic.OverrideBatteryOutWarning(0.2f);
        if (!SemiFunc.RunIsArena())
        {
            if (batteryVisualLogic.currentBars <= 1 && !SemiFunc.RunIsLobby()) batteryVisualLogic.OverrideChargeNeeded(0.2f, true);
            else batteryVisualLogic.OverrideChargeNeeded(0.2f, false);
        }
        batteryLifeInt = Mathf.Clamp(Mathf.CeilToInt(batteryLife / (100f / batteryBars)), 0, batteryBars);
        if (smallDeductionTimer > 0f) smallDeductionTimer -= Time.deltaTime;
    }

    void BatteryChargingVisuals() => batteryVisualLogic.BatteryBarsSet(batteryLifeInt);

    public void DrainContinuous(float _drainRate, float _deltaTime) => batteryLife = Mathf.Max(0f, batteryLife - _drainRate * _deltaTime);

    public void RemoveFullBar(int _bars)
    {
        batteryLifeInt = Mathf.Max(0, batteryLifeInt - _bars);
        batteryLife = batteryLifeInt * (100f / batteryBars);
        BatteryFullPercentChange(batteryLifeInt, false, true);
    }

    public void BatteryFullPercentChange(int _bars, bool _charge, bool _sync)
    {
        batteryLifeInt = _bars;
        if (batteryVisualLogic != null) batteryVisualLogic.BatteryBarsSet(_bars);
    }

    public void TriggerSmallBatteryDeduction() => smallDeductionTimer = 0.5f;
}

public partial class BatteryVisualLogic : MonoBehaviour
{
    public ItemBattery itemBattery;
    public bool inUI;
    public int currentBars;
    public float chargeTimer, outWarningTimer, chargeNeededTimer;
    public bool chargeNeeded;

    // The meter follows its battery; its scale is set back every frame.
    void Update()
    {
        if (itemBattery != null) currentBars = itemBattery.batteryLifeInt;
        transform.localScale = Vector3.one;
        chargeTimer -= Time.deltaTime;
        outWarningTimer -= Time.deltaTime;
        chargeNeededTimer -= Time.deltaTime;
    }

    public void BatteryBarsSet(int _bars) => currentBars = _bars;
    public void OverrideBatteryCharge(float _time) => chargeTimer = _time;
    public void OverrideBatteryOutWarning(float _time) => outWarningTimer = _time;
    public void OverrideChargeNeeded(float _time, bool _needed) { chargeNeededTimer = _time; chargeNeeded = _needed; }
}

public partial class HurtCollider : MonoBehaviour
{
    public int enemyDamage = 10, playerDamage = 10;
    public void EnemyHurt(Enemy _enemy) => _enemy.Hurt(enemyDamage);
    public void PlayerHurt(PlayerAvatar _player) => _player.playerHealth.HurtOther(playerDamage, transform.position, false, -1);
}

public partial class ParticlesOnDestroy : MonoBehaviour
{
    public ParticleSystem[] destroyParticles;

    // Detaches the break particles from the breaking item and plays them.
    public void DestroyParticles()
    {
        for (int i = 0; i < destroyParticles.Length; i++)
        {
            ParticleSystem particles = destroyParticles[i];
            particles.gameObject.transform.parent = null;
            particles.Play();
        }
    }
}

public partial class ItemLight : MonoBehaviour
{
    public Light itemLight;
    public List<MeshRenderer> meshRenderers = new List<MeshRenderer>();
    public AnimationCurve lightIntensityCurve;
    public float lightIntensityOriginal;
    public List<float> fresnelScaleOriginal = new List<float>();

    void Start()
    {
        lightIntensityOriginal = itemLight.intensity;
        foreach (var meshRenderer in meshRenderers) fresnelScaleOriginal.Add(meshRenderer.sharedMaterial.GetFloat("_FresnelScale"));
        itemLight.intensity = lightIntensityCurve.Evaluate(0f) * lightIntensityOriginal;
    }
}

public partial class PropLight : MonoBehaviour
{
    public Light lightComponent;
    public float originalIntensity;
    void Awake() { lightComponent = GetComponent<Light>(); if (lightComponent != null) originalIntensity = lightComponent.intensity; }
}

public partial class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID = -1;
}

public partial class InventorySpot : MonoBehaviour { }
public partial class ItemEquippable : MonoBehaviour { public InventorySpot equippedSpot; }

public partial class ItemHealthPack : MonoBehaviour
{
    public int healAmount = 25;
    public bool used;
    public MeshRenderer mesh;
    public Material material;
    public PropLight propLight;
    public ItemToggle itemToggle;
    public AnimationCurve lightCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
    public float lightTimer;

    public void Start()
    {
        material = mesh.material;
        propLight = GetComponentInChildren<PropLight>(true);
        itemToggle = GetComponent<ItemToggle>();
        itemToggle.playerTogglePhotonID = -1;
    }

    void Update() { if (used) LightLogic(); }

    // After use the pack's light and glow fade out.
    void LightLogic()
    {
        lightTimer += Time.deltaTime;
        propLight.lightComponent.intensity = lightCurve.Evaluate(lightTimer);
        propLight.originalIntensity = propLight.lightComponent.intensity;
        material.SetFloat("_EmissionStrength", lightCurve.Evaluate(lightTimer));
    }

    // The player who toggled the pack is healed by it.
    [PunRPC]
    public void UsedRPC()
    {
        if (used) return;
        used = true;
        var player = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        if (player != null && SemiFunc.IsMasterClientOrSingleplayer()) player.playerHealth.HealOther(healAmount, true);
    }

    void OnDestroy() => used = true;
}

public partial class ValueScreen : MonoBehaviour
{
    public TMP_Text text;
    public int valueCurrent;
    public void UpdateValue(int _value) { valueCurrent = _value; if (text != null) text.text = "$" + SemiFunc.DollarGetString(_value) + "K"; }
}

public partial class PhysGrabCart : MonoBehaviour
{
    public ValueScreen valueScreen;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public int haulCurrent;
    public LocalizedAsset localizedCartModeStrong, localizedCartModeWeak;
    public string cartModeStrongText = "Strong", cartModeWeakText = "Weak";

    void Start() => RefreshLocalizations();

    // Adds up the value of the valuables in the cart and shows it on the cart's screen.
    public void ObjectsInCart()
    {
        int total = 0;
        foreach (var body in itemsInCart)
        {
            var valuable = body != null ? body.GetComponent<ValuableObject>() : null;
            if (valuable != null) total += (int)valuable.dollarValueCurrent;
        }
        haulCurrent = total;
        valueScreen.UpdateValue(total);
    }

    public void RefreshLocalizations()
    {
        cartModeStrongText = Text(localizedCartModeStrong, "Strong");
        cartModeWeakText = Text(localizedCartModeWeak, "Weak");
    }

    static string Text(LocalizedAsset asset, string fallback)
    {
        if (asset == null) return fallback;
        try { return asset.GetText() ?? fallback; }
        catch (System.ArgumentException error) { Debug.LogError(error.Message); return fallback; }
    }
}

public partial class UraniumScript : MonoBehaviour
{
    public bool instant;
    public Sound uraniumSoundLoop = new Sound();
    public GameObject geigerLoopObject;
    public HurtCollider hurtCollider;
    public PhysGrabObject physGrabObject;
    ParticleSystem uraniumCloudParticles;

    void Start() { physGrabObject = GetComponent<PhysGrabObject>(); uraniumCloudParticles = GetComponentInChildren<ParticleSystem>(true); }

    public void Update()
    {
        uraniumSoundLoop.PlayLoop(physGrabObject.grabbed, 5f, 5f, 1f, 1f);
    }

    // Breaking the item releases a hurting cloud.
    public void Cloud()
    {
        hurtCollider.gameObject.SetActive(true);
        uraniumCloudParticles.Play();
    }
}
