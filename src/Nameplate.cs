/*
 * Removes enemy-HUD entries, and their nameplate objects, for a given character and for any entry
 * whose character no longer exists. The game's private HUD table and its per-entry GUI field are
 * found by reflection once, on first use. If the table field cannot be found, one warning is
 * logged and every later call returns without doing anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    internal static class Nameplate
    {
        private static FieldInfo _huds;
        private static FieldInfo _gui;
        private static bool _looked;
        private static bool _saidItIsGone;

        private static void Look()
        {
            if (_looked)
            {
                return;
            }
            // Set before the lookup so that a failing lookup is not retried on every call; the
            // fields simply stay null.
            _looked = true;
            try
            {
                _huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
                var hudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
                if (hudData != null)
                {
                    _gui = AccessTools.Field(hudData, "m_gui");
                }
            }
            catch (Exception error)
            {
                Safety.Failed("Nameplate.Look", error);
            }

            if (_huds == null && !_saidItIsGone)
            {
                _saidItIsGone = true;
                HuskarlPlugin.Log.LogWarning("Huskarl: EnemyHud.m_huds was not found, so NPC " + "nameplates cannot be tidied up when a body is removed. Nothing is broken by this " + "on its own.");
            }
        }

        internal static void Forget(Character character)
        {
            try
            {
                Look();
                if (_huds == null)
                {
                    return;
                }

                var hud = EnemyHud.instance;
                if (hud == null)
                {
                    return;
                }

                var table = _huds.GetValue(hud) as IDictionary;
                if (table == null)
                {
                    return;
                }

                // Keys are collected first and removed in a second loop, because removing from the
                // dictionary while enumerating it would throw. The list is created only when
                // something matches, so a call with nothing to remove allocates nothing.
                List<object> forgotten = null;
                foreach (DictionaryEntry pair in table)
                {
                    var key = pair.Key as Character;
                    // The key is typed as Character, so Unity's null check also treats a destroyed
                    // character as null and its entry is swept. A key that is not a Character at
                    // all is swept too.
                    var forget = key == null;
                    // Compared by reference, so only this exact instance matches. Passing a null
                    // character matches nothing here, which leaves only the stale entries to be
                    // removed.
                    if (character != null && pair.Key == (object)character)
                    {
                        forget = true;
                    }
                    if (!forget)
                    {
                        continue;
                    }
                    if (forgotten == null)
                    {
                        forgotten = new List<object>();
                    }
                    forgotten.Add(pair.Key);
                }

                if (forgotten == null)
                {
                    return;
                }

                foreach (var key in forgotten)
                {
                    // Without the GUI field the entry is still removed from the table, but its
                    // nameplate object is left in the scene.
                    if (_gui != null)
                    {
                        var data = table[key];
                        var nameplate = data == null ? null : _gui.GetValue(data) as GameObject;
                        if (nameplate != null)
                        {
                            UnityEngine.Object.Destroy(nameplate);
                        }
                    }
                    table.Remove(key);
                }
            }
            catch (Exception error)
            {
                Safety.Failed("Nameplate.Forget", error);
            }
        }
    }
}
