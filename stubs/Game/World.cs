// Stand-in engine's controls for the host program (not part of the game's API): scene loading,
// objects outside any scene (prefabs and assets), and the frame clock.
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;

namespace GameStandIn;

public static class World
{
    private static int _buildIndex;

    /// <summary>Replaces the loaded scene with a new one that <paramref name="build"/> fills, and makes it active.</summary>
    public static void LoadScene(string name, Action build)
    {
        var old = SceneManager.ActiveSceneData;
        if (old != null)
        {
            foreach (var root in old.Roots.ToList()) Object.Destroy(root);
            old.Loaded = false;
        }
        SceneManager.ActiveSceneData = new SceneData(name, ++_buildIndex) { Loaded = true };
        build();
    }

    /// <summary>An object outside any scene, as a loaded prefab is.</summary>
    public static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.MoveToScene(null);
        return go;
    }

    /// <summary>Keeps an object across scene loads.</summary>
    public static GameObject Persistent(string name)
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    /// <summary>Advances the clock by one frame.</summary>
    public static void Advance(float dt)
    {
        Time.deltaTime = dt;
        Time.time += dt;
        Time.unscaledTime += dt;
        Time.realtimeSinceStartup += dt;
        Time.frameCount++;
    }
}
