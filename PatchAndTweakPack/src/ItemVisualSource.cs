using UnityEngine;

namespace ValuablesPatchpack;

/// <summary>
/// Marks a runtime visual provider with its owning module and prefab name.
/// </summary>
public sealed class ItemVisualSource : MonoBehaviour
{
	/// <summary>
	/// These are public fields, so Unity serializes them with the component.
	/// </summary>
	public string Owner;
	public string PrefabName;
}
