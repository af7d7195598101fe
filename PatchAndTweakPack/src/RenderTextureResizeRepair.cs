/*
 * Wraps RenderTextureMain.SetRenderTexture with a prefix and a finalizer. The prefix unbinds the
 * main's own cameras from its current texture. The finalizer runs even if the method throws and
 * gives that texture back to any of those cameras that are still unbound. The patch goes in only
 * when the method body calls RenderTexture.Release exactly once and sets Camera.targetTexture
 * somewhere.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class RenderTextureResizeRepair
{
    private static readonly AccessTools.FieldRef<RenderTextureMain, RenderTexture> Texture = AccessTools.FieldRefAccess<RenderTextureMain, RenderTexture>("renderTexture");
    private static readonly AccessTools.FieldRef<RenderTextureMain, List<Camera>> Cameras = AccessTools.FieldRefAccess<RenderTextureMain, List<Camera>>("cameras");
    private static ConfigEntry<bool> _enabled;

    internal static void Apply(Harmony harmony, System.Action<string> log)
    {
        _enabled = ModuleSettings.File.Bind("Game fixes", "Render texture resize cleanup", true, "Before the game's main render texture is resized, briefly detach only its own cameras that still target it, then restore their bindings. Prevents releasing an attached render texture on this path. Local display fix; no camera search or effect on gameplay. Other render-texture cleanup paths are unchanged.");
        var method = AccessTools.DeclaredMethod(typeof(RenderTextureMain), nameof(RenderTextureMain.SetRenderTexture));
        if (method == null)
            return;
        // The method's instructions are read once so their operands can be compared with the
        // Release method and the targetTexture setter.
        var instructions = PatchProcessor.ReadMethodBody(method).ToArray();
        if (instructions.Count(i => object.Equals(i.Value, AccessTools.Method(typeof(RenderTexture), nameof(RenderTexture.Release)))) != 1
            || !instructions.Any(i => object.Equals(i.Value, AccessTools.PropertySetter(typeof(Camera), nameof(Camera.targetTexture)))))
            return;
        harmony.Patch(method,
            prefix: new HarmonyMethod(typeof(RenderTextureResizeRepair), nameof(Before)),
            finalizer: new HarmonyMethod(typeof(RenderTextureResizeRepair), nameof(After)));
        log?.Invoke("Render texture resize repair ready: detach and restore only the main render target's own cameras while resizing.");
    }

    private static void Before(RenderTextureMain __instance, out Bindings __state)
    {
        __state = null;
        // The setting is read on each call. When it is off, the state stays null and After
        // restores nothing.
        if (!_enabled.Value || __instance == null)
            return;
        var texture = Texture(__instance);
        var list = Cameras(__instance);
        if (texture == null || list == null)
            return;
        // Only cameras from the main's own list that currently target this texture are taken.
        // Distinct keeps each camera once.
        var cameras = list.Where(c => c != null && c.targetTexture == texture).Distinct().ToArray();
        if (cameras.Length == 0)
            return;
        __state = new Bindings { Texture = texture, Cameras = cameras };
        foreach (var camera in cameras)
            camera.targetTexture = null;
    }

    private static System.Exception After(Bindings __state, System.Exception __exception)
    {
        // Only cameras still targeting nothing get the stored texture back, so any camera the
        // method has already given a target keeps it. If the stored texture has been destroyed,
        // nothing is restored.
        if (__state != null && __state.Texture != null)
            foreach (var camera in __state.Cameras)
                if (camera != null && camera.targetTexture == null)
                    camera.targetTexture = __state.Texture;
        // Handing the exception back unchanged lets it propagate; this finalizer only restores the
        // bindings.
        return __exception;
    }

    private sealed class Bindings
    {
        internal RenderTexture Texture;
        internal Camera[] Cameras;
    }
}
