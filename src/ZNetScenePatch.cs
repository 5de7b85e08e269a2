/*
 * Re-attaches HuskarlNpc whenever the game builds an object from a ZDO carrying a non-empty
 * Huskarl role, so NPCs placed earlier come back as NPCs when their objects are recreated. Objects
 * that already have the component are left unchanged, so they never get a second copy.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
    internal static class ZNetSceneCreateObjectPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO zdo, GameObject __result)
        {
            try
            {
                if (__result == null || zdo == null)
                {
                    return;
                }

                var role = zdo.GetString(Keys.Role, "");
                if (string.IsNullOrEmpty(role))
                {
                    return;
                }

                if (__result.GetComponent<HuskarlNpc>() != null)
                {
                    return;
                }

                __result.AddComponent<HuskarlNpc>();
            }
            catch (Exception error)
            {
                Safety.Failed("ZNetScene.CreateObject", error);
            }
        }
    }
}
