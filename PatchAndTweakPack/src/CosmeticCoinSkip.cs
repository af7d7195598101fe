using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack;

// A cosmetic token pressed into the shop's cosmetic machine unlocks the cosmetic at once,
// without the machine's reveal or its wait. A token whose rarity is already fully owned pays
// the game's usual shop money instead: the host pays directly, and other players publish a
// running count per rarity in their player properties, which the host polls and pays once.
// The host publishes whether the feature is on, together with a per-shop epoch. Each spend
// shows a short message, and only the messages queue.
internal sealed class CosmeticCoinSkip : MonoBehaviour
{
    private const string SettingKey = "DorbeRo.patchandtweakpack.cosmeticCoinSkip.v1";
    private const string CashKey = "DorbeRo.patchandtweakpack.cosmeticCoinCash.v1";
    private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
    private static Action<string> _log;
    private readonly Queue<Message> _messages = new();
    private readonly Dictionary<int, int[]> _paid = new();
    private readonly int[] _owedToMe = new int[CosmeticCoinSkipPolicy.Rarities];
    private static AccessTools.FieldRef<MetaManager, List<int>> Tokens;
    private static AccessTools.FieldRef<CosmeticShopMachine, float> Timer;
    private static AccessTools.FieldRef<RoundDirector, ExtractionPoint> Extraction;
    private static Action<ExtractionPoint> HaulText;
    private static Func<CosmeticAsset, Color> ColorOf;
    private static CosmeticCoinSkip _instance;

    // The run's completed level count, which changes with every shop; -1 outside a run.
    private static int Round => RunManager.instance != null ? RunManager.instance.levelsCompleted : -1;

    private object _room;
    private int _host;
    private int _round = -1;
    private int _myRound = -1;
    private int _unlocked;
    private int _paidOut;
    private string _epoch;
    private string _published;
    private string _myEpoch;
    private float _nextPoll;
    private float _nextMessage;
    private bool _effective;
    private bool _failed;

    // The host is the room's master client, or the only player in singleplayer.
    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer()
                                && (!SemiFunc.IsMultiplayer()
                                    || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient));

    internal static void Apply(Harmony harmony, GameObject owner, Action<string> log)
    {
        _log = log;
        _enabled = ModuleSettings.File.Bind("Cosmetic coin skip", "Enabled", true,
            "Host-controlled. Pressing a cosmetic token into the shop's cosmetic machine unlocks the cosmetic " +
            "straight away, with no reveal and no wait, and the machine stays free for everyone else. Press " +
            "again to spend the next token. Each unlock shows a short message, and only the messages queue. " +
            "A token whose cosmetics you already own pays the game's usual money through the host. Every " +
            "player using it needs this pack, and so does the host.");
        Tokens = AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticTokens");
        Timer = AccessTools.FieldRefAccess<CosmeticShopMachine, float>("stateTimer");
        Extraction = AccessTools.FieldRefAccess<RoundDirector, ExtractionPoint>("extractionPointCurrent");
        var haul = AccessTools.DeclaredMethod(typeof(ExtractionPoint), "UpdateHaulTextShop", Type.EmptyTypes);
        if (haul != null) HaulText = (Action<ExtractionPoint>)Delegate.CreateDelegate(typeof(Action<ExtractionPoint>), haul);
        var rarityColor = AccessTools.DeclaredMethod(typeof(CosmeticAsset), "GetRarityColor", Type.EmptyTypes);
        if (rarityColor?.ReturnType == typeof(Color)) ColorOf = (Func<CosmeticAsset, Color>)Delegate.CreateDelegate(typeof(Func<CosmeticAsset, Color>), rarityColor);
        var interact = AccessTools.DeclaredMethod(typeof(CosmeticShopMachine), "Interact", Type.EmptyTypes);
        var locked = AccessTools.DeclaredMethod(typeof(MetaManager), "CosmeticLockedGet", [typeof(SemiFunc.Rarity)]);
        if (interact == null || locked?.ReturnType != typeof(CosmeticAsset)) throw new MissingMethodException("CosmeticShopMachine", "Interact");
        harmony.Patch(interact, new(typeof(CosmeticCoinSkip), nameof(Spend)) { priority = Priority.First });
        _instance = owner.AddComponent<CosmeticCoinSkip>();
        log?.Invoke("Cosmetic coin skip ready (" + (_enabled.Value ? "on" : "off") + " here; the host decides): tokens unlock at once and only the messages queue.");
    }

    // Prefix on the machine's press: when a token can be spent here, spend it, set the
    // machine's timer and skip the machine's own handling. Otherwise, or on any error, the
    // machine runs as usual.
    private static bool Spend(CosmeticShopMachine __instance)
    {
        var plugin = _instance;
        if (plugin == null || !plugin._effective || plugin._failed || __instance == null) return true;
        try
        {
            if (!plugin.SpendOne()) return true;
            Timer(__instance) = CosmeticCoinSkipPolicy.Cooldown;
            return false;
        }
        catch (Exception error)
        {
            plugin.Fail(error);
            return true;
        }
    }

    // Spends the newest token: unlocks a locked cosmetic of its rarity, or pays the usual
    // money when that rarity is fully owned. False leaves the press to the machine.
    private bool SpendOne()
    {
        var meta = MetaManager.instance;
        var tokens = meta != null ? Tokens(meta) : null;
        if (tokens == null || tokens.Count == 0 || !SemiFunc.RunIsShop()) return false;
        var rarity = tokens[^1];
        if (rarity is < 0 or >= CosmeticCoinSkipPolicy.Rarities) return false;
        var cosmetic = meta.CosmeticLockedGet((SemiFunc.Rarity)rarity);
        if (cosmetic != null)
        {
            if (!meta.CosmeticUnlock(cosmetic)) return false;
            meta.CosmeticTokenRemove();
            _unlocked++;
            Say("Unlocked " + CosmeticCoinSkipPolicy.CosmeticName(cosmetic.assetName), ColorFor(cosmetic));
            return true;
        }

        var money = CosmeticCoinSkipPolicy.Currency(rarity);
        if (money <= 0) return false;
        if (Host) Pay(money);
        else if (!Request(rarity)) return false;
        ShopIncreaseUI.instance?.ShowIncrease(money, 3f);
        meta.CosmeticTokenRemove();
        Say(CosmeticCoinSkipPolicy.RarityName(rarity) + " token, all owned: +$" + money + "K", RarityColor(meta, rarity));
        return true;
    }

    // A message without a cosmetic takes the colour of the first cosmetic of that rarity.
    private static Color RarityColor(MetaManager meta, int rarity)
    {
        foreach (var asset in meta.cosmeticAssets)
            if (asset != null && (int)asset.rarity == rarity) return ColorFor(asset);
        return Color.white;
    }

    // GetRarityColor is bound by reflection; without it, or when it throws, the message is white.
    private static Color ColorFor(CosmeticAsset asset)
    {
        try { return ColorOf != null && asset != null ? ColorOf(asset) : Color.white; }
        catch { return Color.white; }
    }

    // A non-host player's claim: the running count of fully owned tokens per rarity for this
    // epoch and round, published in the player's properties for the host to pay.
    private bool Request(int rarity)
    {
        var local = PhotonNetwork.LocalPlayer;
        if (_epoch == null || local == null) return false;
        if (_myEpoch != _epoch || _myRound != Round)
        {
            _myEpoch = _epoch;
            _myRound = Round;
            Array.Clear(_owedToMe, 0, _owedToMe.Length);
        }
        if (_owedToMe[rarity] >= CosmeticCoinSkipPolicy.MaximumPerShop) return false;
        _owedToMe[rarity]++;
        if (local.SetCustomProperties(new Hashtable { [CashKey] = new object[] { 1, _epoch, Round, (int[])_owedToMe.Clone() } })) return true;
        _owedToMe[rarity]--;
        return false;
    }

    private void Pay(int amount)
    {
        if (amount <= 0) return;
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + amount);
        var point = RoundDirector.instance != null ? Extraction(RoundDirector.instance) : null;
        if (point != null) HaulText?.Invoke(point);
        CurrencyUI.instance?.FetchCurrency();
        _paidOut += amount;
    }

    private void Say(string text, Color color)
    {
        if (_messages.Count < 200) _messages.Enqueue(new Message { Text = text, Color = color });
    }

    private void Update()
    {
        try
        {
            Scope();
            if (Time.unscaledTime >= _nextPoll)
            {
                _nextPoll = Time.unscaledTime + 0.2f;
                Settings();
                if (_effective && Host && PhotonNetwork.InRoom && SemiFunc.RunIsShop()) Poll();
            }
            Show();
        }
        catch (Exception error) { Fail(error); }
    }

    private void Scope()
    {
        var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        var host = PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0;
        if (_room != room || _host != host || _round != Round)
        {
            if (_unlocked > 0 || _paidOut > 0) _log?.Invoke("Cosmetic coin skip: " + _unlocked + " unlocked" + (_paidOut > 0 ? ", $" + _paidOut + "K paid for owned sets" : "") + " in the last shop.");
            _room = room;
            _host = host;
            _round = Round;
            _unlocked = _paidOut = 0;
            _epoch = null;
            _published = null;
            _effective = false;
            _paid.Clear();
        }
        if (Host && _epoch == null) _epoch = Guid.NewGuid().ToString("N");
        if (!SemiFunc.RunIsShop() && _messages.Count > 0) _messages.Clear();
    }

    private void Settings()
    {
        if (!SemiFunc.IsMultiplayer())
        {
            _effective = _enabled.Value && !_failed;
            return;
        }
        _effective = false;
        if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null) return;
        if (Host)
        {
            _effective = _enabled.Value && !_failed;
            var key = _epoch + ":" + _effective;
            var local = PhotonNetwork.LocalPlayer;
            if (local != null && (_published != key || !local.CustomProperties.ContainsKey(SettingKey))
                && local.SetCustomProperties(new Hashtable { [SettingKey] = new object[] { 1, _epoch, _effective } }))
                _published = key;
        }
        else
        {
            var host = PhotonNetwork.MasterClient;
            if (host.CustomProperties.TryGetValue(SettingKey, out var raw) && raw is object[] { Length: 3 } value
                && value[0] is int version && version == 1 && value[1] is string epoch && epoch.Length == 32 && value[2] is bool on)
            {
                _epoch = epoch;
                _effective = on && !_failed;
            }
        }
    }

    private void Poll()
    {
        var read = 0;
        var owed = 0;
        foreach (var holder in PhotonNetwork.PlayerList)
        {
            if (read++ >= 64) break;
            if (holder == null || holder.IsLocal || !holder.CustomProperties.TryGetValue(CashKey, out var raw)) continue;
            if (raw is not object[] { Length: 4 } value || value[0] is not int version || version != 1 || value[1] as string != _epoch
                || value[2] is not int round || round != Round || value[3] is not int[] reported) continue;
            _paid.TryGetValue(holder.ActorNumber, out var paid);
            owed += CosmeticCoinSkipPolicy.Owed(reported, paid, out var remember);
            // Past 64 remembered players only those who left are forgotten; clearing all would pay the others again.
            if (_paid.Count > 64 && !_paid.ContainsKey(holder.ActorNumber))
                foreach (var gone in new List<int>(_paid.Keys)) if (Array.FindIndex(PhotonNetwork.PlayerList, p => p?.ActorNumber == gone) < 0) _paid.Remove(gone);
            _paid[holder.ActorNumber] = remember;
        }
        Pay(owed);
    }

    private void Show()
    {
        if (_messages.Count == 0 || Time.unscaledTime < _nextMessage || MissionUI.instance == null) return;
        var seconds = CosmeticCoinSkipPolicy.MessageSeconds(_messages.Count);
        var message = _messages.Dequeue();
        SemiFunc.UIFocusText(message.Text, message.Color, Color.white, seconds);
        _nextMessage = Time.unscaledTime + seconds + 0.1f;
    }

    private void Fail(Exception error)
    {
        if (_failed) return;
        _failed = true;
        _effective = false;
        _published = null;
        _log?.Invoke("Cosmetic coin skip stopped for this launch; the machine works as normal: " + error.GetBaseException().Message);
    }

    private void OnDestroy() { if (_instance == this) _instance = null; }

    private struct Message
    {
        internal string Text;
        internal Color Color;
    }
}

// The money and message rules, without the machine or the network.
internal static class CosmeticCoinSkipPolicy
{
    internal const int Rarities = 4;
    internal const int MaximumPerShop = 1000;
    internal const int MaximumPerPoll = 200;
    internal const float Cooldown = 0.15f;

    // What the machine pays for a token whose cosmetic is already owned: the vanilla table.
    internal static int Currency(int rarity) => rarity switch
    {
        (int)SemiFunc.Rarity.Common => 2,
        (int)SemiFunc.Rarity.Uncommon => 4,
        (int)SemiFunc.Rarity.Rare => 8,
        (int)SemiFunc.Rarity.UltraRare => 15,
        _ => 0
    };

    private static readonly string[] Names = ["Common", "Uncommon", "Rare", "Ultra rare"];

    internal static string RarityName(int rarity) => rarity >= 0 && rarity < Names.Length ? Names[rarity] : "Token";

    // How long the next message stays: four or fewer waiting show for the mod's ordinary hint
    // length, more than four go faster so a long string of unlocks still clears.
    internal static float MessageSeconds(int waiting) => waiting <= 4 ? 1.4f : 0.8f;

    // The money a holder's reported counts add since the last poll, and the holder's new paid
    // counts: a count lower than last time resets it without paying, and each rarity's claim
    // per poll is capped.
    internal static int Owed(int[] reported, int[] paid, out int[] remember)
    {
        remember = paid is { Length: Rarities } ? (int[])paid.Clone() : new int[Rarities];
        if (reported is not { Length: Rarities }) return 0;
        for (var rarity = 0; rarity < Rarities; rarity++)
            if (reported[rarity] is < 0 or > MaximumPerShop) return 0;
        var owed = 0;
        for (var rarity = 0; rarity < Rarities; rarity++)
        {
            if (reported[rarity] < remember[rarity]) { remember[rarity] = reported[rarity]; continue; }
            var claim = Math.Min(reported[rarity] - remember[rarity], MaximumPerPoll);
            owed += claim * Currency(rarity);
            remember[rarity] += claim;
        }
        return owed;
    }

    // The cosmetic's asset name, cleaned for display.
    internal static string CosmeticName(string assetName) => MenuLabelPolicy.Clean(assetName) ?? "a cosmetic";
}
