// Stand-in for Unity (UnityEngine): rendering enums.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided }
    public enum IndexFormat { UInt16, UInt32 }
    // Values as the shaders read them when cast to int (SetInt("_ZTest", ...)).
    public enum CompareFunction { LessEqual = 4 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    // Values as the shaders read them when cast to int (SetInt("_SrcBlend", ...)).
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}
