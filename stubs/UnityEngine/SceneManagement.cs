// Stand-in for Unity (UnityEngine): scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public struct Scene { }
    public static class SceneManager { }
}
