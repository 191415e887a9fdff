// Stand-in for the BepInEx mod loader: logging.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource { }
}
