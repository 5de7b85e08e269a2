using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// Puts the enchantment effect of each hand item on the body it sits on.
    ///
    /// The owning client publishes what its hands carry into the ZDO; every other client reads it back and
    /// builds the same effect on its own copy of the body. VisEquipment rebuilds the hand instances on its
    /// own, so the effect is re-asserted on a short timer against whatever the equipment shows right now.</summary>
    internal sealed class GuiseGlow : MonoBehaviour
    {
        /// <summary>
        /// GetStableHashCode yields the same key on every client, which owner and readers both rely
        /// on.
        /// </summary>
        private static readonly int RightKey = "bratavik.hk.gfx.r".GetStableHashCode();
        private static readonly int LeftKey = "bratavik.hk.gfx.l".GetStableHashCode();

        private Player _player;
        private ZNetView _nview;

        // VisEquipment keeps the instances it builds, one for each hand item.
        internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        private GameObject _rightFx;
        private GameObject _leftFx;

        // The hand instance each effect currently belongs to. VisEquipment throws its instance away and builds a
        // new one when the hand item changes, and the effect has to follow.
        private GameObject _rightHost;
        private GameObject _leftHost;

        /// <summary>
        /// Materials made by GuiseVisuals.Build for this body; OnDestroy destroys them.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();

        // What each side is showing.
        private string _rightApplied = "";
        private string _leftApplied = "";

        private string _saidLast = "";

        /// <summary>
        /// Time at which Update next runs Refresh.
        /// </summary>
        private float _next;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
            GuiseDiag.Say("glow attached to " + (_player == null ? "nothing" : _player.GetPlayerName()));
        }

        private void Update()
        {
            if (Time.time < _next) { return; }
            // Refreshes at most every 0.35 s. _next starts at 0, so the first Update refreshes at
            // once.
            _next = Time.time + 0.35f;

            // A failure disables the component so the same exception is not repeated every tick.
            try { Refresh(); }
            catch (Exception ex) { Safety.Failed("GuiseGlow.Refresh", ex); enabled = false; }
        }

        private void Refresh()
        {
            if (_player == null) { return; }

            // The owner publishes what its hands carry; every other client reads it from the ZDO.
            string right = "", left = "";

            ZNetView nv = _nview;
            // With no valid view, both sides stay "" and any shown effect is cleared.
            bool mine = nv != null && nv.IsValid() && nv.IsOwner();

            if (mine)
            {
                right = EffectOn(Held("m_rightItem", "m_hiddenRightItem"));
                left = EffectOn(Held("m_leftItem", "m_hiddenLeftItem"));

                Publish(right, left);
            }
            else if (nv != null && nv.IsValid())
            {
                ZDO zdo = nv.GetZDO();
                if (zdo != null)
                {
                    // Values written by another client pass through CleanEffect before anything is
                    // built from them.
                    right = Guise.CleanEffect(zdo.GetString(RightKey, ""));
                    left = Guise.CleanEffect(zdo.GetString(LeftKey, ""));
                }
            }

            VisEquipment eq = _player.GetVisEquipment();
            GameObject rightHost = eq != null ? RightInstance(eq) : null;
            GameObject leftHost = eq != null ? LeftInstance(eq) : null;

            // Logged only when it changes.
            string diag = "glow: mine=" + mine + " right='" + right + "' host=" + (rightHost != null)
                          + " left='" + left + "' host=" + (leftHost != null);
            if (diag != _saidLast)
            {
                _saidLast = diag;
                GuiseDiag.Say(diag);
            }

            Sync(ref _rightFx, ref _rightHost, ref _rightApplied, rightHost, right);
            Sync(ref _leftFx, ref _leftHost, ref _leftApplied, leftHost, left);
        }

        /// <summary>What the hand is actually holding: the visible slot, or the hidden one.</summary>
        private ItemDrop.ItemData Held(string field, string hidden)
        {
            // The visible slot wins; the hidden slot is read only when the visible one is empty.
            return Equipped(field) ?? Equipped(hidden);
        }

        private ItemDrop.ItemData Equipped(string field)
        {
            try
            {
                FieldInfo f = AccessTools.Field(typeof(Humanoid), field);
                // A missing field or a failed read yields null, which EffectOn treats as "no
                // effect".
                return f == null ? null : f.GetValue(_player) as ItemDrop.ItemData;
            }
            catch { return null; }
        }

        /// <summary>Whatever has enchanted this item, or "".</summary>
        private static string EffectOn(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null) { return ""; }
            return Guise.EffectOf(item.m_customData);
        }

        private void Publish(string right, string left)
        {
            ZDO zdo = _nview == null ? null : _nview.GetZDO();
            if (zdo == null) { return; }

            // Each key is written only when its value differs, so an unchanged hand costs no ZDO
            // write every tick.
            if (zdo.GetString(RightKey, "") != right) { zdo.Set(RightKey, right); }
            if (zdo.GetString(LeftKey, "") != left) { zdo.Set(LeftKey, left); }
        }

        /// <summary>
        /// Make <paramref name="fx"/> match what the item is enchanted with, and re-assert it.
        ///
        /// When the item changes, VisEquipment destroys its hand instance and builds a new one, so the host
        /// object is compared as well as the effect.</summary>
        private void Sync(ref GameObject fx, ref GameObject appliedHost, ref string applied, GameObject host, string effect)
        {
            // The cast to object makes the host test a plain reference comparison, so a
            // replacement hand instance always counts as a change. Reuse also needs a built effect
            // whenever one is wanted, and its limbs still intact.
            if (effect == applied && (object)host == appliedHost && (fx != null || effect == "") && Showing(fx))
            {
                // VisEquipment can show the plain instance again on its own; keep it hidden while the effect is worn.
                if (effect != "" && host != null) { ShowEnchant(host, false); }
                return;
            }

            // The old effect is cleared before the new host and effect are recorded, so at most
            // one effect exists per side.
            Clear(ref fx);
            appliedHost = host;
            applied = effect;

            // With an effect but no host, nothing is built. The host still goes from null to an
            // instance, so the next tick builds it.
            if (effect == "" || host == null)
            {
                // Back to plain: bring back whatever the effect hid.
                ShowEnchant(host, true);
                return;
            }

            ShowEnchant(host, false);

            fx = Guise.IsBuiltIn(effect)
                ? GuiseVisuals.Build(host, effect, _materials)
                : GuiseEffects.Wear(host, effect, GuiseVisuals.ScaleAgainst(host, effect));
        }

        /// <summary>Is the built effect still whole? No effect, or one without limbs, counts as showing.</summary>
        private static bool Showing(GameObject fx)
        {
            if (fx == null) { return true; }

            GuiseLimbs set = fx.GetComponent<GuiseLimbs>();
            return set == null || set.Intact;
        }

        /// <summary>
        /// Toggle rendering, emission and behaviours rather than deactivating the object, so its stored
        /// active state is never overwritten.
        /// </summary>
        private static void Show(GameObject go, bool show)
        {
            if (go == null) { return; }

            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; ++i)
            {
                if (renderers[i] != null) { renderers[i].enabled = show; }
            }

            ParticleSystem[] particles = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; ++i)
            {
                ParticleSystem system = particles[i];
                if (system == null) { continue; }

                ParticleSystem.EmissionModule emission = system.emission;
                // EmissionModule is a handle onto the system, so setting it through this local
                // copy changes the system itself.
                emission.enabled = show;

                // Emptied too, so nothing already emitted lingers.
                if (show == false) { system.Clear(true); }
            }

            // Every behaviour except the limb set itself, which has to keep running.
            Behaviour[] behaviours = go.GetComponentsInChildren<Behaviour>(true);
            for (int i = 0; i < behaviours.Length; ++i)
            {
                Behaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour.GetType().Name == "GlowLimbs") { continue; }

                behaviour.enabled = show;
            }
        }

        /// <summary>
        /// Show or hide the weapon's own enchantment: every GlowLimbs anywhere under the host, its limbs and
        /// its own object.
        /// </summary>
        private static void ShowEnchant(GameObject host, bool show)
        {
            if (host == null) { return; }

            bool found = false;

            // Inactive children are included, so limbs hidden earlier are still found when they
            // are shown again.
            Component[] components = host.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; ++i)
            {
                Component glow = components[i];
                if (glow == null || glow.GetType().Name != "GlowLimbs") { continue; }

                found = true;

                FieldInfo field = glow.GetType().GetField("Limbs",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                IEnumerable<GameObject> limbs = field == null ? null : field.GetValue(glow) as IEnumerable<GameObject>;
                if (limbs != null)
                {
                    foreach (GameObject limb in limbs)
                    {
                        if (limb != null) { Show(limb, show); }
                    }
                }

                Show(glow.gameObject, show);
            }

            if (!show && !found) { GuiseDiag.Say("enchant: no GlowLimbs anywhere under this weapon"); }
        }

        private void Clear(ref GameObject fx)
        {
            // Destroy takes effect at the end of the frame; the reference is dropped at once so
            // Showing and Sync see no effect.
            if (fx != null) { Destroy(fx); }
            fx = null;
        }

        private void OnDestroy()
        {
            Clear(ref _rightFx);
            Clear(ref _leftFx);

            // Material is the one asset here that is not destroyed with its object.
            for (int i = 0; i < _materials.Count; ++i)
            {
                if (_materials[i] != null) { Destroy(_materials[i]); }
            }
            _materials.Clear();
        }
    }
}
