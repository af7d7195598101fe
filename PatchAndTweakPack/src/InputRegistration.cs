/*
 * Inserts one custom input key into the action, toggle and tag maps, keeping any entry already
 * present, and enables the action only when this call added it to the action map.
 */
using System.Collections.Generic;
using UnityEngine.InputSystem;
using System;

namespace ValuablesPatchpack;

/// <summary>
/// Pure duplicate-safe insertion of a custom key. Returns true only when the action
/// was newly added and enabled.
/// </summary>
internal static class InputRegistration
{
	internal static bool Add( InputKey key, InputAction action, string tag, bool? toggle,
		Dictionary<InputKey, InputAction> actions, Dictionary<InputKey, bool> keyboard,
		Dictionary<InputKey, bool> gamepad, Dictionary<string, InputKey> tags )
	{
		// Only keys with the 0x40000000 bit set that are not declared members of InputKey, and
		// only non-null actions, pass.
		if ( Enum.IsDefined( typeof( InputKey ), key ) || ( (int)key & 0x40000000 ) == 0 || action == null )
		{
			return false;
		}
		// A different action already stored under this key wins, and the call changes no map.
		if ( actions.TryGetValue( key, out InputAction old ) && !ReferenceEquals( old, action ) )
		{
			return false;
		}
		bool inserted = false;
		if ( !actions.ContainsKey( key ) )
		{
			actions.Add( key, action );
			inserted = true;
		}
		if ( toggle != null )
		{
			if ( !keyboard.ContainsKey( key ) )
			{
				keyboard.Add( key, toggle.Value );
			}
			if ( !gamepad.ContainsKey( key ) )
			{
				gamepad.Add( key, toggle.Value );
			}
		}
		if ( !string.IsNullOrEmpty( tag ) && tags != null && !tags.ContainsKey( tag ) )
		{
			tags.Add( tag, key );
		}
		if ( inserted )
		{
			action.Enable();
		}
		return inserted;
	}
}
