// Stand-in for Unity (UnityEngine): colliders, rigidbodies and queries against them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }
    public class CharacterController : Collider { }
    public class Rigidbody : Component { }
    public static class Physics
    {
        // Called by the frame loop (EngineLoop) once a frame, after LateUpdate: sends OnTriggerEnter/OnTriggerExit.
        internal static void UpdateTriggers() { }
    }
    public struct RaycastHit { }
    public enum QueryTriggerInteraction { }
}
