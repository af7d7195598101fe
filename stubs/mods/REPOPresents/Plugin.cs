// Stand-in for the REPOPresents mod (not the real mod): a plug-in built against the older game and REPOLib APIs. It
// registers, spawns and looks up valuables with REPOLib's old calls, reads the level pools as GameObject lists, and
// calls the old chat, hurt, break and sound-loop signatures.
using System.Collections.Generic;
using BepInEx;
using REPOLib.Modules;
using UnityEngine;

namespace REPOPresents
{
    [BepInPlugin("REPOPresents", "REPOPresents", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        public static void Register(GameObject prefab) => Valuables.RegisterValuable(prefab);

        /// <summary>Spawns a fresh copy of <paramref name="valuable"/>'s registered prefab.</summary>
        public static GameObject Respawn(ValuableObject valuable, Vector3 position) => Valuables.SpawnValuable(valuable, position, Quaternion.identity);

        public static void Announce(ChatManager chat, string message) => chat.PossessChat(ChatManager.PossessChatID.None, message, 1f, Color.white, 0f, false, 0, null);

        /// <summary>A present that bursts hurts the player standing at <paramref name="position"/>.</summary>
        public static void Burst(PlayerHealth health, int damage, Vector3 position) => health.HurtOther(damage, position, false, -1);

        public static void Break(PhysGrabObjectImpactDetector impact) => impact.DestroyObject(true);

        public static void Jingle(Sound loop, bool playing) => loop.PlayLoop(playing, 1f, 1f, 1f);
    }

    public static partial class ValuableUtil
    {
        /// <summary>The preset's valuables of one volume type (0 tiny … 6 very tall).</summary>
        public static List<GameObject> GetValuablesByVolumeType(LevelValuables preset, int volume)
        {
            var valuables = new List<GameObject>();
            switch (volume)
            {
                case 0: valuables.AddRange(preset.tiny); break;
                case 1: valuables.AddRange(preset.small); break;
                case 2: valuables.AddRange(preset.medium); break;
                case 3: valuables.AddRange(preset.big); break;
                case 4: valuables.AddRange(preset.wide); break;
                case 5: valuables.AddRange(preset.tall); break;
                case 6: valuables.AddRange(preset.veryTall); break;
            }
            return valuables;
        }
    }

    /// <summary>A wrapped valuable; when it goes, the valuable of the same name is spawned in its place.</summary>
    public partial class ValuablePresent : MonoBehaviour
    {
        void OnDestroy()
        {
            if (gameObject.GetComponent<ValuableObject>() == null) return;
            ValuableObject inside = Valuables.GetValuableByName(gameObject.name);
            if (inside != null) Valuables.SpawnValuable(inside, transform.position, transform.rotation);
        }
    }
}
