// Stand-in for the host game: its outline effect (namespace cakeslice).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace cakeslice
{
    public class Outline : MonoBehaviour { }
}
