// Stand-in for the older UnityEngine.PhysicsModule (not the real engine): the material class under its old name, which
// later engines renamed to PhysicsMaterial. Compile-only, for the mod stand-ins that still use it.
namespace UnityEngine
{
    public class PhysicMaterial : Object { }
}
