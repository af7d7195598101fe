// Stand-in for the game's own core classes (Assembly-CSharp, not the real game): run and level state,
// shared helpers (SemiFunc), menus, lobby, input, save data and small shared types. Only the members the
// pack uses, with plain bodies; where a repair rewrites a method, the body keeps the shape it looks for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;

public partial class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker, mine, pocket_cart, tool, vehicle, cart_laser }
    public enum itemVolume { small, medium, large, large_wide, power_crystal, large_high, upgrade, healthPack, large_plus, vehicle }
    public enum itemSecretShopType { NotSecret, SecretSmall, SecretLarge }
    public enum Rarity { Common, Uncommon, Rare, UltraRare }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender == PhotonNetwork.MasterClient;

    static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;
    public static bool IsLevelArena(Level level) => level != null && RunManager.instance != null && level == RunManager.instance.levelArena;
    public static bool IsLevelShop(Level level) => level != null && RunManager.instance != null && level == RunManager.instance.levelShop;
    public static bool RunIsLevel(Level level) => level != null && RunManager.instance != null && RunManager.instance.levels.Contains(level);
    public static bool RunIsLevel() => RunIsLevel(Current);
    public static bool RunIsShop() => IsLevelShop(Current);
    public static bool RunIsArena() => IsLevelArena(Current);
    public static bool RunIsLobby() => Current != null && Current == RunManager.instance.levelLobby;

    public static string DollarGetString(int value) => value.ToString("N0", CultureInfo.InvariantCulture);
    public static int StatGetRunCurrency() => StatsManager.instance.runStats.TryGetValue("currency", out var money) ? money : 0;
    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;
    public static void UIFocusText(string message, Color color, Color flashColor, float time) => MissionUI.instance?.MissionText(message, color, flashColor, time);
    public static PhysicsMaterial PhysicMaterialPhysGrabObject() => GameManager.instance != null ? GameManager.instance.physicMaterialPhysGrabObject : null;

    public static bool InputDown(InputKey key) => InputManager.instance != null && InputManager.instance.KeyDown(key);
    public static List<PlayerAvatar> PlayerGetAll() => GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetAll().FirstOrDefault(player => player != null && player.isLocal);
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) => PlayerGetAll().FirstOrDefault(player => player != null && player.photonView != null && player.photonView.ViewID == id);
    public static string PlayerGetSteamID(PlayerAvatar player) => player != null ? player.steamID : null;
}

public partial class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool localTest;
    public PhysicsMaterial physicMaterialPhysGrabObject;
    void Awake() => instance = this;
}

public partial class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() => instance = this;
}

public partial class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
    public List<PrefabRef> ModulesNormal1 = new List<PrefabRef>(), ModulesNormal2 = new List<PrefabRef>(), ModulesNormal3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd1 = new List<PrefabRef>(), ModulesDeadEnd2 = new List<PrefabRef>(), ModulesDeadEnd3 = new List<PrefabRef>();
    public PrefabRef<Sprite> LoadingGraphic01 = new PrefabRef<Sprite>();
}

public partial class MultiplayerPool
{
    public Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
}

public partial class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Recording }
    public static RunManager instance;
    public Level levelCurrent, levelArena, levelShop, levelLobby, levelLobbyMenu;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;
    public Dictionary<string, UnityEngine.Object> singleplayerPool = new Dictionary<string, UnityEngine.Object>();
    public MultiplayerPool multiplayerPool = new MultiplayerPool();
    void Awake() => instance = this;

    // A loss on a normal level sends the run to the disposal arena; a loss in the arena ends the run.
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_levelFailed)
        {
            if (SemiFunc.IsLevelArena(levelCurrent))
            {
                ResetProgress();
                levelCurrent = SemiFunc.IsMultiplayer() ? levelLobbyMenu : levelLobby;
            }
            else SetArenaLevel();
        }
        if (_completedLevel && !SemiFunc.IsLevelArena(levelCurrent))
        {
            levelsCompleted++;
            levelCurrent = levelShop;
        }
    }

    public void ResetProgress() => levelsCompleted = 0;
    public void SetArenaLevel() => levelCurrent = levelArena;
}

public partial class LevelPoint : MonoBehaviour { public bool Truck; }
public partial class Module : MonoBehaviour { public bool ConnectingTop, ConnectingBottom, ConnectingLeft, ConnectingRight; }
public partial class RoomVolume : MonoBehaviour { public bool Truck, Extraction; }

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;
    public GameObject LevelParent;
    public LevelPoint LevelPathTruck;
    public bool Generated;
    public int EnemiesSpawnTarget;
    void Awake() => Instance = this;

    // Drops modules still marked as work in progress.
    public List<PrefabRef> FilterModulesWIP(List<PrefabRef> _list) => _list.Where(module => module != null && !module.ResourcePath.Contains("WIP")).ToList();

    // Loads the requested prefabs into the pool of this session kind, one per frame.
    public IEnumerator PrefabsLoad(string[] _paths, string[] _optional)
    {
        var run = RunManager.instance;
        foreach (string path in _paths ?? Array.Empty<string>())
        {
            if (!run.singleplayerPool.ContainsKey(path) && !run.multiplayerPool.ResourceCache.ContainsKey(path))
            {
                var prefab = Resources.Load<GameObject>(path);
                if (prefab == null) Debug.LogError("Level prefab not found: " + path);
                else if (SemiFunc.IsMultiplayer()) run.multiplayerPool.ResourceCache[path] = prefab;
                else run.singleplayerPool[path] = prefab;
            }
            yield return null;
        }
    }

    public void EnemySpawnObject(PrefabRef _enemy, Vector3 _position, EnemySetup _setup)
    {
        if (_enemy?.Prefab == null) return;
        EnemiesSpawnTarget++;
        Instantiate(_enemy.Prefab, _position, Quaternion.identity);
    }
}

public partial class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkPassword;
    public Dictionary<string, int> settingsValue = new Dictionary<string, int>();
    void Awake() => instance = this;
    public int SettingValueFetch(string _setting) => settingsValue.TryGetValue(_setting, out int value) ? value : 0;
}

public partial class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Lobby currentLobby;
    void Awake() => instance = this;
}

public enum MenuPageIndex { Main, Regions, Password, Saves, Lobby, Settings }

public partial class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPageIndex currentMenuPageIndex;
    void Awake() => instance = this;
    public void PageOpen(MenuPageIndex page) => currentMenuPageIndex = page;
}

public partial class MenuPageRegions : MonoBehaviour
{
    public enum Type { HostGame, PlayRandom }
    public Type type;
    public string pickedRegion;
    public bool prompting;
    // Shows the region list and waits for a pick; picking one goes on to the save selection.
    void Start() => prompting = true;
    public void PickRegion(string _region) { pickedRegion = _region; prompting = false; MenuManager.instance.PageOpen(MenuPageIndex.Saves); }
}

public partial class NetworkConnect : MonoBehaviour
{
    public bool passwordPrompted;

    // A private lobby asks for a password before it is created, unless none is wanted.
    public IEnumerator CreateLobby()
    {
        DataDirector.instance.networkPassword = null;
        bool prompt = DataDirector.instance.SettingValueFetch("HasPassword") == 1;
        if (prompt) MenuManager.instance.PageOpen(MenuPageIndex.Password);
        else DataDirector.instance.networkPassword = "";
        passwordPrompted = prompt;
        while (DataDirector.instance.networkPassword == null) yield return null;
        PhotonNetwork.CreateRoom("lobby");
    }
}

public partial class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool loading;
    void Awake() => instance = this;
    public void StartLoading() { loading = true; gameObject.SetActive(true); }
    public void StopLoading() { loading = false; gameObject.SetActive(false); }
    void OnDestroy() => loading = false;
}

public enum InputKey { Jump, Interact, Sprint, Crouch, CrouchToggle, Grab, Rotate, Push, Pull, Inventory1, Inventory2, Inventory3, Map, Menu, Chat, Tumble, PushToTalk }

public partial class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public Dictionary<InputKey, InputAction> inputActions = new Dictionary<InputKey, InputAction>();
    public Dictionary<InputKey, bool> inputToggleKeyboardMouse = new Dictionary<InputKey, bool>();
    public Dictionary<InputKey, bool> inputToggleGamepad = new Dictionary<InputKey, bool>();
    public Dictionary<string, InputKey> tagDictionary = new Dictionary<string, InputKey>();
    void Awake() { instance = this; InitializeInputs(); }
    void Start() => LoadKeyBindings(Application.persistentDataPath + "/keybindings.es3");

    public void InitializeInputs()
    {
        foreach (InputKey key in Enum.GetValues(typeof(InputKey)))
        {
            var action = new InputAction(key.ToString(), binding: "<Keyboard>/" + key.ToString().ToLowerInvariant());
            inputActions[key] = action;
            tagDictionary["[" + key.ToString().ToLowerInvariant() + "]"] = key;
            action.Enable();
        }
        inputToggleKeyboardMouse[InputKey.CrouchToggle] = false;
        inputToggleGamepad[InputKey.CrouchToggle] = false;
    }

    public void LoadKeyBindings(string _path)
    {
        if (!System.IO.File.Exists(_path)) return;
        foreach (string line in System.IO.File.ReadAllLines(_path))
        {
            string[] parts = line.Split('=');
            if (parts.Length == 2 && Enum.TryParse(parts[0], out InputKey key) && inputActions.TryGetValue(key, out var action))
                action.ApplyBindingOverride(parts[1]);
        }
    }
}

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public string folderPath = "Items";

    void Awake()
    {
        instance = this;
        dictionaryOfDictionaries["runStats"] = runStats;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
        dictionaryOfDictionaries["itemsPurchasedTotal"] = itemsPurchasedTotal;
    }

    public void LoadItemsFromFolder()
    {
        foreach (Item item in Resources.LoadAll<Item>(folderPath))
            if (item != null && !item.disabled) itemDictionary[item.name] = item;
    }
    public int GetItemPurchased(Item _item) => itemsPurchased.TryGetValue(_item.name, out int count) ? count : 0;
    public void SetItemPurchase(Item _item, int _value) => itemsPurchased[_item.name] = _value;
}

public partial class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public PhotonView photonView;
    public struct ItemSpawn { public Item item; public ItemVolume volume; }
    void Awake() { instance = this; photonView = GetComponent<PhotonView>(); }

    public void SetRunStatSet(string _statName, int _value)
    {
        StatsManager.instance.runStats[_statName] = _value;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(SetRunStatRPC), RpcTarget.Others, _statName, _value);
    }

    [PunRPC]
    public void SetRunStatRPC(string _statName, int _value, PhotonMessageInfo _info = default)
    {
        if (SemiFunc.MasterOnlyRPC(_info)) StatsManager.instance.runStats[_statName] = _value;
    }

    // Fills the shop's item volumes: each spawn puts one item on its volume.
    public void ShopPopulateItemVolumes(List<ItemSpawn> _spawns)
    {
        foreach (var spawn in _spawns) SpawnShopItem(spawn.volume, new List<Item> { spawn.item });
    }

    public void SpawnShopItem(ItemVolume _volume, List<Item> _items)
    {
        var item = _items.FirstOrDefault(candidate => candidate != null && candidate.itemVolume == _volume.itemVolume);
        if (item?.prefab?.Prefab == null) return;
        var spawned = Instantiate(item.prefab.Prefab, _volume.transform.position, _volume.transform.rotation);
        var attributes = spawned.GetComponent<ItemAttributes>();
        if (attributes != null) attributes.shopItem = true;
    }
}

public partial class CosmeticAsset : ScriptableObject
{
    public string assetName;
    public SemiFunc.Rarity rarity;
    public Color GetRarityColor() => rarity switch
    {
        SemiFunc.Rarity.Uncommon => Color.green,
        SemiFunc.Rarity.Rare => Color.blue,
        SemiFunc.Rarity.UltraRare => Color.magenta,
        _ => Color.white,
    };
}

public partial class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<int> cosmeticTokens = new List<int>();
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    public List<CosmeticAsset> cosmeticsUnlocked = new List<CosmeticAsset>();
    void Awake() => instance = this;

    public CosmeticAsset CosmeticLockedGet(SemiFunc.Rarity _rarity) => cosmeticAssets.FirstOrDefault(asset => asset != null && asset.rarity == _rarity && !cosmeticsUnlocked.Contains(asset));
    public bool CosmeticUnlock(CosmeticAsset _asset)
    {
        if (_asset == null || cosmeticsUnlocked.Contains(_asset)) return false;
        cosmeticsUnlocked.Add(_asset);
        return true;
    }
    public void CosmeticTokenRemove() { if (cosmeticTokens.Count > 0) cosmeticTokens.RemoveAt(cosmeticTokens.Count - 1); }
}

public partial class CosmeticShopMachine : MonoBehaviour
{
    public float stateTimer;
    void Update() { if (stateTimer > 0f) stateTimer -= Time.deltaTime; }

    // Spends the newest token on a locked cosmetic of its rarity; a token whose rarity is all owned is used up for nothing.
    public void Interact()
    {
        var meta = MetaManager.instance;
        if (stateTimer > 0f || meta == null || meta.cosmeticTokens.Count == 0) return;
        var cosmetic = meta.CosmeticLockedGet((SemiFunc.Rarity)meta.cosmeticTokens[meta.cosmeticTokens.Count - 1]);
        if (cosmetic != null) meta.CosmeticUnlock(cosmetic);
        meta.CosmeticTokenRemove();
        stateTimer = 2f;
    }
}

public partial class RenderTextureMain : MonoBehaviour
{
    public RenderTexture renderTexture;
    public List<Camera> cameras = new List<Camera>();

    // Resizes the main render target and points its cameras at it again.
    public void SetRenderTexture(int _width, int _height)
    {
        if (cameras.Any(camera => camera != null && camera.targetTexture == renderTexture))
            Debug.LogError("Releasing render texture that is set as Camera.targetTexture!");
        renderTexture.Release();
        renderTexture.width = _width;
        renderTexture.height = _height;
        foreach (var camera in cameras) camera.targetTexture = renderTexture;
    }
}

// Localized text asset; its string reference names a table, which may be empty.
public partial class LocalizedAsset : ScriptableObject
{
    public enum TableReferenceType { Empty, Guid, Name }
    public class TableRef { public TableReferenceType ReferenceType { get; set; } public string Name { get; set; } }
    public class StringRef { public TableRef TableReference { get; set; } = new TableRef(); public string Entry { get; set; } }
    public StringRef stringReference;
    public string fallback;
    public string GetText()
    {
        if (stringReference?.TableReference == null || stringReference.TableReference.ReferenceType == TableReferenceType.Empty)
            throw new ArgumentException("Empty Table Reference. Must contain a Guid or Table Collection Name");
        return stringReference.Entry ?? fallback;
    }
}

[Serializable]
public partial class Sound
{
    public AudioClip[] Sounds = Array.Empty<AudioClip>();
    public AudioSource Source;
    public float Volume = 0.5f, VolumeRandom, Pitch = 1f;

    // Plays one of the clips at a position as a one-shot source.
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds.Length == 0) return null;
        var source = new GameObject("Sound One Shot").AddComponent<AudioSource>();
        source.transform.position = position;
        source.clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        source.volume = Volume * volumeMultiplier;
        source.Play();
        return source;
    }
}

public partial class HingeAudio : ScriptableObject { public Sound moveLoop = new Sound(); }
