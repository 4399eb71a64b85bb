// Stand-in for the Unity engine's SceneManagement (see README.md): one active scene by name; LoadScene ends the
// scene's objects (not those kept with DontDestroyOnLoad, nor prefab assets) and raises sceneLoaded.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single = 0, Additive = 1 }

public struct Scene
{
    internal string m_name;
    internal int m_handle;

    public string name => m_name ?? "";
    public int handle => m_handle;
    public int buildIndex => -1;
    public bool isLoaded => m_handle != 0;
    public bool IsValid() => m_handle != 0;

    public GameObject[] GetRootGameObjects()
    {
        var roots = new List<GameObject>();
        foreach (GameObject go in EngineLoop.AllGameObjects())
            if (!go.m_destroyed && !go.IsPrefabAsset && go.m_transform.m_parent == null) roots.Add(go);
        return roots.ToArray();
    }

    public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
    public static bool operator !=(Scene a, Scene b) => a.m_handle != b.m_handle;
    public override bool Equals(object other) => other is Scene s && s == this;
    public override int GetHashCode() => m_handle;
}

public static class SceneManager
{
    private static int s_nextHandle = 1;
    private static Scene s_active = new Scene { m_name = "main", m_handle = s_nextHandle++ };

    public static event Action<Scene, LoadSceneMode> sceneLoaded;
    public static event Action<Scene> sceneUnloaded;
    public static event Action<Scene, Scene> activeSceneChanged;

    public static int sceneCount => 1;

    public static Scene GetActiveScene() => s_active;

    public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

    public static void LoadScene(string sceneName, LoadSceneMode mode)
    {
        Scene old = s_active;
        var scene = new Scene { m_name = sceneName, m_handle = s_nextHandle++ };
        if (mode == LoadSceneMode.Single)
        {
            foreach (GameObject go in old.GetRootGameObjects())
                if (!go.m_dontDestroyOnLoad) Object.DestroyImmediate(go);
            sceneUnloaded?.Invoke(old);
            s_active = scene;
            activeSceneChanged?.Invoke(old, scene);
        }
        sceneLoaded?.Invoke(scene, mode);
    }

    public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
    {
        LoadScene(sceneName, mode);
        var op = new AsyncOperation();
        op.isDone = true;
        return op;
    }
}
