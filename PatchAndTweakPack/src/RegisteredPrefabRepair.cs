/*
 * Attributes each bundle that REPOLib loads to an installed mod by its file path, then audits item
 * and valuable prefabs as REPOLib initializes them. Apply finds the bundle loader and both content
 * Initialize methods by reflection and adds prefixes: the bundle prefix fills the owner maps from
 * a folder-to-plugin table, and the content prefix reads those maps to note items, mark packages
 * and repair prefabs whose owner's module is enabled. Either prefix catches its own errors, logs
 * once per phase, and lets REPOLib continue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace ValuablesPatchpack;

/// <summary>
/// Automatic audit for item and valuable content registered through REPOLib.
/// Each loaded bundle is attributed to the source mod whose folder it came from,
/// and only bundles whose source mod's master switch is on are repaired.
///
/// The audit walks the registered prefab's own content once during load and
/// removes observed components that belong elsewhere; no per-frame scan.
/// </summary>
internal static class RegisteredPrefabRepair
{
	/// <summary>
	/// Path property of the loader's first parameter type; TrackBundle reads it to learn where the
	/// bundle came from.
	/// </summary>
	private static System.Reflection.PropertyInfo _operationPath;
	private static Action<string> _log;
	private static readonly ContentSources Sources = new();
	/// <summary>
	/// Owners keeps only bundles whose owner was enabled when tracked; Installed keeps every bundle
	/// with a discovered source or the wardrobe tag, enabled or not.
	/// </summary>
	private static readonly Dictionary<AssetBundle, string> Owners = new();
	private static readonly Dictionary<AssetBundle, string> Installed = new();
	/// <summary>
	/// Null lookups are cached as well, so each content type is reflected only once.
	/// </summary>
	private static readonly Dictionary<Type, PropertyInfo[]> ContentProperties = new();
	private static readonly HashSet<string> Warnings = new();

	/// <summary>
	/// Null bundles, untracked bundles and owners switched off after tracking all yield null.
	/// </summary>
	internal static string OwnerFor( AssetBundle bundle )
	{
		// A disabled module's assets must not be adopted under another
		// module's GameObject identity.
		return bundle != null && Owners.TryGetValue( bundle, out string owner )
			&& ModuleSettings.EnabledFor( owner ) ? owner : null;
	}

	internal static void Apply( Harmony harmony, Action<string> log )
	{
		// Runtime discovery keeps the source independent of the local REPOLib binary.
		if ( !Chainloader.PluginInfos.TryGetValue( "REPOLib", out PluginInfo repolib )
			|| repolib.Instance == null )
		{
			return;
		}
		Assembly sdk = repolib.Instance.GetType().Assembly;
		// SingleOrDefault throws if several static overloads take two parameters ending in
		// AssetBundle, failing Apply.
		MethodInfo load = sdk.GetType( "REPOLib.BundleLoader" )?
			.GetMethods( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static )
			.SingleOrDefault( m => m.Name == "LoadBundleContent"
				&& m.GetParameters().Length == 2
				&& m.GetParameters()[ 1 ].ParameterType == typeof( AssetBundle ) );
		Type itemType = sdk.GetType( "REPOLib.Objects.Sdk.ItemContent" );
		Type valuableType = sdk.GetType( "REPOLib.Objects.Sdk.ValuableContent" );
		MethodInfo itemInitialize = itemType?.GetMethod( "Initialize" );
		MethodInfo valuableInitialize = valuableType?.GetMethod( "Initialize" );
		_operationPath = load?.GetParameters()[ 0 ].ParameterType.GetProperty( "Path" );
		// A missing piece throws before anything is patched, so either all three patches go in or
		// none do.
		if ( load == null || _operationPath == null || itemInitialize == null
			|| valuableInitialize == null )
		{
			throw new MissingMemberException( "REPOLib content registration API changed" );
		}
		// The table must exist before the bundle prefix resolves paths; TrackBundle rebuilds it on
		// a miss.
		DiscoverSources();
		_log = log;
		harmony.Patch( load,
			new HarmonyMethod( typeof( RegisteredPrefabRepair ), nameof( BundlePrefix ) ) );
		harmony.Patch( itemInitialize,
			new HarmonyMethod( typeof( RegisteredPrefabRepair ), nameof( ContentPrefix ) ) );
		harmony.Patch( valuableInitialize,
			new HarmonyMethod( typeof( RegisteredPrefabRepair ), nameof( ContentPrefix ) ) );
		log( "Automatic item prefab audit ready: SDK ownership, obsolete melee observers and invalid ItemLight setup; a master switch for each source mod. No per-frame scans." );
	}

	private static void DiscoverSources()
	{
		// Plugins are grouped by their DLL's folder, and the plugins root is skipped. A folder
		// holding SteampunkItems and a helper DLL maps entirely to SteampunkItems; a folder
		// without a listed GUID adds each of its GUIDs.
		string[] primary = { "Sangrento.SillyValuables", "SteampunkItems", "MinecraftStrongholdLevel" };
		foreach ( var group in Chainloader.PluginInfos.Values
			.Where( p => p.Instance != null && !string.IsNullOrEmpty( p.Location ) )
			.ToList()
			.GroupBy( p => Path.GetDirectoryName( p.Location ), StringComparer.OrdinalIgnoreCase ) )
		{
			if ( string.Equals( Path.GetFullPath( group.Key ).TrimEnd( Path.DirectorySeparatorChar ),
				Path.GetFullPath( Paths.PluginPath ).TrimEnd( Path.DirectorySeparatorChar ), StringComparison.OrdinalIgnoreCase ) )
			{
				continue;
			}
			var primaryPackage = group.FirstOrDefault( p => primary.Contains( p.Metadata.GUID ) );
			if ( primaryPackage != null )
			{
				// Dependencies, shared libraries and optional language DLLs belong to
				// the package and must inherit its master switch.
				Sources.Add( group.Key, primaryPackage.Metadata.GUID );
			}
			else
			{
				foreach ( var plugin in group )
				{
					Sources.Add( group.Key, plugin.Metadata.GUID );
				}
			}
		}
	}

	private static void BundlePrefix( object __0, AssetBundle __1 )
	{
		try
		{
			TrackBundle( __0, __1 );
		}
		catch ( Exception e )
		{
			Warn( "bundle", e );
		}
	}

	private static void TrackBundle( object operation, AssetBundle bundle )
	{
		if ( bundle == null )
		{
			return;
		}
		string path = _operationPath.GetValue( operation ) as string;
		string owner = Sources.Resolve( path );
		// A miss reruns discovery once to pick up plugins loaded since Apply, then resolves again.
		if ( owner == null )
		{
			DiscoverSources();
			owner = Sources.Resolve( path );
		}
		// Installed uses only the discovered source or the wardrobe tag; KnownAssetModules.Resolve
		// feeds Owners alone, and only for enabled modules.
		string installed = owner
			?? ( KnownAssetModules.IsWardrobe( path ) ? "asset:Sangrento:SillyWardrobe" : null );
		if ( installed != null )
		{
			Installed[ bundle ] = installed;
		}
		owner ??= KnownAssetModules.Resolve( path );
		if ( owner != null && ModuleSettings.EnabledFor( owner ) )
		{
			Owners[ bundle ] = owner;
		}
	}

	private static void ContentPrefix( object __instance )
	{
		try
		{
			AuditContent( __instance );
		}
		catch ( Exception e )
		{
			Warn( "content", e );
		}
	}

	private static void AuditContent( object __instance )
	{
		if ( __instance == null )
		{
			return;
		}
		Type type = __instance.GetType();
		if ( !ContentProperties.TryGetValue( type, out var properties ) )
		{
			ContentProperties[ type ] = properties =
			[
				type.GetProperty( "Bundle" ), type.GetProperty( "Prefab" )
			];
		}
		// Returns when either property is missing or Bundle is not a non-null AssetBundle.
		if ( properties[ 0 ] == null || properties[ 1 ] == null
			|| properties[ 0 ].GetValue( __instance ) is not AssetBundle bundle )
		{
			return;
		}
		Component prefab = properties[ 1 ].GetValue( __instance ) as Component;
		if ( prefab is null )
		{
			return;
		}
		// Tuning notes and hold marks run before the enabled-owner check, so they also see bundles
		// from switched-off sources.
		if ( prefab is ItemAttributes itemPrefab )
		{
			ItemTuning.NotePrefab( itemPrefab,
				Installed.TryGetValue( bundle, out string packagedOwner ) ? packagedOwner : null );
		}
		if ( Installed.TryGetValue( bundle, out string packageOwner ) )
		{
			WeaponHoldTweak.Mark( prefab.gameObject, packageOwner );
		}
		if ( OwnerFor( bundle ) is not string owner )
		{
			return; // no enabled module source has claimed this item bundle
		}
		MeleeShellRepair.Audit( prefab.gameObject, owner, _log );
		ItemLightRepair.Audit( prefab.gameObject, owner );
		// Drops observed components outside the prefab root whose type a root-local view also
		// observes.
		int removed = StrayObserverRepair.Repair( prefab.gameObject );
		if ( removed > 0 )
		{
			_log( $"[{owner}] Repaired prefab {prefab.gameObject.name}: removed {removed} observed component(s) that belong to another prefab; its other PhotonView still syncs it." );
		}
		foreach ( PhotonView view in prefab.GetComponentsInChildren<PhotonView>( includeInactive: true ) )
		{
			// A view is repaired only if it has obsolete melee observations and
			// RegisterOwnedPrefab accepts its GameObject name for this owner.
			if ( !MeleeObservationRepair.HasObsoleteMelee( view )
				|| !MeleeObservationRepair.Modules.RegisterOwnedPrefab( view.gameObject.name, owner ) )
			{
				continue;
			}
			int melee = MeleeObservationRepair.Repair( view );
			if ( melee > 0 )
			{
				_log( $"[{owner}] Repaired prefab {view.gameObject.name}: removed {melee} obsolete ItemMelee observation(s); gameplay retained." );
			}
		}
	}

	/// <summary>
	/// Warnings is keyed by phase, "bundle" or "content", so at most two messages are ever logged.
	/// </summary>
	private static void Warn( string phase, Exception error )
	{
		// This is a grace-period audit, not a gameplay gate.  Keep a bounded number
		// of messages by failure kind so a schema change does not fail every prefab.
		if ( Warnings.Add( phase ) )
		{
			_log?.Invoke( $"Automatic prefab {phase} audit failed; original content registration continues: {error.GetBaseException().Message}" );
		}
	}
}
