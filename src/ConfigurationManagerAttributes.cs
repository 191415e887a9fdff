namespace TamarackIsland
{
    /// <summary>
    /// Settings for how BepInEx's ConfigurationManager (the F1 window) shows one entry. It finds
    /// this class by its name among a ConfigDescription's tags and reads its fields by name, so
    /// both must stay as they are; a field left null keeps the window's default.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>False hides the entry from the window (a value the mod keeps for itself).</summary>
        public bool? Browsable;
    }
}
