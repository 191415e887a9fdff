// Stand-in for the BepInEx mod loader: plug-in base, attributes, paths.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour { }
    [AttributeUsage(AttributeTargets.Class)] public class BepInPlugin : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class BepInDependency : Attribute { }
    public class PluginInfo { }
    public static class Paths { }
}
