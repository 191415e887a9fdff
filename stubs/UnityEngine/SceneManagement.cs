// Stand-in for Unity (UnityEngine): scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    // One scene holds every object; prefab assets are in none (handle 0), DontDestroyOnLoad objects in their own.
    public struct Scene
    {
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public bool IsValid() => handle != 0;
    }
    public static class SceneManager { }
}
