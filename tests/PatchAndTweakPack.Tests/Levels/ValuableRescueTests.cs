using System.Linq;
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
        LevelWorld.Run("Level - Rescue");
        new GameObject("Game Director").AddComponent<GameDirector>();
        var player = new GameObject("Player").AddComponent<PlayerAvatar>();
        player.isLocal = true;
        player.transform.position = new Vector3(-8f, 0f, -8f);
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        var director = new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        var module = new GameObject("Module").AddComponent<Module>().transform;
        LevelWorld.Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f), module);
        LevelWorld.Box("Wall", Vector3.up, Vector3.one * 2f, module);
        NavMesh.AddWalkableArea(Vector3.zero, 40f, 40f);
        ValuableVolume inWall = LevelWorld.Volume(module, Vector3.up), clear = LevelWorld.Volume(module, new Vector3(6f, 0.21f, 6f));
        PrefabRef cube = LevelWorld.Valuable("Valuables/Valuable Rescue Cube");
        int from = host.Lines.Length;
        try
        {
            // Generation puts two valuables inside the wall; a player has already picked one up.
            ValuableObject trapped = director.SpawnValuable(cube, inWall), held = director.SpawnValuable(cube, inWall);
            held.GetComponent<PhysGrabObject>().hasNeverBeenGrabbed = false;
            generator.Generated = true;
            for (int frame = 0; frame < 3000 && !host.Since(from).Any(l => l.Contains("Trapped valuable rescue: tracked")); frame++)
                PlayerLoopStandIn.Step(1, 0.05f);

            Assert.Equal(clear.transform.position, trapped.transform.position);
            Assert.Equal(inWall.transform.position, held.transform.position);
            Assert.Contains(host.Since(from), l => l.Contains("relocated Valuable Rescue Cube(Clone) to a clear Medium spawn."));
            Assert.Contains(host.Since(from), l => l.Contains("tracked 2, trapped candidates 1, relocated 1, no safe spot 0, unconfirmed 0. Skipped: found or held 1."));
        }
        finally { NavMesh.RemoveAllNavMeshData(); }
    }
}
