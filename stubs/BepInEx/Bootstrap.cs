// Stand-in for the BepInEx mod loader: the chain loader that loads plug-ins.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader { }
}
