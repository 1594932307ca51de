using HarmonyLib;
using UnityEngine;

namespace CardTable
{
    // A click on the window never paints on what is behind it.
    //
    // While an active painter has the mouse over the window, its Update is
    // skipped and its previous stroke point is cleared, so no stroke carries
    // on once the mouse leaves the window.
    [HarmonyPatch(typeof(QuadPainterGPU), "Update")]
    internal static class PaintPatch
    {
        private static readonly AccessTools.FieldRef<QuadPainterGPU, Vector2> PreviousUV =
            AccessTools.FieldRefAccess<QuadPainterGPU, Vector2>("previousUV");

        private static bool Prefix(QuadPainterGPU __instance)
        {
            if (__instance.IsActive && TableWindow.IsMouseOver)
            {
                // -1 marks no previous point, so a stroke begun after the mouse leaves draws no
                // line back to the last point.
                PreviousUV(__instance).x = -1f;
                // Only an active painter is skipped; an inactive one runs as normal.
                return false;
            }

            return true;
        }
    }
}
