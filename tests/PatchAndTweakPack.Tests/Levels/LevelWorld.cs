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

    static Level Level(string name)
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
