// Stand-in for the BepInEx mod loader: configuration.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public class ConfigDescription { }
    public abstract class AcceptableValueBase { }
    public class AcceptableValueRange<T> : AcceptableValueBase { }
    public class AcceptableValueList<T> : AcceptableValueBase { }
    public abstract class ConfigEntryBase { }
    public class ConfigEntry<T> : ConfigEntryBase { }
    public class SettingChangedEventArgs : EventArgs { }
    public class ConfigDefinition { }
}
