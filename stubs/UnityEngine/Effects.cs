// Stand-in for Unity (UnityEngine): particle systems, cloth and audio: their settings as fields, nothing simulated or played.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ParticleSystem : Component { }
    public class ParticleSystemRenderer : Renderer { }
    public enum ParticleSystemSimulationSpace { }
    public enum ParticleSystemRenderMode { }
    public enum ParticleSystemShapeType { }
    public enum ParticleSystemStopBehavior { }
    public enum ParticleSystemScalingMode { }
    public enum ParticleSystemSortMode { }
    public enum ParticleSystemAnimationType { }
    public class Cloth : Component { }
    public struct ClothSkinningCoefficient { }
    public class AudioClip : Object { }
    public class AudioSource : Behaviour { }
    public enum AudioSourceCurveType { }
    public enum AudioRolloffMode { }
}
