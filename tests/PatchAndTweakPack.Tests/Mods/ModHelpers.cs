using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PatchAndTweakPack.Tests.Mods;

/// <summary>Reflection over the stand-in mods and the plug-in, which the tests are not compiled against.</summary>
internal static class Mod
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>A type of the mod loaded under <paramref name="guid"/>.</summary>
    public static Type Type(string guid, string name) => Chainloader.PluginInfos[guid].Instance.GetType().Assembly.GetType(name, true);

    /// <summary>A type of the pack's plug-in.</summary>
    public static Type Pack(string name) => Type("local.SillyValuablesFix.ItemNetworking", name);

    /// <summary>Calls a method of <paramref name="target"/> (a Type for a static one), letting its exception through unwrapped.</summary>
    public static object Call(object target, string method, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        return type.GetMethod(method, Any).Invoke(target is Type ? null : target, BindingFlags.DoNotWrapExceptions, null, args, null);
    }

    public static object Get(object target, string member)
    {
        Type type = target as Type ?? target.GetType();
        object owner = target is Type ? null : target;
        return type.GetField(member, Any) is FieldInfo field ? field.GetValue(owner) : type.GetProperty(member, Any).GetValue(owner);
    }

    public static void Set(object target, string member, object value)
    {
        Type type = target as Type ?? target.GetType();
        object owner = target is Type ? null : target;
        if (type.GetField(member, Any) is FieldInfo field) field.SetValue(owner, value);
        else type.GetProperty(member, Any).SetValue(owner, value);
    }

    /// <summary>Marks <paramref name="root"/> (a GameObject) as content of <paramref name="owner"/>, as the pack's audit does.</summary>
    public static void Source(object root, string owner)
    {
        var go = (GameObject)root;
        Component source = go.AddComponent(Pack("ValuablesPatchpack.ItemVisualSource"));
        Set(source, "Owner", owner);
        Set(source, "PrefabName", go.name);
    }
}

/// <summary>Destroys the GameObjects a test made, so later frames of other tests don't run them.</summary>
internal sealed class Scene : IDisposable
{
    private readonly HashSet<object> _before = new(UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None));

    public void Dispose()
    {
        foreach (GameObject go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (!_before.Contains(go) && go.transform.parent == null) UnityEngine.Object.Destroy(go);
    }
}
