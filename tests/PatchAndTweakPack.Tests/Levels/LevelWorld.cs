using System.Linq;
using PatchAndTweakPack.Tests.Core;
using UnityEngine;

namespace PatchAndTweakPack.Tests.Levels;

/// <summary>Level pieces built in the game stand-in: the run in a level, solid map boxes and valuable volumes.</summary>
internal static class LevelWorld
{
    /// <summary>A run manager in the normal level <paramref name="name"/>, with its disposal arena and lobbies.</summary>
    public static RunManager Run(string name)
    {
        var run = new GameObject("Run Manager").AddComponent<RunManager>();
        run.levelCurrent = Level(name);
        run.levels.Add(run.levelCurrent);
        run.levelArena = Level("Level - Arena");
        run.levelLobby = Level("Level - Lobby");
        run.levelLobbyMenu = Level("Level - Lobby Menu");
        return run;
    }

    public static Level Level(string name)
    {
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = name;
        return level;
    }

    /// <summary>A box collider of <paramref name="size"/> centred on <paramref name="position"/>.</summary>
    public static GameObject Box(string name, Vector3 position, Vector3 size, Transform parent = null)
    {
        var box = new GameObject(name);
        box.transform.SetParent(parent);
        box.transform.position = position;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    /// <summary>A grabbable body with its Rigidbody.</summary>
    public static PhysGrabObject Body(string name)
    {
        var body = new GameObject(name);
        body.AddComponent<Rigidbody>();
        return body.AddComponent<PhysGrabObject>();
    }

    /// <summary>
    /// A level being generated for the trapped valuable rescue: a walkable floor, the local player in a corner
    /// and a module with a 2 m wall centred on (0, 1, 0) to build in. Remove the navmesh after use.
    /// </summary>
    public static (ValuableDirector Director, LevelGenerator Generator, Transform Module) RescueLevel()
    {
        Run("Level - Rescue");
        new GameObject("Game Director").AddComponent<GameDirector>();
        var player = new GameObject("Player").AddComponent<PlayerAvatar>();
        player.isLocal = true;
        player.transform.position = new Vector3(-8f, 0f, -8f);
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        var director = new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        var module = new GameObject("Module").AddComponent<Module>().transform;
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f), module);
        Box("Wall", Vector3.up, Vector3.one * 2f, module);
        UnityEngine.AI.NavMesh.AddWalkableArea(Vector3.zero, 40f, 40f);
        return (director, generator, module);
    }

    /// <summary>Ends generation and runs frames until the rescue logs its summary, which it returns.</summary>
    public static string Rescue(LevelGenerator generator, HostFixture host, int from)
    {
        generator.Generated = true;
        for (int frame = 0; frame < 3000; frame++)
        {
            PlayerLoopStandIn.Step(1, 0.05f);
            string summary = host.Since(from).FirstOrDefault(l => l.Contains("Trapped valuable rescue: tracked"));
            if (summary != null) return summary;
        }
        return null;
    }

    public static ValuableVolume Volume(Transform module, Vector3 position)
    {
        var volume = new GameObject("Valuable Volume Medium");
        volume.transform.SetParent(module);
        volume.transform.position = position;
        var spot = volume.AddComponent<ValuableVolume>();
        spot.VolumeType = ValuableVolume.Type.Medium;
        return spot;
    }

    /// <summary>A loadable valuable prefab: a 0.4 m cube body worth 1000 to 2000.</summary>
    public static PrefabRef Valuable(string path)
    {
        var cube = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        cube.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        cube.AddComponent<Rigidbody>();
        cube.AddComponent<Photon.Pun.PhotonTransformView>();
        cube.AddComponent<PhysGrabObject>();
        cube.AddComponent<ValuableObject>().valuePreset = new Value { valueMin = 1000f, valueMax = 2000f };
        Resources.Add(path, cube);
        return new PrefabRef { ResourcePath = path };
    }
}
