/*
 * When KeybindLib's InputManager transpilers still name the removed inputToggle field, those
 * transpilers are made to return their input unchanged, and the plugin's queued keybinds are
 * copied into the manager's dictionaries instead. Apply caches every reflected member once and
 * then patches; Register runs after InitializeInputs and again before Start, reading those cached
 * members. Start also gets a postfix and a finalizer that only log, and a LoadKeyBindings(string)
 * postfix logs the same checkpoint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace ValuablesPatchpack;

/// <summary>
/// KeybindLib containment for the input refactor that removed <c>InputManager.inputToggle</c>.
/// <para>
/// The old injector emits a reference to the removed field. Its transpilers are turned into
/// pass-throughs, and the plugin's own queued Keybind objects are registered into the new
/// action, keyboard/gamepad toggle and tag maps instead.
/// </para>
/// </summary>
internal static class KeybindCompat
{
	private static FieldInfo _registered, _actions, _keyboard, _gamepad, _tags;
	private static PropertyInfo _key, _action, _tag, _toggle;
	private static FieldInfo _defaultToggle;
	private static object _plugin;
	private static Action<string> _log;
	private static bool _warned;

	internal static bool Apply( Harmony harmony, object plugin, Action<string> log )
	{
		if ( plugin == null || !ModuleSettings.KeybindEnabled )
		{
			return false;
		}
		Assembly keybindLib = plugin.GetType().Assembly;
		Type injector = keybindLib.GetType( "KeybindLib.Patches.InputManagerPatch" );
		MethodInfo init = AccessTools.DeclaredMethod( injector, "InitializeInputsTranspiler" );
		MethodInfo start = AccessTools.DeclaredMethod( injector, "StartTranspiler" );
		// True when InputManager has no inputToggle field of any visibility, static or instance.
		bool modern = typeof( InputManager ).GetField( "inputToggle",
			BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static ) == null;
		// Both transpilers must exist, and the init transpiler's own IL must load the string
		// "inputToggle"; unless the game and the plugin both match, nothing is patched and false
		// is returned.
		bool legacy = init != null && start != null
			&& PatchProcessor.ReadMethodBody( init ).Any( i => i.Key == OpCodes.Ldstr && Equals( i.Value, "inputToggle" ) );
		if ( !modern || !legacy )
		{
			return false;
		}
		_actions = AccessTools.Field( typeof( InputManager ), "inputActions" );
		_keyboard = AccessTools.Field( typeof( InputManager ), "inputToggleKeyboardMouse" );
		_gamepad = AccessTools.Field( typeof( InputManager ), "inputToggleGamepad" );
		_tags = AccessTools.Field( typeof( InputManager ), "tagDictionary" );
		_registered = AccessTools.Field( plugin.GetType(), "registeredKeybinds" );
		Type keybind = keybindLib.GetType( "KeybindLib.Classes.Keybind" );
		_key = keybind?.GetProperty( "inputKey" );
		_action = keybind?.GetProperty( "inputAction" );
		_tag = keybind?.GetProperty( "tag" );
		_toggle = keybind?.GetProperty( "toggle" );
		_defaultToggle = _toggle?.PropertyType.GetField( "defaultValue" );
		// Detection has already matched, so a missing member throws rather than leaving a partial
		// patch.
		if ( _actions == null || _keyboard == null || _gamepad == null || _tags == null || _registered == null
			|| _key == null || _action == null || _tag == null || _toggle == null || _defaultToggle == null )
		{
			throw new MissingMemberException( "KeybindLib/input registration layout changed" );
		}
		// Register and the logging patches read these statics, so they are set before any patch
		// goes in.
		_plugin = plugin;
		_log = log;
		// Prevent only the two wholesale init-time manager replacements; both calls are otherwise preserved.
		harmony.Patch( init, prefix: new HarmonyMethod( typeof( KeybindCompat ), nameof( PassThrough ) ) );
		harmony.Patch( start, prefix: new HarmonyMethod( typeof( KeybindCompat ), nameof( PassThrough ) ) );
		harmony.Patch( AccessTools.DeclaredMethod( typeof( InputManager ), "InitializeInputs" ),
			postfix: new HarmonyMethod( typeof( KeybindCompat ), nameof( InitializePostfix ) ) );
		harmony.Patch( AccessTools.DeclaredMethod( typeof( InputManager ), "Start" ),
			prefix: new HarmonyMethod( typeof( KeybindCompat ), nameof( StartPrefix ) ),
			postfix: new HarmonyMethod( typeof( KeybindCompat ), nameof( LoadedPostfix ) ),
			finalizer: new HarmonyMethod( typeof( KeybindCompat ), nameof( StartFinalizer ) ) );
		MethodInfo loadSave = AccessTools.DeclaredMethod( typeof( InputManager ), "LoadKeyBindings", new[] { typeof( string ) } );
		if ( loadSave != null )
		{
			// Read-only diagnostics after saved bindings load.
			harmony.Patch( loadSave, postfix: new HarmonyMethod( typeof( KeybindCompat ), nameof( LoadedPostfix ) ) );
		}
		log( "KeybindLib compatibility active: replaced the removed inputToggle field injection with idempotent keyboard/gamepad custom-key registration. Startup input diagnostics enabled." );
		return true;
	}

	/// <summary>
	/// Replaces each transpiler body: the incoming instructions are returned unchanged and false
	/// skips the original.
	/// </summary>
	private static bool PassThrough( IEnumerable<CodeInstruction> __0, ref IEnumerable<CodeInstruction> __result )
	{
		__result = __0;
		return false;
	}

	private static void InitializePostfix( InputManager __instance ) => Register( __instance );

	/// <summary>
	/// Register also runs after InitializeInputs; InputRegistration.Add keeps existing entries, so
	/// keys already added are not added again.
	/// </summary>
	private static void StartPrefix( InputManager __instance )
	{
		Register( __instance );
		_log( "InputManager.Start entered; saved controls should load next." );
	}

	private static void Register( InputManager manager )
	{
		// Re-entry is fine: each source may name a key at most once, and both repeated maps
		// receive identical InputAction references.
		try
		{
			// A null or non-enumerable registeredKeybinds skips registration without a log.
			IEnumerable queued = _registered.GetValue( _plugin ) as IEnumerable;
			if ( queued == null )
			{
				return;
			}
			// These casts throw into the catch on a type mismatch; tags uses as, so a mismatch
			// becomes null and Add skips tag insertion.
			var actions = (Dictionary<InputKey, InputAction>)_actions.GetValue( manager );
			var keyboard = (Dictionary<InputKey, bool>)_keyboard.GetValue( manager );
			var gamepad = (Dictionary<InputKey, bool>)_gamepad.GetValue( manager );
			var tags = _tags.GetValue( manager ) as Dictionary<string, InputKey>;
			foreach ( object queuedKeybind in queued )
			{
				// A null toggle passes null, leaving both toggle maps alone; otherwise its
				// defaultValue field is unboxed to bool.
				object toggle = _toggle.GetValue( queuedKeybind );
				InputRegistration.Add(
					(InputKey)_key.GetValue( queuedKeybind ),
					_action.GetValue( queuedKeybind ) as InputAction,
					_tag.GetValue( queuedKeybind ) as string,
					toggle == null ? null : (bool?)_defaultToggle.GetValue( toggle ),
					actions, keyboard, gamepad, tags );
			}
		}
		catch ( Exception e )
		{
			// Only the first failure across all calls is logged; later ones are swallowed.
			if ( !_warned )
			{
				_warned = true;
				_log( "Custom key registration failed: " + e.GetBaseException() );
			}
		}
	}

	/// <summary>
	/// Missing maps or keys print Sprint as "unavailable" and the crouch toggle as empty, since a
	/// null bool? formats to nothing.
	/// </summary>
	private static void LoadedPostfix( InputManager __instance )
	{
		var actions = _actions.GetValue( __instance ) as Dictionary<InputKey, InputAction>;
		var keyboard = _keyboard.GetValue( __instance ) as Dictionary<InputKey, bool>;
		string sprint = "unavailable";
		if ( actions != null && actions.TryGetValue( InputKey.Sprint, out InputAction action ) )
		{
			sprint = string.Join( ", ", action.bindings.Select( b => b.effectivePath ) );
		}
		bool? crouch = keyboard != null && keyboard.TryGetValue( InputKey.CrouchToggle, out bool value ) ? value : null;
		_log( $"Input startup checkpoint: Sprint={sprint}; keyboard crouch toggle={crouch}." );
	}

	/// <summary>
	/// Returning the same exception lets Start's failure still propagate after logging; null stays
	/// null.
	/// </summary>
	private static Exception StartFinalizer( Exception __exception )
	{
		if ( __exception != null )
		{
			_log( "InputManager.Start failed (saved controls may not have loaded): " + __exception );
		}
		return __exception;
	}
}
