using HarmonyLib;
using UnityEngine.Scripting;

namespace Uncover
{
    // Both XUiC_CompassWindow entry points are patched together. Gated on Enabled, not
    // on Position: with the minimap Off the native compass markers stay.
    [Preserve]
    [HarmonyPatch(typeof(XUiC_CompassWindow), "updateNavObjects")]
    public static class CompassHideNavObjectsPatch {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original, so native markers update only
        /// while the minimap is disabled.
        /// </summary>
        [Preserve] public static bool Prefix() => !MinimapSettings.Enabled;
    }

    [Preserve]
    [HarmonyPatch(typeof(XUiC_CompassWindow), "updateMarkers")]
    public static class CompassHideMarkersPatch {
        [Preserve] public static bool Prefix() => !MinimapSettings.Enabled;
    }
}
