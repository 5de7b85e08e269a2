/*
 * Adds a small grey, right-aligned mark to the end of an item's tooltip when the item's custom
 * data says it is disguised and a non-empty mark text exists. Every other item keeps the tooltip
 * the game built.
 */
using System;
using HarmonyLib;

namespace BRATAVIK.Huskarl
{
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(int) })]
    internal static class ItemTooltipGuisePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            try
            {
                if (__instance == null || __instance.m_customData == null)
                {
                    return;
                }

                if (!Guise.IsGuised(__instance.m_customData))
                {
                    return;
                }

                var mark = Guise.TooltipMark(__instance.m_customData);
                if (string.IsNullOrEmpty(mark))
                {
                    return;
                }

                // The mark goes on its own line after the game's text. Any exception is thrown
                // before this assignment, so on failure the tooltip stays unchanged.
                __result = __result + "\n<align=right><size=80%><color=#6E7C8A>" + mark + "</color></size></align>";
            }
            catch (Exception error)
            {
                Safety.Failed("ItemData.GetTooltip", error);
            }
        }
    }
}
