using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace DrasaTro;

/// <summary>
/// DrasaTro's BepInEx entry: binds the settings, finds Venture Location Reset and applies the Harmony patches.
/// </summary>
[BepInPlugin(Guid, "DrasaTro", "1.0.0")]
[BepInDependency(LocationResetPlayer.LocationResetGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    const string Guid = "com.drasa.DrasaTro";

    internal static ManualLogSource Log = null!;

    void Awake()
    {
        // Log is set first, so Bind and the patches have a source to log to.
        Log = Logger;
        LocationResetPlayer.Bind(this);
        // PatchAll applies every Harmony patch class in this assembly.
        new Harmony(Guid).PatchAll();
    }
}
