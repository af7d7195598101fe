using UnityEngine;

namespace ValuablesPatchpack {
	internal sealed partial class ValuableRescue {
		/// <summary>
		/// Cheap guards with no physics queries, asked before every inspection and again around each
		/// destination try. False for every reason Why names. The remaining guards fall under
		/// "other": an equipped item, a multiplayer body without a network transform (the teleport
		/// would not reach the other players), a joint or puzzle parent, and a shop item the
		/// registry does not confirm as a mission item (truck equipment and later drops).
		/// </summary>
		static bool Eligible(Context context, Spawn spawn) {
			Component root = spawn.Root;
			if (root == null || !OrdinaryVolume(spawn.Origin)) return false;
			PhysGrabObject body = root.GetComponent<PhysGrabObject>();
			if (body == null || body.rb == null || SemiFunc.IsMultiplayer() && _networkTransform(body) == null) return false;
			ItemEquippable equippable = root.GetComponent<ItemEquippable>();
			if (equippable != null && _spot(equippable) != null) return false;
			if (spawn.ShopItem != null && (!_shopItems.Value || !MissionItemRegistry.TryGet(spawn.ShopItem, out _))) return false;
			if (spawn.Item != null && !ValuableRescuePolicy.ValueReady(_priced(spawn.Item), _original(spawn.Item), _current(spawn.Item))) return false;
			if (!ValuableRescuePolicy.Stationary((body.transform.position - spawn.InitialPosition).sqrMagnitude, body.rb.linearVelocity.sqrMagnitude)) return false;
			return ValuableRescuePolicy.Eligible(_enabled.Value, Authority(), ReferenceEquals(context.Generator, LevelGenerator.Instance),
				!_neverGrabbed(body), body.grabbed, spawn.Item != null && _discovered(spawn.Item), spawn.Item != null && _committed(spawn.Item),
				body.rb.isKinematic, root.GetComponentInChildren<Joint>() != null, root.GetComponentInParent<ValuablePropSwitch>() != null);
		}
	}
}
