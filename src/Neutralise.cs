/*
 * Turns a spawned game object into an inert figure by stripping or freezing the components that
 * would make it act on its own. These cover AI, free physics, growth and breeding, player control,
 * being targeted or shown on the HUD, rival Use-key interactions, and day or event despawning.
 * Each part runs through Step, which logs and swallows its own exception so that one failing part
 * does not stop the rest.
 */
using System;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    internal static class Neutralise
    {
        internal static void Apply(GameObject go)
        {
            // This uses Unity's null check, so an object that has already been destroyed is
            // skipped as well.
            if (go == null)
            {
                return;
            }

            Step(go, StopTheAi, "AI");
            Step(go, StopMoving, "physics");
            Step(go, StopTheLifecycle, "lifecycle");
            Step(go, StopBeingATarget, "targeting");
            Step(go, StopCompetingForTheUseKey, "rival interactions");
            Step(go, StopDespawning, "despawn flags");
        }

        private static void Step(GameObject go, Action<GameObject> step, string what)
        {
            try
            {
                step(go);
            }
            catch (Exception error)
            {
                HuskarlPlugin.Log.LogError("Huskarl: could not switch off the " + what + " on " + Utils.GetPrefabName(go) + ": " + error.Message);
                Safety.Failed("Neutralise." + what, error);
            }
        }

        private static void StopTheAi(GameObject go)
        {
            var brains = go.GetComponents<BaseAI>();
            for (var index = 0; index < brains.Length; index++)
            {
                var brain = brains[index];
                if (brain != null)
                {
                    // DestroyImmediate rather than Destroy, so the component no longer exists when
                    // the following steps or later code in the same frame look for it.
                    UnityEngine.Object.DestroyImmediate(brain);
                }
            }
        }

        private static void StopMoving(GameObject go)
        {
            var body = go.GetComponent<Rigidbody>();
            if (body == null)
            {
                return;
            }
            body.isKinematic = false;
            body.useGravity = false;
            // With every position and rotation axis frozen and gravity off, the body stays where
            // it was placed.
            body.constraints = RigidbodyConstraints.FreezeAll;
        }

        private static void StopTheLifecycle(GameObject go)
        {
            Kill<Growup>(go);
            Kill<Procreation>(go);
            Kill<PlayerController>(go);
        }

        private static void StopBeingATarget(GameObject go)
        {
            var character = go.GetComponent<Character>();
            if (character == null)
            {
                return;
            }
            // These flags keep AI from choosing this character as a target and hide its HUD.
            // Forget then drops any nameplate that was already created for it.
            character.m_aiSkipTarget = true;
            character.m_hideHud = true;
            Nameplate.Forget(character);
        }

        private static void StopCompetingForTheUseKey(GameObject go)
        {
            // Passing true includes inactive children, so an interactable on a disabled child is
            // removed too.
            var everything = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (var index = 0; index < everything.Length; index++)
            {
                var part = everything[index];
                // HuskarlNpc is skipped, so the figure keeps its own interaction while every other
                // Interactable component on it or its children is removed.
                if (part == null || part is HuskarlNpc || !(part is Interactable))
                {
                    continue;
                }
                if (HuskarlPlugin.VerboseLog != null && HuskarlPlugin.VerboseLog.Value)
                {
                    HuskarlPlugin.Log.LogInfo("Huskarl: removed " + part.GetType().Name + " from " + Utils.GetPrefabName(go) + "; it would have taken the Use key.");
                }
                part.enabled = false;
                UnityEngine.Object.DestroyImmediate(part);
            }
        }

        private static void StopDespawning(GameObject go)
        {
            var znv = go.GetComponent<ZNetView>();
            // Only the owner writes to the ZDO; on any other client this step does nothing.
            if (znv == null || !znv.IsValid() || !znv.IsOwner())
            {
                return;
            }
            var zdo = znv.GetZDO();
            if (zdo == null)
            {
                return;
            }
            zdo.Set(ZDOVars.s_despawnInDay, false);
            zdo.Set(ZDOVars.s_eventCreature, false);
        }

        /// <summary>
        /// Removes every component of type T on the object itself, not on its children.
        /// </summary>
        private static void Kill<T>(GameObject go) where T : Behaviour
        {
            var parts = go.GetComponents<T>();
            for (var index = 0; index < parts.Length; index++)
            {
                var part = parts[index];
                if (part != null)
                {
                    UnityEngine.Object.DestroyImmediate(part);
                }
            }
        }
    }
}
