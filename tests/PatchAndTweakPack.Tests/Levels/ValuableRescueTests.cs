/*
 * Exercises the trapped valuable rescue on a level with a nav mesh built by
 * LevelWorld.RescueLevel. Valuables are spawned through the director into ValuableVolumes.
 * LevelWorld.Rescue runs the generator's pass and returns the summary line, and the tests compare
 * final positions and that summary. Every test removes all NavMesh data in finally, so one test's
 * mesh cannot serve paths in the next. The log offset taken before spawning limits the log checks
 * to this test's output.
 */
using System.Reflection;
using PatchAndTweakPack.Tests.Core;
using PatchAndTweakPack.Tests.Mods;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace PatchAndTweakPack.Tests.Levels;

/// <summary>The trapped valuable rescue, on a level generated in the game stand-in.</summary>
[Collection("Host")]
public class ValuableRescueTests(HostFixture host)
{
    [Fact]
    public void ValuableSpawnedInAWallMovesToAClearReachableSpotAndAHeldOneStays()
    {
        using var scene = new Scene();
        using var enabled = Pack.Set("Trapped valuable rescue", "Enabled", true);
        var (director, generator, module) = LevelWorld.RescueLevel();
        // The volume at (0, 1, 0) lies inside the module's wall. The one at (6, 0.21, 6) is on
        // open floor and is the only clear spot.
        ValuableVolume inWall = LevelWorld.Volume(module, Vector3.up), clear = LevelWorld.Volume(module, new Vector3(6f, 0.21f, 6f));
        PrefabRef cube = LevelWorld.Valuable("Valuables/Valuable Rescue Cube");
        int from = host.Lines.Length;
        try
        {
            // Generation puts two valuables inside the wall; a player has already picked one up.
            ValuableObject trapped = director.SpawnValuable(cube, inWall), held = director.SpawnValuable(cube, inWall);
            // Marked as already grabbed, so it is tracked but skipped as found or held, and it
            // stays inside the wall.
            held.GetComponent<PhysGrabObject>().hasNeverBeenGrabbed = false;
            string summary = LevelWorld.Rescue(generator, host, from);

            Assert.Equal(clear.transform.position, trapped.transform.position);
            Assert.Equal(inWall.transform.position, held.transform.position);
            Assert.Contains(host.Since(from), l => l.Contains("relocated Valuable Rescue Cube(Clone) to a clear Medium spawn."));
            Assert.Contains("tracked 2, trapped candidates 1, relocated 1, no safe spot 0, unconfirmed 0. Skipped: found or held 1.", summary);
        }
        finally { NavMesh.RemoveAllNavMeshData(); }
    }

    [Fact]
    public void ValuableInAWallSafeAndMissionItemsWithTheirSwitchOffAreLeftAlone()
    {
        using var scene = new Scene();
        using var enabled = Pack.Set("Trapped valuable rescue", "Enabled", true);
        using var shopItems = Pack.Set("Trapped valuable rescue", "Include mission shop items", false);
        var (director, generator, module) = LevelWorld.RescueLevel();
        // A 2 unit box named Wall Safe around (0, 1, -6). The valuable spawned in it is enclosed
        // on purpose and must not be moved.
        LevelWorld.Box("Wall Safe", new Vector3(0f, 1f, -6f), Vector3.one * 2f, module);
        ValuableVolume inWall = LevelWorld.Volume(module, Vector3.up), inSafe = LevelWorld.Volume(module, new Vector3(0f, 1f, -6f));
        // Two clear spots on the floor, so the wedged valuable has somewhere to go.
        LevelWorld.Volume(module, new Vector3(6f, 0.21f, 6f));
        LevelWorld.Volume(module, new Vector3(6f, 0.21f, -6f));
        PrefabRef cube = LevelWorld.Valuable("Valuables/Valuable Storage Cube");
        int from = host.Lines.Length;
        try
        {
            // Generation wedges one valuable in the wall, keeps one in the safe and places a shop item for the mission.
            director.SpawnValuable(cube, inWall);
            ValuableObject kept = director.SpawnValuable(cube, inSafe);
            // A mission shop item, left alone because the include switch is off.
            new GameObject("Item Drone").AddComponent<ItemAttributes>();
            string summary = LevelWorld.Rescue(generator, host, from);

            Assert.Equal(inSafe.transform.position, kept.transform.position);
            Assert.Contains("tracked 2, trapped candidates 1, relocated 1, no safe spot 0, unconfirmed 1. Skipped: none.", summary);
        }
        finally { NavMesh.RemoveAllNavMeshData(); }
    }

    [Fact]
    public void TrappedValuableTriesNoMoreSpotsThanAttemptsPerItem()
    {
        using var scene = new Scene();
        using var enabled = Pack.Set("Trapped valuable rescue", "Enabled", true);
        // One attempt per item, so the first spot tried decides the outcome.
        using var attempts = Pack.Set("Trapped valuable rescue", "Attempts per item", 1);
        var (director, generator, module) = LevelWorld.RescueLevel();
        ValuableVolume inWall = LevelWorld.Volume(module, Vector3.up);
        // A second spot half a unit from the first, still inside the wall, so a try there fails.
        LevelWorld.Volume(module, new Vector3(0.5f, 1f, 0f));
        LevelWorld.Volume(module, new Vector3(6f, 0.21f, 6f));
        PrefabRef cube = LevelWorld.Valuable("Valuables/Valuable Attempts Cube");
        int from = host.Lines.Length;
        try
        {
            ValuableObject trapped = director.SpawnValuable(cube, inWall);
            // Spots are tried from a random start in a shuffled list; always drawing 0 fixes the order: the other spot
            // in the wall first, then the clear one.
            object rescue = Pack.Type("ValuableRescue").GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            object context = rescue.GetType().GetField("_active", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(rescue);
            context.GetType().GetField("Random", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(context, new FirstDraw());
            string summary = LevelWorld.Rescue(generator, host, from);

            Assert.Equal(inWall.transform.position, trapped.transform.position);
            // The only try went to the other wall spot, so the item keeps its position and counts
            // as having no safe spot.
            Assert.Contains("tracked 1, trapped candidates 1, relocated 0, no safe spot 1, unconfirmed 0.", summary);
        }
        finally { NavMesh.RemoveAllNavMeshData(); }
    }

    /// <summary>
    /// Only Next(int) is overridden, so that overload always draws index 0 while the other Random
    /// members keep their normal behavior.
    /// </summary>
    private sealed class FirstDraw : System.Random
    {
        public override int Next(int maxValue) => 0;
    }
}
