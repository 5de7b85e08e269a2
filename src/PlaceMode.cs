using BRATAVIK.Shared;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // Setting an NPC down: it follows the ground the player looks at and faces them; a click
    // leaves it there with that facing stored, Escape puts it back where it stood. Game keys are
    // blocked meanwhile (PanelInput), so the mouse and Escape are read from Input here.
    internal static class PlaceMode
    {
        /// <summary>
        /// Raycast reach in metres. Looking beyond it, or at nothing, leaves the NPC where the last
        /// hit put it.
        /// </summary>
        const float Reach = 20f;

        internal static bool Active { get; private set; }
        internal static HuskarlNpc Subject { get; private set; }

        static Vector3 _from;

        /// <summary>
        /// _from is kept for Escape. A second Begin takes over the subject and leaves the first
        /// wherever it was moved.
        /// </summary>
        internal static void Begin(HuskarlNpc npc)
        {
            if (npc == null) return;
            Subject = npc;
            _from = npc.transform.position;
            Active = true;
        }

        internal static void Tick()
        {
            if (!Active) return;

            // Let go of the game's keys once it is set down or put back (a frame late, so the
            // click or key that ended it reaches nothing else), or when its NPC or the world goes.
            var player = Player.m_localPlayer;
            if (Subject == null || player == null || ZNetScene.instance == null || GameCamera.instance == null)
            {
                Active = false;
                Subject = null;
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Subject.transform.position = _from;
                Subject.ApplyFacing();
                // Active stays true until the next Tick sees Subject gone, so this same Escape
                // press is still kept from the game.
                Subject = null;
                return;
            }

            var eye = GameCamera.instance.transform;
            if (Physics.Raycast(eye.position, eye.forward, out var hit, Reach, LayerMask.GetMask("terrain", "Default", "static_solid", "piece")))
            {
                Subject.transform.position = hit.point;
            }

            var toPlayer = player.transform.position - Subject.transform.position;
            // Flattened so the facing is a pure yaw however high the player stands.
            toPlayer.y = 0f;
            float yaw = Quaternion.LookRotation(toPlayer).eulerAngles.y;
            HuskarlNpc.Face(Subject.GetComponent<Character>(), yaw);

            if (!Input.GetMouseButtonDown(0)) return;

            // Stored, or HuskarlNpc turns it back to the facing it had.
            var view = Subject.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // Claimed first so this client may write the NPC's ZDO.
                view.ClaimOwnership();
                // Stored in whole degrees. The log shows the same rounded value.
                view.GetZDO().Set(Keys.Face, Mathf.RoundToInt(yaw));
            }
            HuskarlPlugin.Log.LogInfo("Huskarl: set " + Subject.Describe() + " down at " + Subject.transform.position + ", facing " + Mathf.RoundToInt(yaw) + " degrees.");
            Subject = null;
        }

        /// <summary>
        /// Uses GUI calls, so it must run from an OnGUI pass.
        /// </summary>
        internal static void DrawHud()
        {
            if (!Active || Subject == null) return;
            Theme.EnsureBuilt();
            var strip = new Rect(Screen.width * 0.5f - 320f, Screen.height - 150f, 640f, 34f);
            Theme.Fill(strip, Theme.Stone);
            GUI.Label(strip, "Placing " + Subject.NpcName + ": look where it should stand. Click to set it down, Escape to put it back.",
                new GUIStyle(Theme.Body) { alignment = TextAnchor.MiddleCenter });
        }
    }
}
