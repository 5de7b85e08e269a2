/*
 * Keeps the game from reacting to the player while the mod's windows or place mode are active. Two
 * conditions are used. Blocking, which also counts place mode, silences game keys, buttons, scroll
 * and Player input. WindowsUp, true only while a window is shown, stops the player controller,
 * makes the game act as if a menu is open, and keeps the cursor unlocked and visible. Each patch
 * swallows its own exceptions through Safety.Failed, leaving the game's value in place on failure.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    internal static class PanelInput
    {
        /// <summary>
        /// Place mode counts here but not in WindowsUp, so in place mode the game's keys are
        /// swallowed while the cursor patches leave the game's cursor handling alone.
        /// </summary>
        public static bool Blocking => HuskarlPanel.BlocksGameInput || PlaceMode.Active || SlotsPanel.IsOpen || MarblesPanel.IsOpen || PlinkoPanel.IsOpen || GuisePanel.IsOpen || BankPanel.IsOpen;
        public static bool WindowsUp => HuskarlPanel.WindowVisible || SlotsPanel.IsOpen || MarblesPanel.IsOpen || PlinkoPanel.IsOpen || GuisePanel.IsOpen || BankPanel.IsOpen;

        /// <summary>
        /// Returns without doing anything unless a world is loaded with a local player, so menus
        /// outside a world keep their cursor; otherwise it hides and locks the cursor.
        /// </summary>
        internal static void ReturnCursorToGame()
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                return;
            }
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }

    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput), new[] { typeof(bool) })]
    internal static class PlayerController_TakeInput_Patch
    {
        private static void Postfix(ref bool __result)
        {
            try
            {
                if (PanelInput.WindowsUp)
                {
                    // While a window is shown, the controller reads no input.
                    __result = false;
                }
            }
            catch (Exception error)
            {
                Safety.Failed("PlayerController.TakeInput", error);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.InInventoryEtc))]
    internal static class PlayerController_InInventoryEtc_Patch
    {
        private static void Postfix(ref bool __result)
        {
            try
            {
                if (PanelInput.WindowsUp)
                {
                    // Reporting true makes the game treat the player as being in a menu-like state
                    // while a window is shown.
                    __result = true;
                }
            }
            catch (Exception error)
            {
                Safety.Failed("PlayerController.InInventoryEtc", error);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    internal static class Player_TakeInput_Patch
    {
        private static void Postfix(ref bool __result)
        {
            try
            {
                if (PanelInput.Blocking)
                {
                    __result = false;
                }
            }
            catch (Exception error)
            {
                Safety.Failed("Player.TakeInput", error);
            }
        }
    }

    [HarmonyPatch(typeof(ZCursor), nameof(ZCursor.LockState), MethodType.Setter)]
    internal static class ZCursor_LockState_Patch
    {
        /// <summary>
        /// This runs as a prefix, so it rewrites the value before the setter runs. Any attempt by
        /// the game to lock the cursor while a window is up leaves it unlocked instead.
        /// </summary>
        private static void Prefix(ref CursorLockMode value)
        {
            try
            {
                if (PanelInput.WindowsUp)
                {
                    value = CursorLockMode.None;
                }
            }
            catch (Exception error)
            {
                Safety.Failed("ZCursor.set_LockState", error);
            }
        }
    }

    [HarmonyPatch(typeof(ZCursor), "SetVisible")]
    internal static class ZCursor_SetVisible_Patch
    {
        private static void Postfix()
        {
            try
            {
                if (PanelInput.WindowsUp)
                {
                    // This runs after the game's own visibility change, so it overrides a hide
                    // while a window is up.
                    Cursor.visible = true;
                }
            }
            catch (Exception error)
            {
                Safety.Failed("ZCursor.SetVisible", error);
            }
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class ZInput_GetMouseScrollWheel_Patch
    {
        private static void Postfix(ref float __result)
        {
            try
            {
                if (PanelInput.Blocking)
                {
                    // While blocking, every caller sees zero scroll.
                    __result = 0f;
                }
            }
            catch (Exception error)
            {
                Safety.Failed("ZInput.GetMouseScrollWheel", error);
            }
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown), new[] { typeof(KeyCode), typeof(bool) })]
    internal static class ZInput_GetKeyDown_Patch
    {
        private static void Postfix(ref bool __result)
        {
            try
            {
                // Only a true result is changed, since a false one already matches what blocking
                // wants. The same rule holds for GetKey, GetButtonDown and GetButton below.
                if (__result && PanelInput.Blocking)
                {
                    __result = false;
                }
            }
            catch (Exception error)
            {
                Safety.Failed("ZInput.GetKeyDown", error);
            }
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKey), new[] { typeof(KeyCode), typeof(bool) })]
    internal static class ZInput_GetKey_Patch
    {
        private static void Postfix(ref bool __result)
        {
            try
            {
                if (__result && PanelInput.Blocking)
                {
                    __result = false;
                }
            }
            catch (Exception error)
            {
                Safety.Failed("ZInput.GetKey", error);
            }
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) })]
    internal static class ZInput_GetButtonDown_Patch
    {
        private static void Postfix(ref bool __result)
        {
            try
            {
                if (__result && PanelInput.Blocking)
                {
                    __result = false;
                }
            }
            catch (Exception error)
            {
                Safety.Failed("ZInput.GetButtonDown", error);
            }
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) })]
    internal static class ZInput_GetButton_Patch
    {
        private static void Postfix(ref bool __result)
        {
            try
            {
                if (__result && PanelInput.Blocking)
                {
                    __result = false;
                }
            }
            catch (Exception error)
            {
                Safety.Failed("ZInput.GetButton", error);
            }
        }
    }
}
