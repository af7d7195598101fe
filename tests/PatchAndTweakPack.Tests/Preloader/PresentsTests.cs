/*
 * The tests cover REPOPresents' registration, pool, spawn and lookup. For each, the calls are
 * checked in the patched assembly, the mod's method is run, and the calls are checked again in the
 * tree from Disabled(host). Two tests change a copied REPOPresents.dll with Mono.Cecil, run the
 * host for one frame, and read the DLL again to see what the preloader rewrote. Modules are read
 * from a MemoryStream built from the file's bytes, so the file is not held open and module.Write
 * can replace it at the same path.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;
using Xunit;
using static PatchAndTweakPack.Tests.Preloaded;

namespace PatchAndTweakPack.Tests;

/// <summary>Preloader jobs J4-J7 (F.md §2): REPOPresents' registration, pool, spawn and lookup on the current REPOLib.</summary>
[Collection("Host")]
public class PresentsTests(HostFixture host)
{
    /// <summary>
    /// Presents register through REPOPresentsValuableApi and end up in "Valuables - Generic". A
    /// shim rewritten to pass a ValuableObject is pointed at REPOLib's ValuableObject overload.
    /// </summary>
    [Fact]
    public void PresentsRegisterInTheGenericPreset()
    {
        Has(Calls(host.Game, "REPOPresents.dll"), "Plugin::Register: call System.Void ModlistPatchpackCompat.REPOPresentsValuableApi::RegisterValuable(UnityEngine.GameObject)");
        var prefab = new GameObject("Gift Box");
        prefab.AddComponent<ValuableObject>();
        Run("REPOPresents", "REPOPresents.Plugin", "Register", prefab);
        Assert.Contains(host.Lines, l => l.Contains("Registered valuable Gift Box for Valuables - Generic"));

        Has(Calls(Disabled(host), "REPOPresents.dll"), "Plugin::Register: call System.Void REPOLib.Modules.Valuables::RegisterValuable(UnityEngine.GameObject)");

        // A shim that forwards a ValuableObject registers through the ValuableObject overload.
        string game = Copy(host);
        string dll = Directory.GetFiles(Path.Combine(game, "BepInEx", "plugins"), "REPOPresents.dll", SearchOption.AllDirectories).Single();
        using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(dll))))
        {
            // The shim type has a single method, and its body has a single call, whose target is
            // reused below.
            var shim = module.GetType("ModlistPatchpackCompat.REPOPresentsValuableApi").Methods.Single();
            var call = (MethodReference)shim.Body.Instructions.Single(i => i.OpCode == OpCodes.Call).Operand;
            var valuable = module.GetTypeReferences().Single(t => t.FullName == "ValuableObject");
            // The new reference keeps the name, return type and declaring type of the old target,
            // and takes a ValuableObject parameter in place of a GameObject.
            var sdk = new MethodReference(call.Name, call.ReturnType, call.DeclaringType);
            sdk.Parameters.Add(new ParameterDefinition(valuable));
            // The shim's own parameter is retyped too, so the loaded argument matches the new
            // call.
            shim.Parameters[0].ParameterType = valuable;
            // The body becomes ldarg.0, the call, pop and ret. The pop discards the call's return
            // value, because the shim returns void.
            shim.Body = new MethodBody(shim);
            var il = shim.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, sdk);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            module.Write(dll);
        }
        // One frame of the host lets the preloader see the changed shim and rewrite its call.
        HostProcess.Run(game, "--frames", "1");
        using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(dll))))
            Assert.Contains(module.GetType("ModlistPatchpackCompat.REPOPresentsValuableApi").Methods.Single().Body.Instructions, i => i.OpCode == OpCodes.Call
                && ((MethodReference)i.Operand).FullName == "PrefabRef REPOLib.Modules.Valuables::RegisterValuable(ValuableObject,System.Collections.Generic.List`1<System.String>)");
    }

    /// <summary>
    /// REPOPresents' method that picks valuables by volume is renamed with a prefix and left to the
    /// plug-in. With the pack disabled, the name goes back without the prefix.
    /// </summary>
    [Fact]
    public void PresentsPoolIsLeftToThePlugIn()
    {
        // {0} is the method name's prefix: "__ModlistOriginal_" in the patched tree and empty in
        // the restored one.
        const string pool = "ValuableUtil::{0}GetValuablesByVolumeType: ldfld System.Collections.Generic.List`1<UnityEngine.GameObject> LevelValuables::veryTall";
        Has(Calls(host.Game, "REPOPresents.dll"), string.Format(pool, "__ModlistOriginal_"));
        var preset = ScriptableObject.CreateInstance<LevelValuables>();
        preset.tiny.Add(new PrefabRef { ResourcePath = "Valuables/Teapot" });
        // The tiny pool holds one entry, yet argument 0 yields an empty list, which shows the
        // plug-in's pool handling in effect.
        Assert.Empty((IList)Run("REPOPresents", "REPOPresents.ValuableUtil", "GetValuablesByVolumeType", preset, 0));

        string[] restored = Calls(Disabled(host), "REPOPresents.dll");
        Has(restored, string.Format(pool, ""));
        // No trace of the prefix may remain after the restore.
        Lacks(restored, "__ModlistOriginal_");

        // A registration helper without its REPOLib call still lets the pool's restore be written.
        string game = Copy(host), cfg = Path.Combine(game, "BepInEx", "config", "PatchAndTweakPack.cfg");
        string dll = Directory.GetFiles(Path.Combine(game, "BepInEx", "plugins"), "REPOPresents.dll", SearchOption.AllDirectories).Single();
        using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(dll))))
        {
            // The shim is reduced to a bare ret, which removes its REPOLib call.
            var body = module.GetType("ModlistPatchpackCompat.REPOPresentsValuableApi").Methods.Single().Body;
            body.Instructions.Clear();
            body.GetILProcessor().Emit(OpCodes.Ret);
            module.Write(dll);
        }
        // The config turns the REPOPresents job off, so this run must restore the pool method with
        // the shim left as it is.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("REPOPresents = true", "REPOPresents = false"));
        HostProcess.Run(game, "--frames", "1");
        // The method name without the prefix shows that the restore was written even though the
        // shim had no REPOLib call.
        Has(Calls(game, "REPOPresents.dll"), string.Format(pool, ""));
    }

    /// <summary>
    /// Respawn goes through REPOPresentsSpawnApi and creates a new copy of the registered prefab at
    /// the given position.
    /// </summary>
    [Fact]
    public void PresentsSpawnTheRegisteredPrefabByName()
    {
        Has(Calls(host.Game, "REPOPresents.dll"), "Plugin::Respawn: call UnityEngine.GameObject ModlistPatchpackCompat.REPOPresentsSpawnApi::SpawnValuable(ValuableObject,UnityEngine.Vector3,UnityEngine.Quaternion)");
        var prefab = new GameObject("Teddy");
        var valuable = prefab.AddComponent<ValuableObject>();
        // The prefab is registered first, because the spawn looks it up by name.
        Run("REPOPresents", "REPOPresents.Plugin", "Register", prefab);
        var spawned = (GameObject)Run("REPOPresents", "REPOPresents.Plugin", "Respawn", valuable, new Vector3(1f, 2f, 3f));
        // The result must be a new object and not the registered prefab, and it has to keep its
        // ValuableObject.
        Assert.NotSame(prefab, spawned);
        Assert.Equal(new Vector3(1f, 2f, 3f), spawned.transform.position);
        Assert.NotNull(spawned.GetComponent<ValuableObject>());

        Has(Calls(Disabled(host), "REPOPresents.dll"), "Plugin::Respawn: call UnityEngine.GameObject REPOLib.Modules.Valuables::SpawnValuable(ValuableObject,UnityEngine.Vector3,UnityEngine.Quaternion)");
    }

    /// <summary>
    /// When a present is destroyed, OnDestroy looks up its valuable through REPOPresentsLookupApi,
    /// and REPOLib's deprecation message is not logged.
    /// </summary>
    [Fact]
    public void OpenedPresentsNoLongerLogTheDeprecatedLookup()
    {
        Has(Calls(host.Game, "REPOPresents.dll"), "ValuablePresent::OnDestroy: call ValuableObject ModlistPatchpackCompat.REPOPresentsLookupApi::GetValuableByName(System.String)");
        var present = new GameObject("Valuable Present Small");
        present.AddComponent<ValuableObject>();
        // Destroying only the ValuablePresent component is enough to run its OnDestroy and so
        // reach the lookup.
        Object.Destroy(present.AddComponent(Type("REPOPresents", "REPOPresents.ValuablePresent")));
        Assert.DoesNotContain(host.Lines, l => l.Contains("This method is deprecated!"));

        Has(Calls(Disabled(host), "REPOPresents.dll"), "ValuablePresent::OnDestroy: call ValuableObject REPOLib.Modules.Valuables::GetValuableByName(System.String)");
    }
}
