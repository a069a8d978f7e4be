// Stand-ins for the two mods DrasaTro works with: Venture Location Reset, whose TryReset clears what stands in a
// location's area, and Dual Wield, whose offhand equip check is the call that Humanoid.EquipItem has lost.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine.SceneManagement;

namespace VentureValheim.LocationReset
{
    [BepInPlugin("com.orianaventure.mod.LocationReset", "Location Reset", "1.0.0")]
    public class LocationResetPlugin : BaseUnityPlugin { }

    public class LocationReset
    {
        static readonly ManualLogSource Log = new("Location Reset");

        public static LocationReset Instance { get; } = new();

        /// <summary>Clears the graves, pieces and terrain changes in the location's area. Players stay.</summary>
        public bool TryReset(LocationProxy location, int hash, bool force)
        {
            var zone = ZoneSystem.instance?.GetLocation(hash);
            if (zone == null) return false;
            var center = location.transform.position;
            var radius = zone.m_exteriorRadius;
            var cleared = new List<string>();
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                var x = root.transform.position.x - center.x;
                var z = root.transform.position.z - center.z;
                if (x * x + z * z > radius * radius) continue;
                if (root.GetComponent<TombStone>() == null && root.GetComponent<Piece>() == null &&
                    root.GetComponent<TerrainModifier>() == null) continue;
                UnityEngine.Object.Destroy(root);
                cleared.Add(root.name);
            }
            Log.LogInfo($"Reset {zone.m_prefabName}, cleared: {(cleared.Count == 0 ? "nothing" : string.Join(", ", cleared))}.");
            return true;
        }
    }
}

namespace DualWield
{
    [BepInPlugin("DualWield", "Dual Wield", "1.0.0")]
    public class DualWield : BaseUnityPlugin
    {
        public static class Patch_Humanoid_EquipItem
        {
            /// <summary>With a one-handed weapon in the right hand, the item goes to the left hand and true is returned.</summary>
            public static bool CheckDualOneHandedWeaponEquip(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
            {
                var right = __instance.m_rightItem;
                if (right == null || right == item || right.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
                    return false;
                __instance.UnequipItem(__instance.m_leftItem, triggerEquipEffects);
                __instance.m_leftItem = item;
                return true;
            }
        }
    }
}
