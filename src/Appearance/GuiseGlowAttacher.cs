/*
 * Once a second, on clients with a UI, scans every player and adds a GuiseGlow to each one that
 * has a valid ZNetView, lacks a GuiseGlow and has no HuskarlNpc. Exceptions go to Safety.Failed
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    /// <summary>Puts a GuiseGlow on every player body that lacks one, once a second.</summary>
    internal static class GuiseGlowAttacher
    {
        private static float _next;

        internal static void Tick()
        {
            if (!Client.HasUi) { return; }

            // _next starts at zero, so the first call runs; later calls return early until one
            // second has passed.
            if (Time.time < _next) { return; }
            _next = Time.time + 1f;

            try
            {
                List<Player> all = Player.GetAllPlayers();
                for (int i = 0; i < all.Count; ++i)
                {
                    Player candidate = all[i];
                    if (candidate == null || candidate.GetComponent<HuskarlNpc>() != null) { continue; }

                    ZNetView nv = candidate.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) { continue; }

                    // Checking first keeps repeated ticks from stacking duplicate GuiseGlow
                    // components on the same body.
                    if (candidate.GetComponent<GuiseGlow>() == null)
                    {
                        candidate.gameObject.AddComponent<GuiseGlow>();
                    }
                }
            }
            catch (Exception ex) { Safety.Failed("GuiseGlowAttacher.Tick", ex); }
        }
    }
}
