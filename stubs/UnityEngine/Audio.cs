// Stand-in for Unity (UnityEngine): audio mixers.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}
