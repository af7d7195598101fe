using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

/// <summary>
/// SillyValuables suppresses Unity logs and exceptions with prefix-only patches.
/// Exceptions whose stack trace does not come from SillyValuables are handed to the
/// original Unity log handler instead of being suppressed.
/// </summary>
internal static class ExceptionVisibility
{
	private static FieldInfo _original;
	/// <summary>
	/// A null or empty trace counts as unrelated, so such exceptions are forwarded. Matching is
	/// ordinal and case-sensitive.
	/// </summary>
	internal static bool Unrelated( string stack )
		=> string.IsNullOrEmpty( stack )
			|| ( stack.IndexOf( "SillyValuables", StringComparison.Ordinal ) < 0
				&& stack.IndexOf( "SuprimirLogsUnity", StringComparison.Ordinal ) < 0 );

	internal static void Apply( Harmony harmony, Assembly silly )
	{
		if ( silly == null || !ModuleSettings.SillyEnabled )
		{
			return;
		}
		Type type = silly.GetType( "SuprimirLogsUnity+CustomLogHandler" );
		MethodInfo logException = AccessTools.DeclaredMethod( type, "LogException" );
		_original = AccessTools.Field( type, "originalHandler" );
		// If either member is missing, SillyValuables' handler is left as it is and no message is
		// logged.
		if ( logException == null || _original == null )
		{
			return;
		}
		harmony.Patch( logException, prefix: new HarmonyMethod( typeof( ExceptionVisibility ), nameof( Prefix ) ) );
	}

	private static bool Prefix( object __instance, Exception __0, UnityEngine.Object __1 )
	{
		if ( Unrelated( __0?.StackTrace )
			&& _original.GetValue( __instance ) is ILogHandler handler
			&& !ReferenceEquals( handler, __instance ) )
		{
			handler.LogException( __0, __1 );
			// Skips SillyValuables' handler only for forwarded exceptions. Every other case runs
			// it unchanged.
			return false;
		}
		return true;
	}
}
