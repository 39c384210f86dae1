using HarmonyLib;
namespace qol;

public partial class QOLPlugin
{
    // Gives each weapon selector of the aircraft-selection menu its hover description; selectionMenu is set
    // here, before the component's Start copies it to the dropdown entries.
    [HarmonyPatch(typeof(AircraftSelectionMenu), nameof(AircraftSelectionMenu.SetupWeaponSelectors))]
    public static class WeaponSelectorHoverPatch
    {
        [HarmonyPostfix]
        static void Postfix(AircraftSelectionMenu __instance)
        {
            foreach (WeaponSelector selector in __instance.weaponSelectors)
                if (selector.GetComponent<WeaponSelectorDescriptionOnHover>() == null)
                    selector.gameObject.AddComponent<WeaponSelectorDescriptionOnHover>().selectionMenu = __instance;
        }
    }
}
