/*
 * Places, removes and finds Huskarl NPCs. Spawn clones a networked prefab, writes the role, name
 * and facing into its ZDO, and attaches HuskarlNpc. Delete takes network ownership before
 * destroying an NPC. All lists loaded NPCs nearest first, and Nearest picks the closest one within
 * a range. Failures are logged, reported through Safety.Failed, and turned into a null or false
 * return instead of an exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    internal static class Npc
    {
        /// <summary>
        /// Holds the reason for the most recent failed Spawn, so a caller can read it after a null
        /// return. It is cleared at the start of each Spawn.
        /// </summary>
        internal static string LastError { get; private set; }

        internal static HuskarlNpc Spawn(string prefabName, string npcName, string role, Vector3 position, Quaternion rotation)
        {
            LastError = null;
            try
            {
                if (ZNetScene.instance == null)
                {
                    LastError = "no world is loaded";
                    return null;
                }

                var prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    LastError = "there is no prefab called '" + prefabName + "'";
                    HuskarlPlugin.Log.LogWarning("Huskarl: " + LastError + " in this world.");
                    return null;
                }

                var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
                var znv = go.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid())
                {
                    // Without a valid ZNetView the clone has no network identity, so it is
                    // destroyed again before the failure is reported.
                    UnityEngine.Object.Destroy(go);
                    LastError = "'" + prefabName + "' has no usable ZNetView";
                    HuskarlPlugin.Log.LogWarning("Huskarl: " + LastError + ", so it cannot be an NPC.");
                    return null;
                }

                var zdo = znv.GetZDO();
                zdo.Persistent = true;
                // An empty role is stored as "none" so the key is never empty.
                // ZNetSceneCreateObjectPatch re-attaches HuskarlNpc only when this string is
                // non-empty, so every spawned NPC gets the component back when its object is
                // recreated.
                zdo.Set(Keys.Role, string.IsNullOrEmpty(role) ? "none" : role);
                zdo.Set(Keys.Name, npcName ?? "");
                // Stores the yaw in whole degrees; for example, a rotation of 89.6 degrees about
                // the up axis is stored as 90.
                zdo.Set(Keys.Face, Mathf.RoundToInt(rotation.eulerAngles.y));

                var npc = go.AddComponent<HuskarlNpc>();
                HuskarlPlugin.Log.LogInfo("Huskarl: placed " + npc.Describe() + " at " + position + ".");
                return npc;
            }
            catch (Exception error)
            {
                LastError = error.GetType().Name + ": " + error.Message;
                HuskarlPlugin.Log.LogError("Huskarl: '" + prefabName + "' threw while being placed: " + error);
                Safety.Failed("Npc.Spawn", error);
                return null;
            }
        }

        internal static bool Delete(HuskarlNpc npc)
        {
            try
            {
                if (npc == null)
                {
                    return false;
                }

                var go = npc.gameObject;
                // Captured before destruction so the log line can still name the NPC.
                var label = npc.Describe();
                var znv = go.GetComponent<ZNetView>();
                if (znv != null && znv.IsValid())
                {
                    // If another peer still owns the object after the claim, false is returned and
                    // the NPC stays in place, so the caller can try again.
                    znv.ClaimOwnership();
                    if (!znv.IsOwner())
                    {
                        HuskarlPlugin.Log.LogWarning("Huskarl: could not take ownership of " + label + ", so it was left alone. Try again in a moment.");
                        return false;
                    }
                }

                // ZNetScene.Destroy is used whenever a scene exists; plain Unity destruction is
                // only the fallback.
                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(go);
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                }
                HuskarlPlugin.Log.LogInfo("Huskarl: removed " + label + ".");
                return true;
            }
            catch (Exception error)
            {
                Safety.Failed("Npc.Delete", error);
                return false;
            }
        }

        internal static List<HuskarlNpc> All(Vector3 near)
        {
            var found = new List<HuskarlNpc>();
            try
            {
                var all = UnityEngine.Object.FindObjectsByType<HuskarlNpc>(FindObjectsSortMode.None);
                for (var index = 0; index < all.Length; index++)
                {
                    if (all[index] != null)
                    {
                        found.Add(all[index]);
                    }
                }
                // Sorting by squared distance gives the same order as real distance without taking
                // square roots. If anything throws, the list collected so far is returned,
                // possibly unsorted.
                found.Sort((a, b) => Vector3.SqrMagnitude(a.transform.position - near).CompareTo(Vector3.SqrMagnitude(b.transform.position - near)));
            }
            catch (Exception error)
            {
                Safety.Failed("Npc.All", error);
            }
            return found;
        }

        internal static HuskarlNpc Nearest(Vector3 point, float range)
        {
            HuskarlNpc best = null;
            // Distances are compared in squared units. For example, range 5 allows up to 25, so an
            // NPC at distance 4 (16) qualifies. With no NPC inside the range, the result is null.
            var bestScore = range * range;
            var all = All(point);
            for (var index = 0; index < all.Count; index++)
            {
                var distance = Vector3.SqrMagnitude(all[index].transform.position - point);
                // Because the list is already nearest first, the first match is the closest one.
                // Using <= lets a later NPC at exactly the same distance replace it.
                if (distance <= bestScore)
                {
                    bestScore = distance;
                    best = all[index];
                }
            }
            return best;
        }
    }
}
