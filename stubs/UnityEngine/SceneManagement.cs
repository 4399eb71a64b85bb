// Stand-in for the Unity engine's SceneManagement (see README.md).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single = 0, Additive = 1 }
