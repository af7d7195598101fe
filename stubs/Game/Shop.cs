// Stand-in for the game's shop and item-economy classes (Assembly-CSharp, not the real game): items and
// their prices, the shop stock, price labels, the truck's charging station and extraction points.
// Plain bodies; GetValue, WorldSpaceUIValue.Show and the charging station keep the IL shapes the pack's
// repairs look for.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;

[Serializable]
public partial class Value { public float valueMin, valueMax; }

public partial class Item : ScriptableObject
{
    public string itemName;
    public bool disabled, maxPurchase;
    public int maxAmount = 1, maxAmountInShop = 1;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public Value value = new Value();
    public PrefabRef prefab;
    public LocalizedAsset itemNameLocalized;
}

public partial class ItemAttributes : MonoBehaviour
{
    public Item item;
    public int value;
    public bool shopItem, disableUI;
    public SemiFunc.itemType itemType;
    public string promptName, cachedItemName;
    public Vector3 costOffset;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;
    public float showInfoTimer;

    void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); photonView = GetComponent<PhotonView>(); }

    void Start()
    {
        if (item == null) return;
        itemType = item.itemType;
        RefreshLocalizations();
        if (SemiFunc.RunIsShop()) { shopItem = true; GetValue(); }
    }

    public void RefreshLocalizations() => cachedItemName = item.itemNameLocalized != null ? item.itemNameLocalized.GetText() : item.itemName;

    // The host rolls the price from the item's value range and the shop multiplier, then shares it.
    public void GetValue()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        float multiplier = ShopManager.instance != null ? ShopManager.instance.itemValueMultiplier : 1f;
        float price = UnityEngine.Random.Range(item.value.valueMin, item.value.valueMax) * multiplier;
        value = (int)Mathf.Max(1f, Mathf.Ceil(price));
        if (SemiFunc.IsMultiplayer()) photonView.RPC("GetValueRPC", RpcTarget.Others, value);
    }

    [PunRPC]
    public void GetValueRPC(int _value) => value = _value;

    public void ValueDiscount(float _multiplier, int _minimum) => value = Mathf.Max(_minimum, Mathf.RoundToInt(value * _multiplier));

    public void ShowingInfo() { showInfoTimer = 0.1f; promptName = cachedItemName; }
}

public partial class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
}

public partial class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int totalCurrency, itemSpawnTargetAmount = 8, itemUpgradesAmount = 3, itemHealthPacksAmount = 3, itemConsumablesAmount = 3;
    public float itemValueMultiplier = 1f;
    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();
    public List<Item> potentialItemConsumables = new List<Item>();
    public List<Item> potentialItemHealthPacks = new List<Item>();
    public Dictionary<SemiFunc.itemSecretShopType, List<Item>> potentialSecretItems = new Dictionary<SemiFunc.itemSecretShopType, List<Item>>();
    void Awake() => instance = this;

    // Gathers the stock, then the host fills each item volume with an item that fits it.
    public void ShopInitialize()
    {
        if (!SemiFunc.RunIsShop()) return;
        totalCurrency = SemiFunc.StatGetRunCurrency();
        GetAllItemsFromStatsManager();
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var pool = potentialItems.Take(itemSpawnTargetAmount).Concat(potentialItemUpgrades.Take(itemUpgradesAmount))
            .Concat(potentialItemHealthPacks.Take(itemHealthPacksAmount)).Concat(potentialItemConsumables.Take(itemConsumablesAmount)).ToList();
        var spawns = new List<PunManager.ItemSpawn>();
        foreach (var volume in FindObjectsByType<ItemVolume>(FindObjectsSortMode.None))
        {
            var item = pool.FirstOrDefault(candidate => candidate.itemVolume == volume.itemVolume);
            if (item == null) continue;
            pool.Remove(item);
            spawns.Add(new PunManager.ItemSpawn { item = item, volume = volume });
        }
        PunManager.instance.ShopPopulateItemVolumes(spawns);
    }
}

public partial class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<PhysGrabObject> powerCrystals = new List<PhysGrabObject>();
    public List<Item> purchasedItems = new List<Item>();
    void Awake() => instance = this;

    // Every bought item goes into the truck, up to the item's own limit.
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
            for (int i = Mathf.Min(StatsManager.instance.GetItemPurchased(item), item.maxAmount); i > 0; i--) purchasedItems.Add(item);
    }
}

public partial class WorldSpaceUIChild : MonoBehaviour
{
    public Vector3 worldPosition, positionOffset;
    public RectTransform myRect;
    void Awake() => myRect = GetComponent<RectTransform>();
    // Places the element over its world position (an overlay without a camera keeps the world coordinates).
    public void SetPosition() { if (myRect != null) myRect.position = worldPosition + positionOffset; }
}

public partial class WorldSpaceUIValue : WorldSpaceUIChild
{
    public static WorldSpaceUIValue instance;
    public TextMeshProUGUI text;
    public Vector3 scale = Vector3.one;
    public Color colorValue = Color.green, colorCost = Color.red;
    public float textSizeValue = 30f, textSizeCost = 30f, showTimer;
    public PhysGrabObject currentPhysGrabObject;
    public int value;
    void Start() { instance = this; text = GetComponent<TextMeshProUGUI>(); }

    // Shows a value (or a shop cost) over a grabbable object for a moment.
    public void Show(PhysGrabObject _grabObject, int _value, bool _cost, Vector3 _offset)
    {
        currentPhysGrabObject = _grabObject;
        value = _value;
        positionOffset = _offset;
        showTimer = 0.1f;
        text.text = (_cost ? "-$" : "$") + SemiFunc.DollarGetString(_value) + "K";
        text.color = _cost ? colorCost : colorValue;
        text.fontSize = _cost ? textSizeCost : textSizeValue;
    }
}

public partial class ShopIncreaseUI : MonoBehaviour
{
    public static ShopIncreaseUI instance;
    public int shownAmount;
    public float shownTimer;
    void Awake() => instance = this;
    /// <summary>
    /// In this stub ShowIncrease only records the amount and the time in fields and nothing appears
    /// on screen, while the game's shop UI displays the increase.
    /// </summary>
    public void ShowIncrease(int _amount, float _time) { shownAmount = _amount; shownTimer = _time; }
}

public partial class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;
    public int currency;
    void Awake() => instance = this;
    /// <summary>
    /// In this stub FetchCurrency only copies the run currency into a field and no text is updated,
    /// while the game's currency UI shows the amount.
    /// </summary>
    public void FetchCurrency() => currency = SemiFunc.StatGetRunCurrency();
}

public partial class MissionUI : MonoBehaviour
{
    public static MissionUI instance;
    public string messageText;
    public Color messageColor, messageFlashColor;
    public float messageTimer;
    void Awake() => instance = this;
    /// <summary>
    /// In this stub MissionText only records its arguments in fields and nothing is drawn or
    /// flashed, while the game's mission UI shows the message on screen.
    /// </summary>
    public void MissionText(string _text, Color _color, Color _flashColor, float _time) { messageText = _text; messageColor = _color; messageFlashColor = _flashColor; messageTimer = _time; }
}

public partial class ExtractionPoint : MonoBehaviour
{
    public Light spotlight1, spotlight2;
    public Transform spotlightHead1, spotlightHead2;
    public Light emojiLight;
    public TMP_Text emojiScreen, haulGoalScreen;
    public Sound soundAlarm = new Sound(), soundAlarmGlobal = new Sound();
    public int haulGoal;
    public float stateTimer;

    // The warning state flashes the spotlights and sounds the alarm.
    public void StateWarning()
    {
        stateTimer -= Time.deltaTime;
        spotlight1.intensity = spotlight2.intensity = stateTimer % 0.5f < 0.25f ? 4f : 0f;
        emojiLight.enabled = true;
        soundAlarm.Play(transform.position);
    }

    public void UpdateHaulTextShop() => haulGoalScreen.text = "$" + SemiFunc.DollarGetString(SemiFunc.StatGetRunCurrency()) + "K";
}

public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public ExtractionPoint extractionPointCurrent;
    void Awake() => instance = this;
}

// The truck's charging station: one crystal decoration per charge the team has bought.
public partial class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    public Item item;
    public Transform crystalCylinder;
    public List<Transform> crystals = new List<Transform>();
    public int chargeTotal, energyPerCrystal = 10, maxCrystals = 10, chargeInt;
    public float chargeFloat;
    public PhotonView photonView;
    void Awake() { instance = this; photonView = GetComponent<PhotonView>(); }

    void Start()
    {
        chargeInt = Mathf.Min(StatsManager.instance.GetItemPurchased(item), maxCrystals);
        chargeTotal = StatsManager.instance.runStats.TryGetValue("chargingStationChargeTotal", out int total) ? total : chargeInt * energyPerCrystal;
        chargeFloat = chargeTotal / 100f;
        while (crystals.Count > maxCrystals)
        {
            Destroy(crystals[crystals.Count - 1].gameObject);
            crystals.RemoveAt(crystals.Count - 1);
        }
        while (crystals.Count > chargeInt)
        {
            Destroy(crystals[crystals.Count - 1].gameObject);
            crystals.RemoveAt(crystals.Count - 1);
        }
    }

    // One stored charge was used up: its decoration goes.
    [PunRPC]
    public void ChargingStationCrystalBrokenRPC()
    {
        if (crystals.Count == 0) return;
        Transform crystal = crystals[crystals.Count - 1];
        crystals.RemoveAt(crystals.Count - 1);
        Destroy(crystal.gameObject);
        chargeInt = Mathf.Max(0, chargeInt - 1);
    }
}
