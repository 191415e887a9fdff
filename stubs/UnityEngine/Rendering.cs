// Stand-in for Unity (UnityEngine): rendering enums.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { }
    public enum IndexFormat { }
    public enum CompareFunction { }
    public enum LightProbeUsage { }
    public enum ReflectionProbeUsage { }
    public enum BlendMode { }
}
