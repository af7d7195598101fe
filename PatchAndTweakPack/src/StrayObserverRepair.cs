using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack;

/// <summary>
/// A prefab's PhotonView can observe components that lie outside the prefab root.
/// Remove only those observers whose component type is also observed inside the root
/// by another root-local PhotonView.
/// </summary>
internal static class StrayObserverRepair
{
	internal static int Repair( GameObject root )
	{
		PhotonView[] views = root.GetComponentsInChildren<PhotonView>( includeInactive: true );
		int removed = 0;
		// Removal touches only outside components, while Covered counts only inside ones, so the
		// order of the views does not change the result.
		foreach ( PhotonView view in views )
		{
			if ( view.ObservedComponents == null )
			{
				continue;
			}
			// Null entries are kept. An outside component is removed only when a component of the
			// exact same type inside the root is observed by some view, possibly this one.
			removed += view.ObservedComponents.RemoveAll( component =>
				component != null && !Inside( component, root ) && Covered( views, root, component.GetType() ) );
		}
		return removed;
	}

	private static bool Inside( Component component, GameObject root )
		=> component.transform.IsChildOf( root.transform );

	private static bool Covered( PhotonView[] views, GameObject root, Type type )
	{
		foreach ( PhotonView view in views )
		{
			if ( view.ObservedComponents == null )
			{
				continue;
			}
			foreach ( Component observed in view.ObservedComponents )
			{
				if ( observed != null && observed.GetType() == type && Inside( observed, root ) )
				{
					return true;
				}
			}
		}
		return false;
	}
}
