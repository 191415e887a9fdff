// Stand-in for Unity (UnityEngine): audio mixers.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }

    // A mixer's saved state; nothing is mixed here, so moving to it does nothing.
    public class AudioMixerSnapshot : UnityEngine.Object
    {
        public void TransitionTo(float timeToReach) { }
    }
}
