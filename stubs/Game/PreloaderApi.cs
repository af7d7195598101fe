// Stand-in for the game's current API that older mods' calls are rewritten to (Assembly-CSharp, not the real game):
// the overloads with their optional parameters and defaults, the renamed and retyped members, and the shop loops
// whose shape the preloader and the pack's transpilers check. The old signatures are in stubs/legacy/Game; where a
// member kept its name but changed its type, the current one is left out of that compile-only build (LEGACY_API).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public partial class InputManager
{
    public bool KeyDown(InputKey _key, bool _unfiltered = false) => inputActions.TryGetValue(_key, out var action) && action.WasPressedThisFrame();
    public bool KeyUp(InputKey _key, bool _unfiltered = false) => inputActions.TryGetValue(_key, out var action) && action.WasReleasedThisFrame();
    public bool KeyHold(InputKey _key, bool _unfiltered = false) => inputActions.TryGetValue(_key, out var action) && action.IsPressed();
#if !LEGACY_API
    public void InputDisplayReplaceTags(string _text, string _tagPrefix, string _tagSuffix) { SemiFunc.InputDisplayReplaceTags(_text, _tagPrefix, _tagSuffix); }
#endif
}

public partial class SemiFunc
{
    /// <summary>Replaces each input tag such as [interact] with its bound key, wrapped in the prefix and suffix.</summary>
    public static string InputDisplayReplaceTags(string _text, string _tagPrefix, string _tagSuffix)
    {
        var input = InputManager.instance;
        if (input == null || _text == null) return _text;
        foreach (var tag in input.tagDictionary)
        {
            if (!_text.Contains(tag.Key) || !input.inputActions.TryGetValue(tag.Value, out var action) || action.bindings.Count == 0) continue;
            string path = action.bindings[0].effectivePath;
            _text = _text.Replace(tag.Key, _tagPrefix + path.Substring(path.LastIndexOf('/') + 1).ToUpperInvariant() + _tagSuffix);
        }
        return _text;
    }
}

public partial class ChatManager : MonoBehaviour
{
    public enum PossessChatID { None }
    public string chatMessage = "";

    /// <summary>Makes the local avatar say <paramref name="_message"/>.</summary>
    public void PossessChat(PossessChatID _id, string _message, float _typingSpeed, Color _color, float _delay, bool _sendInTaxmanChat, int _messagePrio, UnityEvent _eventAfterMessage, string _voice = null)
    {
        chatMessage = _message;
        _eventAfterMessage?.Invoke();
    }
}

public partial class PlayerHealth
{
    public void Hurt(int _damage, bool _savingGrace, int _enemyIndex, bool _silent = false) => health = Mathf.Max(0, health - _damage);
    public void HurtOther(int _damage, Vector3 _hurtPosition, bool _savingGrace, int _enemyIndex, bool _silent = false) => Hurt(_damage, _savingGrace, _enemyIndex, _silent);
}

public partial class PlayerController
{
    public float overrideSpeedMultiplier = 1f, overrideSpeedTimer;
    public void OverrideSpeed(float _speedMulti, float _time, float _fade = -1f) { overrideSpeedMultiplier = _speedMulti; overrideSpeedTimer = _time; }
}

public partial class PostProcessing : MonoBehaviour
{
    public Color vignetteColor = Color.black;
    public float vignetteIntensity;
    public void VignetteOverride(Color _color, float _intensity, float _smoothness, float _speedIn, float _speedOut, float _time, GameObject _obj, int _priority = 999)
    {
        vignetteColor = _color;
        vignetteIntensity = _intensity;
    }
}

public partial class PlayerVoiceChat
{
    public float pitchMultiplier = 1f;
    public void OverridePitch(float _multiplier, float _timeIn, float _timeOut, float _overrideTime, float _oscillateAmount = 0f, float _oscillateSpeed = 0f) => pitchMultiplier = _multiplier;
}

public partial class ParticlePrefabExplosion : MonoBehaviour
{
    public float explosionSize;
    public int explosionDamage, explosionDamageEnemy;
}

public partial class ParticleScriptExplosion : MonoBehaviour
{
    public ParticlePrefabExplosion Spawn(Vector3 _position, float _size, int _damage, int _enemyDamage, float _forceMulti, bool _onlyParticleEffect, bool _disableSound, float _shakeMulti, GameObject _source = null)
    {
        var explosion = new GameObject("Explosion").AddComponent<ParticlePrefabExplosion>();
        explosion.transform.position = _position;
        explosion.explosionSize = _size;
        explosion.explosionDamage = _damage;
        explosion.explosionDamageEnemy = _enemyDamage;
        return explosion;
    }
}

public partial class PhysGrabObjectImpactDetector
{
    public void DestroyObject(bool _effects, bool _notify = true) => Destroy(gameObject);
}

public partial class Sound
{
    public void PlayLoop(bool _playing, float _fadeInSpeed, float _fadeOutSpeed, float _pitchMultiplier, float _volumeMultiplier = 1f)
    {
        if (Sounds.Length == 0) return;
        if (Source == null) return;
        if (_playing && Source.clip == null) { Source.clip = Sounds[0]; Source.loop = true; Source.Play(); }
        Source.volume = _playing ? Volume * _volumeMultiplier : 0f;
        Source.pitch = Pitch * _pitchMultiplier;
    }
}

public partial class PlayerLocalCamera : MonoBehaviour { }

public partial class PlayerAvatar
{
    public PlayerLocalCamera localCamera;
}

public partial class PhysGrabber
{
    public bool isLocal, grabbed;
    public float grabDisableTimer;

    /// <summary>Lets go of the held object; the grabber can't grab again for <paramref name="_disableTimer"/> seconds.</summary>
    public void ReleaseObject(int _viewID, float _disableTimer = 0.1f)
    {
        if (!grabbed) return;
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabDisableTimer = _disableTimer;
    }

    [PunRPC]
    public void ReleaseObjectRPC(bool _physGrabEnded, float _disableTimer, int _releaseObjectViewID, int _grabRevision, PhotonMessageInfo _info = default)
    {
        if (isLocal) ReleaseObject(_releaseObjectViewID, _disableTimer);
    }
}

/// <summary>
/// A prefab by resource path: loaded on first use from its asset bundle when it has one, else from Resources, unless
/// it was set directly (as mods registering a prefab built at run time do).
/// </summary>
public partial class PrefabRef<T> where T : Object
{
    T _prefab;
    public AssetBundle Bundle { get; private set; }
    public string ResourcePath { get; set; } = "";
    /// <summary>The last part of the resource path.</summary>
    public string PrefabName => ResourcePath.Substring(ResourcePath.LastIndexOf('/') + 1);
    public T Prefab
    {
        get => _prefab != null ? _prefab : _prefab = Bundle != null ? Bundle.LoadAsset<T>(ResourcePath) : Resources.Load<T>(ResourcePath);
        set => _prefab = value;
    }
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
    public void SetPrefab(AssetBundle _bundle, string _resourcePath) { Bundle = _bundle; ResourcePath = _resourcePath; _prefab = null; }
}

public partial class PrefabRef : PrefabRef<GameObject> { }

public partial class LevelValuables : ScriptableObject
{
#if !LEGACY_API
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(), big = new List<PrefabRef>(),
        wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
#endif
}

public partial class UpgradeStand : MonoBehaviour
{
    /// <summary>
    /// Picks the upgrade of a type for the stand, weighted toward the cheapest at the shop's prices; the excluded one
    /// and those over the budget are never picked.
    /// </summary>
    public Item GetWeightedUpgradeExcluding(IEnumerable<Item> _items, SemiFunc.itemType _type, Item _excluded, float _budget)
    {
        Item picked = null;
        float best = 0f;
        foreach (Item item in _items)
        {
            if (item.itemType != _type) continue;
            if (item == _excluded) continue;
            float price = item.value.valueMin * ShopManager.instance.itemValueMultiplier;
            if (price > _budget) continue;
            float weight = 1f / Mathf.Max(1f, price);
            if (weight > best) { best = weight; picked = item; }
        }
        return picked;
    }
}

public partial class ShopManager
{
    /// <summary>
    /// Gathers the shop's candidates from every known item: each enabled item up to its shop limit; three in four of
    /// the items the team cannot afford are left out.
    /// </summary>
    public void GetAllItemsFromStatsManager()
    {
        if (SemiFunc.IsNotMasterClient()) return;
        potentialItems.Clear(); potentialItemConsumables.Clear(); potentialItemUpgrades.Clear(); potentialItemHealthPacks.Clear();
        potentialSecretItems.Clear();
        IEnumerable<Item> items = StatsManager.instance.itemDictionary.Values;
        foreach (Item item in items)
        {
            if (item.disabled) continue;
            float price = item.value.valueMin * itemValueMultiplier;
            if (price > totalCurrency && Random.Range(0, 4) != 0) continue;
            for (int copy = 0; copy < item.maxAmountInShop; copy++)
            {
                if (item.itemSecretShopType != SemiFunc.itemSecretShopType.NotSecret)
                {
                    if (!potentialSecretItems.TryGetValue(item.itemSecretShopType, out List<Item> secret))
                        potentialSecretItems.Add(item.itemSecretShopType, secret = new List<Item>());
                    secret.Add(item);
                }
                else if (item.itemType == SemiFunc.itemType.item_upgrade || item.itemType == SemiFunc.itemType.player_upgrade) potentialItemUpgrades.Add(item);
                else if (item.itemType == SemiFunc.itemType.healthPack) potentialItemHealthPacks.Add(item);
                else if (item.itemType == SemiFunc.itemType.power_crystal) potentialItemConsumables.Add(item);
                else potentialItems.Add(item);
            }
        }
    }
}
