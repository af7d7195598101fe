// Stand-in for the RosayValuablesAPI mod (not the real mod): a plug-in built against the older game API, so it still
// calls the seven-argument vignette and eight-argument explosion, and reads the avatar's removed camera transform field.
using BepInEx;
using UnityEngine;

namespace RosayValuablesAPI
{
    [BepInPlugin("Rosay.RosayValuablesAPI", "RosayValuablesAPI", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        public static void Flash(PostProcessing post, GameObject valuable) => post.VignetteOverride(Color.white, 0.6f, 0.5f, 1f, 1f, 0.5f, valuable);

        public static ParticlePrefabExplosion Explode(ParticleScriptExplosion explosion, Vector3 position, int damage) => explosion.Spawn(position, 1f, damage, damage, 1f, false, false, 1f);

        /// <summary>Where the local player looks from.</summary>
        public static Transform Eyes(PlayerAvatar avatar) => avatar.localCameraTransform;
    }
}
