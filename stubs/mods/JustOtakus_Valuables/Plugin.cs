// Stand-in for the JustOtakus_Valuables mod (not the real mod): a plug-in built against the older game and engine APIs,
// so it still calls the eight-argument explosion and chat message and the one-argument break, and uses the physics
// material under its old name.
using BepInEx;
using UnityEngine;

namespace JustOtakus_Valuables
{
    [BepInPlugin("JustOtaku.JustOtakus_Valuables", "JustOtakus_Valuables", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>A valuable that blows up, says so and breaks.</summary>
        public static ParticlePrefabExplosion Pop(ParticleScriptExplosion explosion, ChatManager chat, PhysGrabObjectImpactDetector impact, Vector3 position)
        {
            var blast = explosion.Spawn(position, 0.5f, 10, 10, 1f, false, false, 1f);
            chat.PossessChat(ChatManager.PossessChatID.None, "Pop!", 1f, Color.magenta, 0f, false, 0, null);
            impact.DestroyObject(true);
            return blast;
        }

        /// <summary>The bouncy material of the mod's plush valuables.</summary>
        public static object Plush() => new PhysicMaterial { name = "Plush" };
    }
}
