using System;
using BepInEx.Logging;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// Sits on an NPC's character and keeps its facing, name and look in the ZDO, so every client
    /// shows the same thing. Settling waits until the ZDO exists.
    /// </summary>
    internal sealed class HuskarlNpc : MonoBehaviour, Interactable
    {
        private ZNetView _nview;
        private float _nextHold;
        private bool _saidItDrifted;
        /// <summary>
        /// -1 means Awake settled at once. Update only times out a wait that Awake actually
        /// started.
        /// </summary>
        private float _waitingSince = -1f;

        // Set once the prefab has been neutralised.
        internal bool Neutralised { get; private set; }

        /// <summary>
        /// _held and _heldYaw come from the ZDO at most once a second. Between those reads, Aim
        /// re-applies the yaw every frame.
        /// </summary>
        private bool _held;
        private float _heldYaw;
        /// <summary>
        /// Seconds to wait for a ZDO before treating the object as a preview.
        /// </summary>
        private const float SettleTimeout = 10f;
        private bool _gaveUp;

        private void Awake()
        {
            try
            {
                _nview = GetComponent<ZNetView>();

                // The ZDO may not exist yet when an object is woken locally, so settling is
                // retried from Update until it does.
                if (!Settle())
                {
                    _waitingSince = Time.time;
                }
                if (HuskarlPlugin.VerboseLog != null && HuskarlPlugin.VerboseLog.Value)
                {
                    HuskarlPlugin.Log.LogInfo("Huskarl: " + Describe() + " is awake at " + transform.position + ".");
                }
            }
            catch (Exception e) { Safety.Failed("HuskarlNpc.Awake", e); }
        }

        /// <summary>
        /// Null while the view is missing or not valid. Every reader below falls back to a default
        /// then.
        /// </summary>
        private ZDO Zdo
        {
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO() : null; }
        }

        internal string Role
        {
            get { var zdo = Zdo; return zdo != null ? zdo.GetString(Keys.Role, "none") : "none"; }
        }

        internal string NpcName
        {
            // A missing or empty stored name shows as "Huskarl".
            get { var zdo = Zdo; var name = zdo != null ? zdo.GetString(Keys.Name, "") : ""; return !string.IsNullOrEmpty(name) ? name : "Huskarl"; }
        }

        internal string Wares
        {
            get { var zdo = Zdo; return zdo != null ? zdo.GetString(Keys.Wares, "") : ""; }
        }

        internal string Game
        {
            get { var zdo = Zdo; var game = zdo != null ? zdo.GetString(Keys.Game, "") : ""; return !string.IsNullOrEmpty(game) ? game : "slots"; }
        }

        // Writes a piece of the ZDO and takes ownership of it first.
        internal bool Write(int key, string value)
        {
            try
            {
                if (_nview == null || !_nview.IsValid()) { return false; }
                _nview.ClaimOwnership();
                var zdo = _nview.GetZDO();
                if (zdo == null) { return false; }
                // A null value is stored as "", so readers never see null.
                zdo.Set(key, value ?? "");
                // A name change also goes to the hover-name override, or the prefab's own name
                // would still show.
                if (key == Keys.Name) { MirrorName(); }
                return true;
            }
            catch (Exception e) { Safety.Failed("HuskarlNpc.Write", e); return false; }
        }

        private void OnDestroy()
        {
            try
            {
                Nameplate.Forget(GetComponent<Character>());
            }
            catch (Exception e) { Safety.Failed("HuskarlNpc.OnDestroy", e); }
        }

        // Points the look direction at a fixed yaw.
        private void Aim(float yaw)
        {
            var character = GetComponent<Character>();
            if (character == null) { return; }

            character.SetLookDir(Quaternion.Euler(0f, yaw, 0f) * Vector3.forward, 0f);
        }

        // Neutralises the prefab once its ZDO is there; false until then.
        private bool Settle()
        {
            if (Neutralised) { return true; }
            if (_nview == null || !_nview.IsValid()) { return false; }
            // Neutralised is set only after Apply returns. The name, facing and look are applied
            // after that, once per object.
            Neutralise.Apply(gameObject);
            Neutralised = true;
            MirrorName();
            ApplyFacing();
            ApplyLook();
            return true;
        }

        // Holds the facing they were given: the yaw is re-applied from the ZDO whenever it
        // moves off, checked once a second.
        private void Update()
        {
            if (!Neutralised)
            {
                // Waiting for a ZDO stops after a while.
                if (_gaveUp) { return; }
                if (Settle())
                {
                    HuskarlPlugin.Log.LogInfo("Huskarl: " + Describe() + " had no ZDO yet when it woke, and was neutralised " + (Time.time - _waitingSince).ToString("0.00") + "s later.");
                    return;
                }
                if (_waitingSince >= 0f && Time.time - _waitingSince > SettleTimeout)
                {
                    _gaveUp = true;
                    HuskarlPlugin.Log.LogWarning("Huskarl: " + Utils.GetPrefabName(gameObject) + " still had no ZDO after " + SettleTimeout + "s, so it is being treated as a preview rather than an NPC. If it is standing in your world, delete and replace it.");
                }
                return;
            }

            // The object casts compare references only, not through Unity's overloaded equality.
            var placing = (object)PlaceMode.Subject == (object)this;

            // Keeps the look direction on the stored facing except while being placed.
            if (_held && !placing)
            {
                // This sets only the look direction. The body rotation is corrected by ApplyFacing
                // at most once a second.
                Aim(_heldYaw);
            }

            // While being placed, the held yaw is not re-aimed and the facing is not checked.
            if (placing || Time.time < _nextHold) { return; }
            _nextHold = Time.time + 1f;
            try
            {
                var zdo = Zdo;
                if (zdo == null) { return; }

                // Only the owner corrects the facing.
                if (_nview == null || !_nview.IsOwner()) { return; }
                // int.MinValue marks "no facing stored". A stored 0 is a real north-facing yaw.
                var face = zdo.GetInt(Keys.Face, int.MinValue);

                // Nothing stored yet: the orientation they were placed at is recorded once and
                // kept from then on.
                if (face == int.MinValue)
                {
                    _nview.ClaimOwnership();
                    // Stored in whole degrees, so a yaw of 89.6 is kept as 90.
                    zdo.Set(Keys.Face, Mathf.RoundToInt(transform.rotation.eulerAngles.y), false);
                    return;
                }
                // _held becomes true only once a facing exists. Before that, Aim never runs.
                _heldYaw = face;
                _held = true;
                var yaw = transform.rotation.eulerAngles.y;
                // DeltaAngle wraps around 360. A yaw of 359.5 against a facing of 0 is a 0.5
                // degree gap and is left alone.
                if (Mathf.Abs(Mathf.DeltaAngle(yaw, face)) < 1f) { return; }

                // Logged only on the first drift of this object, so a steady fight with physics
                // does not flood the log.
                if (!_saidItDrifted)
                {
                    _saidItDrifted = true;
                    HuskarlPlugin.Log.LogInfo("Huskarl: " + Describe() + " drifted from " + face.ToString("0") + " to " + yaw.ToString("0") + " degrees and was put back.");
                }
                ApplyFacing();
            }
            catch (Exception e)
            {
                Safety.Failed("HuskarlNpc.Update", e);
            }
        }

        // Turns the body and its look direction to the stored facing, or to the current
        // rotation when none is stored.
        internal void ApplyFacing()
        {
            var character = GetComponent<Character>();
            if (character == null) { return; }
            var zdo = Zdo;
            float yaw;
            // The sentinel read tells "none stored" apart from a stored 0. Only then is the value
            // read again.
            if (zdo != null && zdo.GetInt(Keys.Face, int.MinValue) != int.MinValue)
            {
                yaw = zdo.GetInt(Keys.Face, 0);
            }
            else
            {
                yaw = transform.rotation.eulerAngles.y;
            }
            Face(character, yaw);
        }

        // Turns the body and its look direction to a plain angle.
        internal static void Face(Character character, float yaw)
        {
            if (character == null) { return; }
            var rotation = Quaternion.Euler(0f, yaw, 0f);
            character.transform.rotation = rotation;
            character.SetLookDir(rotation * Vector3.forward, 0f);
        }

        // Reapplies a stored look; only the owner does it.
        internal void ApplyLook()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) { return; }
            var zdo = _nview.GetZDO();
            if (zdo == null || !Appearance.WasSet(zdo)) { return; }
            var visEquipment = GetComponentInChildren<VisEquipment>(true);
            if (visEquipment == null) { return; }
            Appearance.Apply(visEquipment, Appearance.Read(zdo));
        }

        // Stored, then applied at once.
        internal bool SetLook(Look look)
        {
            try
            {
                if (_nview == null || !_nview.IsValid()) { return false; }
                // Claiming may not hand over ownership at once. The IsOwner check below returns
                // false rather than writing as a non-owner.
                _nview.ClaimOwnership();
                var zdo = _nview.GetZDO();
                if (zdo == null || !_nview.IsOwner()) { return false; }
                Appearance.Write(zdo, look);
                var visEquipment = GetComponentInChildren<VisEquipment>(true);
                // Without a VisEquipment the look is still stored, and it is applied later by
                // ApplyLook.
                if (visEquipment != null) { Appearance.Apply(visEquipment, look); }
                return true;
            }
            catch (Exception e) { Safety.Failed("HuskarlNpc.SetLook", e); return false; }
        }

        internal Look CurrentLook()
        {
            var zdo = Zdo;
            return zdo != null ? Appearance.Read(zdo) : Look.Default();
        }

        // Copies the stored name onto the hover-name override so that it is shown in place of
        // the prefab's own name.
        private void MirrorName()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) { return; }
            var zdo = _nview.GetZDO();
            if (zdo == null) { return; }
            var name = zdo.GetString(Keys.Name, "");
            // An empty name leaves the override as it was.
            if (!string.IsNullOrEmpty(name)) { zdo.Set(ZDOVars.s_overrideHoverName, name); }
        }

        internal string Describe()
        {
            return NpcName + " (" + Keys.RoleLabel(Role) + ", " + Utils.GetPrefabName(gameObject) + ")";
        }

        // The name, followed by the use key and the role's verb when the role does something.
        internal string HoverText()
        {
            var name = NpcName;
            // A missing setting counts as enabled.
            if (HuskarlPlugin.Enabled != null && !HuskarlPlugin.Enabled.Value) { return name; }
            var verb = Keys.RoleVerb(Role);
            // A role with no verb shows only the name, with no use prompt.
            if (verb == null) { return name; }
            return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            try
            {
                HuskarlPlugin.Log.LogInfo("Huskarl: Interact on " + Describe() + " hold=" + hold + " byLocalPlayer=" + (user == Player.m_localPlayer));
                // Holding the use key never interacts. Every path returns false.
                if (hold) { return false; }

                // Only the local player's own use counts.
                if (user == null || user != Player.m_localPlayer) { return false; }

                if (HuskarlPlugin.Enabled != null && !HuskarlPlugin.Enabled.Value)
                {
                    HuskarlPlugin.Log.LogInfo("Huskarl: ignored, the mod is switched off.");
                    return false;
                }

                if (Keys.RoleVerb(Role) == null)
                {
                    HuskarlPlugin.Log.LogInfo("Huskarl: ignored, role '" + Role + "' does nothing.");
                    return false;
                }

                Client.Interact(this);
                return false;
            }
            catch (Exception e)
            {
                Safety.Failed("HuskarlNpc.Interact", e);
                return false;
            }
        }

        /// <summary>
        /// Items cannot be used on the NPC.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    // The game asks the Character for its hover text; an NPC answers with HoverText.
    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    internal static class Character_GetHoverText_Patch
    {
        /// <summary>
        /// Only characters carrying a HuskarlNpc get their hover text replaced. Any other character
        /// keeps the game's text.
        /// </summary>
        private static void Postfix(Character __instance, ref string __result)
        {
            try
            {
                var npc = __instance.GetComponent<HuskarlNpc>();
                if (npc != null) { __result = npc.HoverText(); }
            }
            catch (Exception error) { Safety.Failed("Character.GetHoverText", error); }
        }
    }
}
