/*
 * Drives the loaded pack through the shared host fixture and checks what it did by the lines the
 * host logged, the files it wrote under BepInEx and the game objects it changed. Most tests set up
 * objects or Photon players, advance frames with PlayerLoopStandIn.Step, and then match exact
 * messages in host.Lines or in host.Since(from). Settings changed through Pack.Set are scoped by
 * using blocks. Every test in the "Host" collection shares one host and one room, so tests that
 * change the room, the master client or the disconnect cause restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Core;

/// <summary>Core, settings, lobby and logging jobs (issue 6), through the plug-in as the host's Awake joined it.</summary>
[Collection("Host")]
public class CoreTests(HostFixture host)
{
    /// <summary>
    /// Files the pack writes, such as the repeat log and the stall report, sit directly in the
    /// BepInEx folder of the fixture's game, not in its config folder.
    /// </summary>
    private string InBepInEx(string name) => Path.Combine(host.Game, "BepInEx", name);

    [Fact]
    public void ModSwitchesKeepTheirStartupValueUntilTheNextLaunch()
    {
        // The switch is off only inside this block, yet the module flag and the startup snapshot
        // must both still read true, because the value taken at startup stays in force.
        using (Pack.Set("Mods", "SillyValuables", false))
        {
            Assert.True((bool)Pack.Get("ModuleSettings", "SillyEnabled"));
            Assert.Equal("true", ((Dictionary<string, string>)Pack.Call("StartupSettings", "Snapshot"))["Mods/SillyValuables"]);
        }
        // A mod name containing a bracket still gets a switch, and the next assertion shows its
        // key has the '[' replaced by '_', so "a[b" is stored as Mods/a_b.
        Assert.True((bool)Pack.Call("ModuleSettings", "EnabledFor", "a[b"));
        Assert.True(Pack.Settings.ContainsKey(new ConfigDefinition("Mods", "a_b")));

        // The next launch starts with the saved value.
        string game = HostFixture.NewGame();
        // A fresh game folder whose config already holds SillyValuables = false is run for one
        // frame, and its output must lack the module's start line. The fixture's own host,
        // launched with the default, did log that line.
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "PatchAndTweakPack.cfg"), "[Mods]\nSillyValuables = false\n");
        Assert.DoesNotContain("SillyValuables module active", HostProcess.Run(game, "--frames", "1"));
        Assert.Contains(host.Lines, l => l.Contains("SillyValuables module active"));
    }

    [Fact]
    public void LobbyReportsStartupSettingsThatDifferFromTheHostOnce()
    {
        // Each player publishes startup settings under this key. In the array, index 2 holds the
        // keys and index 3 the values, and index 1 is copied unchanged into the fake player's
        // entry.
        const string key = "DorbeRo.patchandtweakpack.startup.v1";
        PlayerLoopStandIn.Step(1, 2.1f);
        var mine = (object[])PhotonNetwork.LocalPlayer.CustomProperties[key];
        var keys = (string[])mine[2];
        // ToArray copies the values, so flipping one entry for player 2 leaves the local player's
        // published array untouched. Player 3 publishes nothing.
        var values = ((string[])mine[3]).ToArray();
        values[Array.IndexOf(keys, "Mods/SillyValuables")] = "false";
        var differing = new Player(2);
        differing.CustomProperties[key] = new object[] { 1, mine[1], keys, values };
        var silent = new Player(3);
        var room = PhotonNetwork.CurrentRoom;
        room.AddPlayer(differing);
        room.AddPlayer(silent);
        int from = host.Lines.Length;
        try
        {
            // After one step, player 2 is reported and player 3 is not. After six more steps,
            // player 3 has exactly one "could not be verified" line and player 2 still has exactly
            // one line, so repeated polls do not repeat a report.
            PlayerLoopStandIn.Step(1, 2.1f);
            Assert.Contains(host.Since(from), l => l.Contains("Lobby player 2: startup patch settings differ: Mods/SillyValuables (host true, player false)."));
            Assert.DoesNotContain(host.Since(from), l => l.Contains("Lobby player 3"));
            PlayerLoopStandIn.Step(6, 2.1f);
            Assert.Single(host.Since(from), l => l.Contains("Lobby player 3: startup settings could not be verified."));
            Assert.Single(host.Since(from), l => l.Contains("Lobby player 2:"));

            // As a client, the host's differing settings are reported.
            PhotonNetwork.SetMasterClient(differing);
            // Once player 2 is master, the same mismatch is reported from the client's side, with
            // the values swapped to host false, local true.
            PlayerLoopStandIn.Step(1, 2.1f);
            Assert.Contains(host.Since(from), l => l.Contains("Current host: startup patch settings differ: Mods/SillyValuables (host false, local true)."));
        }
        finally
        {
            PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
            room.RemovePlayer(differing);
            room.RemovePlayer(silent);
        }
    }

    [Fact]
    public void RepeatedLogsAreHeldBackSummarisedAndSaved()
    {
        // Five identical warnings produce only three log lines, and the two held back later show
        // as suppressed=2 in the file. The Guid makes the text unique, so output from other tests
        // cannot match it.
        var source = BepInEx.Logging.Logger.CreateLogSource("Repeat test");
        string text = "Same message " + Guid.NewGuid();
        for (int i = 0; i < 5; i++) source.LogWarning(text);
        Assert.Equal(3, host.Lines.Count(l => l.Contains(text)));

        // After just over five seconds, one stepped frame must produce a "Repeated logs:" summary.
        // The repeat file must also contain the entry within five seconds.
        Thread.Sleep(5200);
        PlayerLoopStandIn.Step();
        Assert.Contains(host.Lines, l => l.Contains("Repeated logs: ") && l.Contains("Repeat test/Warning: " + text));
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Log));
        string file = InBepInEx("patchandtweakpack-log-repeats.log");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(file) && File.ReadAllText(file).Contains(text), 5000));
        Assert.Contains("| Repeat test | Warning | suppressed=2" + Environment.NewLine + text, File.ReadAllText(file));
    }

    [Fact]
    public void LoadingScreenLowersLoadingPriorityAndRaisesVoices()
    {
        var player = new GameObject("Voice");
        var voice = player.AddComponent<AudioSource>();
        voice.priority = 128;
        player.AddComponent<PlayerVoiceChat>();
        PlayerLoopStandIn.Step();
        var loading = new GameObject("Loading").AddComponent<LoadingUI>();
        var before = Application.backgroundLoadingPriority;

        // While loading runs, the voice drops to priority 0, which Unity treats as the most
        // important, and background loading is set to Low. StopLoading must then restore both the
        // 128 and the earlier loading priority.
        loading.StartLoading();
        Assert.Equal(0, voice.priority);
        Assert.Equal(UnityEngine.ThreadPriority.Low, Application.backgroundLoadingPriority);
        loading.StopLoading();
        Assert.Equal(128, voice.priority);
        Assert.Equal(before, Application.backgroundLoadingPriority);
    }

    [Fact]
    public void MissingParticlesNoLongerStopTheBreakEffect()
    {
        var item = new GameObject("Broken Vase");
        var shards = new GameObject("Shards");
        shards.transform.parent = item.transform;
        var destroy = item.AddComponent<ParticlesOnDestroy>();
        // The null entry is the missing reference. DestroyParticles must still detach the real
        // shards, keep the same array instance and log one skip line naming Broken Vase.
        var particles = new[] { shards.AddComponent<ParticleSystem>(), null };
        destroy.destroyParticles = particles;

        destroy.DestroyParticles();
        Assert.Null(shards.transform.parent);
        Assert.Same(particles, destroy.destroyParticles);
        Assert.Contains(host.Lines, l => l.Contains("Particle destruction: skipped missing cosmetic particle references on Broken Vase (native/unattributed)."));
    }

    [Fact]
    public void ConfigMenuListsThePackSettingsInRankOrderWithShopItemsByName()
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "Item Test Grenade";
        item.itemName = "Test Grenade";
        item.prefab = new PrefabRef();
        new GameObject("Stats").AddComponent<StatsManager>();
        Resources.Add("Items/Item Test Grenade", item);
        // REPOConfig's ConfigMenu is reached by reflection through the loaded plug-in's assembly,
        // and its entries for "patchandtweakpack" are read the way the menu reads them.
        var menu = Pack.Mod("nickklmao.repoconfig").GetType().Assembly.GetType("REPOConfig.ConfigMenu");
        var entries = ((Dictionary<string, ConfigEntryBase[]>)menu.GetMethod("GetModConfigEntries").Invoke(null, null))["patchandtweakpack"];
        Assert.Equal(new ConfigDefinition("Shop price browsing", "Enabled"), entries[0].Definition);
        Assert.DoesNotContain(entries, e => e.Definition.Section == "Mods" && e.SettingType != typeof(bool));

        var page = (List<string>)menu.GetMethod("CreateModEntries").Invoke(null, new object[] { "patchandtweakpack", entries });
        Assert.Equal("[Shop price browsing]", page[0]);
        Assert.Contains("[Shop items]", page);
        // The loop walks past the setting lines after "[Game fixes]" to the next header. That
        // header must end in ")]", and the line after it must be "In shop stock", which is the
        // registered Test Grenade's group.
        int group = page.IndexOf("[Game fixes]") + 1;
        while (!page[group].StartsWith("[")) group++;
        Assert.EndsWith(")]", page[group]);
        Assert.Equal("In shop stock", page[group + 1]);
        Assert.Contains(host.Lines, l => l.Contains("In-game config ready: tweaks first, patch switches next, and individual shop items at the bottom."));
    }

    [Fact]
    public void ConfigMenuWithAnotherMenuApiIsLeftAloneAndSaysSo()
    {
        // Handed a plug-in whose assembly has no ConfigMenu of the known shape, as a REPOConfig with another API would be.
        var lines = new List<string>();
        // Apply receives a Harmony instance, the plug-in to treat as REPOConfig, the pack's
        // settings and a log callback. Given the KeybindLib plug-in, it returns false and logs
        // exactly one line.
        object[] args = { new HarmonyLib.Harmony("test.configmenu"), Pack.Mod("bulletbot.keybindlib"), Pack.Settings, new Action<string>(lines.Add) };
        Assert.False((bool)Pack.Call("InGameConfigMenu", "Apply", args));
        Assert.Equal(new[] { "REPOConfig's menu API is unsupported; settings remain available in PatchAndTweakPack.cfg." }, lines);
    }

    [Fact]
    public void KeybindLibKeysAreRegisteredWithoutTheRemovedToggleField()
    {
        var plugin = Pack.Mod("bulletbot.keybindlib");
        // The result is dynamic, so its inputKey and inputAction can be read without referencing
        // the plug-in's types.
        dynamic keybind = plugin.GetType().GetMethod("Register").Invoke(null, new object[] { "Dash", "<Keyboard>/q", true, "[dash]" });
        int from = host.Lines.Length;

        // An InputManager created after registration must already hold the action, enabled, with
        // both toggle tables true for its key and the "[dash]" tag mapped to that key.
        var input = new GameObject("Input").AddComponent<InputManager>();
        InputKey key = keybind.inputKey;
        Assert.Same(keybind.inputAction, input.inputActions[key]);
        Assert.True(input.inputActions[key].enabled);
        Assert.True(input.inputToggleKeyboardMouse[key] && input.inputToggleGamepad[key]);
        Assert.Equal(key, input.tagDictionary["[dash]"]);
        PlayerLoopStandIn.Step();
        Assert.Contains(host.Since(from), l => l.Contains("InputManager.Start entered; saved controls should load next."));
        Assert.Contains(host.Since(from), l => l.Contains("Input startup checkpoint: Sprint=<Keyboard>/sprint; keyboard crouch toggle=False."));
    }

    [Fact]
    public void LongFreezeInARoomIsRecordedWithTheLastLines()
    {
        string report = InBepInEx("patchandtweakpack-stall.txt");
        // The stall threshold is 15 seconds and the wait below allows 25, so a report has to
        // appear while the marker is still the newest log line. Deleting the old report first
        // means the polled file must be written anew.
        using var seconds = Pack.Set("Stall record", "Seconds before recording", 15);
        PlayerLoopStandIn.Step();
        Thread.Sleep(1500);
        File.Delete(report);
        int from = host.Lines.Length;
        string marker = "Before the freeze " + Guid.NewGuid();
        BepInEx.Logging.Logger.CreateLogSource("Stall test").LogInfo(marker);

        Assert.True(SpinWait.SpinUntil(() => File.Exists(report) && File.ReadAllText(report).Contains(marker), 25000));
        // The marker finished logging: LogOutput.log ends with it, and Unity's log is there to read too.
        string text = File.ReadAllText(report);
        Assert.Contains("seconds without a frame", text);
        Assert.Contains("The newest line finished logging, so the game stopped in game or mod code after it", text);
        Assert.DoesNotContain("Unavailable", text);
        // Stepping a frame ends the freeze, and within three seconds the host must log that the
        // game carried on.
        PlayerLoopStandIn.Step();
        Assert.True(SpinWait.SpinUntil(() => host.Since(from).Any(l => l.Contains("Stall record: The game carried on after about")), 3000));
    }

    [Fact]
    public void QuietConnectionsGetTheGraceTimeAndTimeoutsAreExplained()
    {
        var peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
        // The starting values of 10000 ms and 7 resends must become 30000 ms and 49 after one
        // step, and the log line must state both figures.
        peer.DisconnectTimeout = 10000;
        peer.SentCountAllowance = 7;
        PlayerLoopStandIn.Step(1, 1.1f);
        Assert.Equal(30000, peer.DisconnectTimeout);
        Assert.Equal(49, peer.SentCountAllowance);
        Assert.Contains(host.Lines, l => l.Contains("Connection: waiting up to 30 seconds on a quiet connection (49 resends)."));

        // With ConnectionTime 9000 and the last receive at 5000, the connection has been quiet for
        // 9000 - 5000 = 4000 ms. Each 1.1 s step shows as "frame 1100ms". Both figures must appear
        // in the history logged on the ClientTimeout disconnect.
        peer.ConnectionTime = 9000;
        peer.TimestampOfLastSocketReceive = 5000;
        PlayerLoopStandIn.Step(3, 1.1f);
        PhotonNetwork.LeaveRoom();
        PhotonNetwork.NetworkingClient.DisconnectedCause = DisconnectCause.ClientTimeout;
        try
        {
            PlayerLoopStandIn.Step();
            Assert.Contains(host.Lines, l => l.Contains("(ClientTimeout). Each second before it, oldest first: ") && l.Contains("frame 1100ms quiet 4000ms out 0 in 0 resent 0 ping 0"));
        }
        finally
        {
            PhotonNetwork.NetworkingClient.DisconnectedCause = DisconnectCause.None;
            PhotonNetwork.CreateRoom("offline room");
        }
    }

    [Fact]
    public void HostingSkipsThePasswordPromptWhenAsked()
    {
        var menu = new GameObject("Menu").AddComponent<MenuManager>();
        var data = new GameObject("Data").AddComponent<DataDirector>();
        new GameObject("Steam").AddComponent<SteamLobbyManager>();
        // HasPassword = 1 would lead to the password page. With the option on, the first MoveNext
        // of CreateLobby must avoid that page and leave the password empty.
        data.settingsValue["HasPassword"] = 1;
        using var option = Pack.Set("Lobby", "Skip password prompt when hosting", true);

        new GameObject("Connect").AddComponent<NetworkConnect>().CreateLobby().MoveNext();
        Assert.NotEqual(MenuPageIndex.Password, menu.currentMenuPageIndex);
        Assert.Equal("", data.networkPassword);
        Assert.Contains(host.Lines, l => l.Contains("Lobby: skipped the password prompt."));
    }

    [Fact]
    public void HostingPicksTheBestRegionWhenAsked()
    {
        var game = new GameObject("Game").AddComponent<GameManager>();
        new GameObject("Data").AddComponent<DataDirector>();
        var menu = new GameObject("Menu").AddComponent<MenuManager>();
        // With the region page open and localTest set, one frame after MenuPageRegions appears,
        // the empty region must be picked and localTest must be cleared.
        game.localTest = true;
        menu.PageOpen(MenuPageIndex.Regions);
        using var option = Pack.Set("Lobby", "Auto-select best region when hosting", true);

        var regions = new GameObject("Regions").AddComponent<MenuPageRegions>();
        PlayerLoopStandIn.Step();
        Assert.Equal("", regions.pickedRegion);
        Assert.False(game.localTest);
        Assert.Contains(host.Lines, l => l.Contains("Lobby: selected Pick Best Region automatically and continued to save selection."));
    }

    [Fact]
    public void CosmeticTokensUnlockAtOnceAndOwnedSetsPayEachPlayerOnce()
    {
        using var online = HostFixture.Multiplayer();
        var run = new GameObject("Run").AddComponent<RunManager>();
        run.levelShop = run.levelCurrent = ScriptableObject.CreateInstance<Level>();
        var stats = new GameObject("Stats").AddComponent<StatsManager>();
        stats.runStats["currency"] = 10;
        var meta = new GameObject("Meta").AddComponent<MetaManager>();
        var hat = ScriptableObject.CreateInstance<CosmeticAsset>();
        hat.assetName = "Top_Hat(Clone)";
        hat.rarity = SemiFunc.Rarity.Rare;
        meta.cosmeticAssets.Add(hat);
        meta.cosmeticTokens.AddRange(new[] { 1, 2 });
        var machine = new GameObject("Machine").AddComponent<CosmeticShopMachine>();
        // Currency starts at 10 with tokens 1 and 2. The first Interact unlocks the rare hat at
        // once and sets the timer to 0.15. The second empties the tokens and raises currency to
        // 14.
        PlayerLoopStandIn.Step(1, 0.25f);

        machine.Interact();
        Assert.Contains(hat, meta.cosmeticsUnlocked);
        Assert.Equal(0.15f, machine.stateTimer);
        machine.Interact();
        Assert.Empty(meta.cosmeticTokens);
        Assert.Equal(14, stats.runStats["currency"]);

        // A client's claim for two owned Common tokens is paid once, however often the host polls.
        var epoch = (string)((object[])PhotonNetwork.LocalPlayer.CustomProperties["DorbeRo.patchandtweakpack.cosmeticCoinSkip.v1"])[1];
        var client = new Player(4);
        client.CustomProperties["DorbeRo.patchandtweakpack.cosmeticCoinCash.v1"] = new object[] { 1, epoch, run.levelsCompleted, new[] { 2, 0, 0, 0 } };
        PhotonNetwork.CurrentRoom.AddPlayer(client);
        try
        {
            PlayerLoopStandIn.Step(3, 0.25f);
            Assert.Equal(18, stats.runStats["currency"]);
        }
        finally { PhotonNetwork.CurrentRoom.RemovePlayer(client); }

        // Past 64 claiming players, those who left are forgotten, never what the others were already paid.
        var crowd = Enumerable.Range(10, 65).Select(actor => new Player(actor)).ToList();
        crowd.ForEach(p => p.CustomProperties["DorbeRo.patchandtweakpack.cosmeticCoinCash.v1"] = new object[] { 1, epoch, run.levelsCompleted, new[] { 1, 0, 0, 0 } });
        try
        {
            crowd.Take(63).ToList().ForEach(p => PhotonNetwork.CurrentRoom.AddPlayer(p));
            PlayerLoopStandIn.Step(3, 0.25f);
            Assert.Equal(18 + 63 * 2, stats.runStats["currency"]);
            crowd.Take(2).ToList().ForEach(p => PhotonNetwork.CurrentRoom.RemovePlayer(p));
            crowd.Skip(63).ToList().ForEach(p => PhotonNetwork.CurrentRoom.AddPlayer(p));
            PlayerLoopStandIn.Step(3, 0.25f);
            Assert.Equal(18 + 65 * 2, stats.runStats["currency"]);
        }
        finally { crowd.ForEach(p => PhotonNetwork.CurrentRoom.RemovePlayer(p)); }
    }

    [Fact]
    public void PresentsInvertedValueBoundsAreSwapped()
    {
        var presents = Pack.Mod("REPOPresents");
        var prefabs = (Dictionary<string, GameObject>)presents.GetType().GetField("registeredPrefabs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(presents);
        var small = prefabs["Valuable Present Small"].GetComponent<ValuableObject>().valuePreset;
        var medium = prefabs["Valuable Present Medium"].GetComponent<ValuableObject>().valuePreset;
        // Both presents must end with min below max. Exactly one normalization line is logged, and
        // it names Small with 200-500.
        Assert.Equal((200f, 500f), (small.valueMin, small.valueMax));
        Assert.Equal((600f, 900f), (medium.valueMin, medium.valueMax));
        Assert.EndsWith("REPOPresents: normalized inverted value bounds for Valuable Present Small to 200-500; original endpoints retained.",
            Assert.Single(host.Lines, l => l.Contains("REPOPresents: normalized inverted value bounds for ")));
    }
}
