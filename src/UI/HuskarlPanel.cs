/*
 * Runs an admin-only editor window for NPCs. `Tick` runs each frame: it loads the saved window
 * rectangle once, toggles the panel on the hotkey, closes it on Escape or when the player or admin
 * rights go away, and refreshes the cached lists. `Draw` clamps the window and hands it to
 * `GUI.Window`, whose callback draws the masthead, the tab picked by `_tab`, and the footer. All
 * tabs share static state: `_selected` is the NPC being edited, `_creating` marks a new one being
 * made, and each edit buffer remembers the NPC it was loaded for, so switching NPCs reloads it.
 * Messages go through `Say`, which logs them and shows them in the footer until they fade. While
 * `PlaceMode` is active, both `Tick` and `Draw` stop early and the NPC stays selected.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BRATAVIK.Shared;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // The one place an admin edits an NPC in: placing it, its body, its looks, its name and its job.
    internal static class HuskarlPanel
    {
        /// <summary>
        /// The order must match the `TabNpcs`..`TabRole` constants, because `Widgets.Tabs` returns
        /// an index into this array that is then compared with `_tab`.
        /// </summary>
        static readonly string[] TabLabels = { "NPCs", "Body", "Looks", "Role" };

        const int WindowId = 0x484B524C;   // "HKRL"
        /// <summary>
        /// Indices into `TabLabels`, and the cases `DrawContent` switches on.
        /// </summary>
        const int TabNpcs = 0, TabBody = 1, TabLooks = 2, TabRole = 3;

        /// <summary>
        /// Changed only through `SetOpen`, which resets state on opening and tears down the
        /// preview, cursor and window size on closing.
        /// </summary>
        internal static bool IsOpen { get; private set; }

        // Keeps game input blocked for a few frames after the panel closes, so the key or click
        // that closed it does not also reach the game.
        static int _guardUntilFrame;

        // True while the panel is open, and for a few frames after it closes.
        internal static bool BlocksGameInput => IsOpen || Time.frameCount <= _guardUntilFrame;

        // Whether the window itself is up. Placing hides it without letting go of the NPC.
        internal static bool WindowVisible => IsOpen && !PlaceMode.Active;

        /// <summary>
        /// Position and size of the window, read from config on the first `Tick`, clamped on every
        /// `Draw` and written back by `SaveRect` when the panel closes.
        /// </summary>
        static Rect _window;
        /// <summary>
        /// Makes the config read happen once, on the first `Tick`, rather than on every frame.
        /// </summary>
        static bool _rectLoaded;

        static int _tab;
        /// <summary>
        /// Time of the last tab change, which drives the slide-and-fade in `DrawWindow`.
        /// </summary>
        static float _tabAnimAt;
        /// <summary>
        /// The NPC every tab edits; null means nothing is selected.
        /// </summary>
        static HuskarlNpc _selected;
        static Vector2 _listScroll;
        static Vector2 _bodyScroll;
        /// <summary>
        /// Text in the rename field; null means refill it from the NPC's current name on the next
        /// draw of the Role tab.
        /// </summary>
        static string _nameBuffer;
        static string _status;
        /// <summary>
        /// Time the status was set, so `DrawFooter` can fade it by age.
        /// </summary>
        static float _statusAt;
        /// <summary>
        /// Prefab shown in the Body tab preview; null makes the next draw fall back to the NPC's
        /// current body.
        /// </summary>
        static string _previewPrefab;
        /// <summary>
        /// Nullable so that null means "load from the NPC"; `_editingFor` records which NPC the
        /// look was loaded from.
        /// </summary>
        static Look? _editing;
        static HuskarlNpc _editingFor;
        /// <summary>
        /// Editable wares text; `_waresFor` names the NPC it belongs to, so selecting another
        /// trader reloads it.
        /// </summary>
        static string _waresBuffer;
        static HuskarlNpc _waresFor;

        // The NPCs nearby, re-read at most four times a second rather than on every draw. A read a
        // quarter of a second stale is indistinguishable from a live one in this list.
        static List<HuskarlNpc> _npcs = new List<HuskarlNpc>();
        /// <summary>
        /// Starting at negative infinity makes the first `RefreshCaches` read the list at once.
        /// </summary>
        static float _npcsRefreshedAt = float.NegativeInfinity;
        const float NpcRefreshInterval = 0.25f;

        // The body list is filtered again only when the search text or the filter changes.
        static List<BodyEntry> _bodies = new List<BodyEntry>();
        /// <summary>
        /// The search text `_bodies` was last built from; setting it to null forces a refilter on
        /// the next tick.
        /// </summary>
        static string _bodiesFilter;
        static bool _peopleOnly;

        // The wares summary is recomputed only when the wares text changes.
        static string _waresReportFor;
        /// <summary>
        /// Shown beside the wares box; `_waresReportFor` is the text it was built from.
        /// </summary>
        static string _waresReport = "";
        /// <summary>
        /// True between pressing New NPC and placing a body; the Body tab then spawns a new NPC
        /// instead of changing an existing one's body.
        /// </summary>
        static bool _creating;

        // ------------------------------------------------------------------ per frame, not a draw

        internal static void Tick()
        {
            // Config values are read here rather than in a field initialiser, once on the first
            // tick.
            if (!_rectLoaded)
            {
                _rectLoaded = true;
                _window = new Rect(HuskarlPlugin.WindowX.Value, HuskarlPlugin.WindowY.Value,
                    HuskarlPlugin.WindowW.Value, HuskarlPlugin.WindowH.Value);
            }

            // The hotkey works whether the panel is open or closed; only opening needs admin
            // rights.
            if (HotkeyPressed())
            {
                if (IsOpen) SetOpen(false);
                else if (IsAdmin()) SetOpen(true);
                else Say("Huskarl: only an admin can open this.");
            }

            // Nothing below runs while the panel is closed, so a closed panel costs only the
            // hotkey check.
            if (!IsOpen) return;

            // Placing NPCs must let the player look and move. While it is on, the panel's own
            // gameplay handling does nothing at all.
            if (PlaceMode.Active) return;

            // Escape closes the panel and ends this frame's handling.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                SetOpen(false);
                return;
            }

            // The panel closes if the player leaves the world or loses admin rights while it is
            // open.
            if (Player.m_localPlayer == null || ZNet.instance == null || !IsAdmin())
            {
                SetOpen(false);
                return;
            }

            // Drops a selection whose game object no longer exists, so the tabs don't work on a
            // destroyed NPC.
            if (_selected != null && _selected.gameObject == null) _selected = null;

            // Caches are refreshed here in the frame update rather than in `Draw`, because IMGUI
            // may call `Draw` several times per frame.
            RefreshCaches();
            HoldCursor();
        }

        static void RefreshCaches()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            // Throttles the scan: with a refresh at 10.00 s, draws at 10.10 s reuse the list and
            // the next read happens at 10.25 s.
            if (Time.realtimeSinceStartup - _npcsRefreshedAt >= NpcRefreshInterval)
            {
                _npcsRefreshedAt = Time.realtimeSinceStartup;
                _npcs = Npc.All(player.transform.position);
            }

            // A null search counts as empty. On the first pass `_bodiesFilter` is null, which
            // differs from "", so the body list is built once.
            var filter = _search ?? "";
            if (!string.Equals(filter, _bodiesFilter, StringComparison.Ordinal))
            {
                _bodiesFilter = filter;
                _bodies = Catalog.Filter(filter, _peopleOnly);
            }

            // Ordinal comparison also treats two nulls as equal, so nothing is parsed until wares
            // text exists; the report then follows the buffer one tick behind the typing.
            if (!string.Equals(_waresBuffer, _waresReportFor, StringComparison.Ordinal))
            {
                _waresReportFor = _waresBuffer;
                _waresReport = TraderRole.Describe(TraderRole.FromEditable(_waresBuffer));
            }
        }

        static bool HotkeyPressed()
        {
            try
            {
                var shortcut = HuskarlPlugin.PanelHotkey.Value;
                // With modifiers set, the shortcut's own `IsDown` check is used. Otherwise only
                // the main key's press this frame counts.
                if (shortcut.Modifiers != null && HasAny(shortcut.Modifiers)) return shortcut.IsDown();
                return Input.GetKeyDown(shortcut.MainKey);
            }
            catch (Exception error)
            {
                // A broken shortcut value is logged and read as "not pressed", so `Tick` keeps
                // running.
                Safety.Failed("HuskarlPanel.HotkeyPressed", error);
                return false;
            }
        }

        static bool HasAny(IEnumerable<KeyCode> modifiers)
        {
            // Returns on the first element, so the sequence is never counted in full.
            foreach (var _ in modifiers) return true;
            return false;
        }

        // Only admins and the host may edit NPCs.
        static bool IsAdmin()
        {
            // Any exception while asking is treated as "not an admin".
            try { return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost(); }
            catch { return false; }
        }

        static void SetOpen(bool open)
        {
            // Repeated calls do nothing, so closing twice does not save the rectangle twice or
            // re-arm the input guard.
            if (IsOpen == open) return;

            IsOpen = open;

            if (open)
            {
                // Builds the body catalog as the panel opens.
                Catalog.All();
                // Opening always starts clean: no selection, empty buffers, no status, on the NPCs
                // tab with its entry animation.
                _selected = null;
                _creating = false;
                _nameBuffer = null;
                _previewPrefab = null;
                _editing = null;
                _editingFor = null;
                _status = null;
                _tab = TabNpcs;
                _tabAnimAt = Time.realtimeSinceStartup;
                return;
            }

            // Closing releases the preview model and blocks game input for four more frames. For
            // example, closing on frame 100 keeps `BlocksGameInput` true through frame 104.
            Preview.Release();
            _guardUntilFrame = Time.frameCount + 4;
            SaveRect();
            PanelInput.ReturnCursorToGame();
        }

        internal static void Close() { SetOpen(false); }

        // IMGUI needs a free, visible cursor every frame the panel is up.
        static void HoldCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        static void SaveRect()
        {
            // A window smaller than 600 by 400 is not saved, so a degenerate size is never written
            // to config.
            if (_window.width < 600f || _window.height < 400f) return;
            HuskarlPlugin.WindowX.Value = _window.x;
            HuskarlPlugin.WindowY.Value = _window.y;
            HuskarlPlugin.WindowW.Value = _window.width;
            HuskarlPlugin.WindowH.Value = _window.height;
        }

        // Everything that happens here is also a log line, so a player sending their log can be
        // told exactly what their NPC was given.
        static void Say(string message)
        {
            // `Say(null)` clears the status line and writes nothing to the log.
            _status = message;
            _statusAt = Time.realtimeSinceStartup;
            if (!string.IsNullOrEmpty(message)) HuskarlPlugin.Log.LogInfo(message);
        }

        // ------------------------------------------------------------------ draw

        internal static void Draw()
        {
            if (!IsOpen) return;

            try
            {
                // Placing hides the window but leaves `IsOpen` true.
                if (PlaceMode.Active) return;

                // Styles are built before first use. Colours are reset so a tint left by other GUI
                // code doesn't carry into the panel.
                Theme.EnsureBuilt();
                GUI.color = Color.white;
                GUI.backgroundColor = Color.white;

                // Width stays between 980 and the screen width minus 60, never below 980; on a
                // 1920 screen the range is 980 to 1860. Height is clamped the same way with 640.
                _window.width = Mathf.Clamp(_window.width, 980f, Mathf.Max(980f, Screen.width - 60f));
                _window.height = Mathf.Clamp(_window.height, 640f, Mathf.Max(640f, Screen.height - 60f));
                // Keeps at least 220 pixels of the window on screen horizontally, and its top
                // between the screen top and 120 pixels above the bottom, so it can always be
                // dragged back.
                _window.x = Mathf.Clamp(_window.x, -_window.width + 220f, Screen.width - 220f);
                _window.y = Mathf.Clamp(_window.y, 0f, Mathf.Max(0f, Screen.height - 120f));

                // `GUI.Window` returns the rectangle after any drag, so storing it keeps the move.
                _window = GUI.Window(WindowId, _window, DrawWindow, GUIContent.none, Theme.Blank);
            }
            catch (Exception error)
            {
                // An exception while drawing is logged and closes the panel, so the same failure
                // doesn't repeat on every GUI event.
                Safety.Failed("HuskarlPanel.Draw", error);
                SetOpen(false);
            }
        }

        static void DrawWindow(int id)
        {
            // Coordinates inside the window callback are relative to the window, so the slab
            // starts at the origin.
            var full = new Rect(0f, 0f, _window.width, _window.height);
            Theme.DrawSlab(full);

            float margin = 30f;
            // Side margins are 30; the top margin is 18.6 and the bottom margin is about 20.4,
            // because the height loses 39 in total.
            var page = new Rect(margin, margin * 0.62f, full.width - margin * 2f, full.height - margin * 1.30f);

            DrawMasthead(page);

            var tabs = new Rect(page.x, page.y + 46f, page.width, 46f);
            int picked = Widgets.Tabs(tabs, TabLabels, _tab);
            // Any tab change restarts the entry animation.
            if (picked != _tab)
            {
                _tab = picked;
                _tabAnimAt = Time.realtimeSinceStartup;
            }

            float top = tabs.yMax + 18f;
            float footerTop = page.yMax - 44f;
            var content = new Rect(page.x, top, page.width, footerTop - top - 14f);

            var saved = GUI.color;
            // The entry animation lasts 0.18 s with ease-out. At progress 0.5 the spring is 0.75,
            // alpha is about 0.78 and the content sits about 6.5 pixels right of its place.
            float progress = Mathf.Clamp01((Time.realtimeSinceStartup - _tabAnimAt) / 0.18f);
            if (progress < 1f)
            {
                float spring = 1f - (1f - progress) * (1f - progress);
                GUI.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.10f, 1f, spring));
                content.x += (1f - spring) * 26f;
            }
            DrawContent(content);
            // Restores the colour so the footer is not drawn faded.
            GUI.color = saved;

            DrawFooter(new Rect(page.x, footerTop, page.width, 44f));

            // Called last so the controls drawn earlier get input first; the top 40 pixels act as
            // the drag handle.
            GUI.DragWindow(new Rect(0f, 0f, full.width, 40f));
        }

        static void DrawMasthead(Rect r)
        {
            GUI.Label(new Rect(r.x, r.y, 320f, 34f), "HUSKARL", Theme.Wordmark);

            // Shows what is being edited: the selected NPC, a body being chosen for a new one, or
            // nothing.
            string who = _selected == null
                ? (_creating ? "Choosing a body" : "Nobody selected")
                : _selected.Describe();
            GUI.Label(new Rect(r.x + 200f, r.y + 10f, r.width - 200f, 22f), who, Theme.SmallRight);
        }

        static void DrawContent(Rect r)
        {
            switch (_tab)
            {
                case TabNpcs: DrawNpcsTab(r); break;
                case TabBody: DrawBodyTab(r); break;
                case TabLooks: DrawLooksTab(r); break;
                case TabRole: DrawRoleTab(r); break;
            }
        }

        // --------------------------------------------------------------- NPCs tab

        static void DrawNpcsTab(Rect r)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            float y = Widgets.SectionHead(r, r.y, "Placed Nearby");

            float defX = r.x;
            // New NPC switches to the Body tab in creating mode with an empty search. It returns
            // at once because the selection it just cleared would otherwise drive the rest of this
            // draw.
            if (Widgets.RowButton(ref defX, y, "New NPC", false, 118f))
            {
                _creating = true;
                _selected = null;
                _previewPrefab = null;
                _search = "";
                _tab = TabBody;
                _tabAnimAt = Time.realtimeSinceStartup;
                Say("Huskarl: pick a body and it will be placed in front of you.");
                return;
            }
            y += 48f;

            // The cached list from `RefreshCaches`, not a fresh scan.
            var npcs = _npcs;
            if (npcs.Count == 0)
            {
                GUI.Label(new Rect(r.x, y, r.width, 40f),
                    "No NPCs in the zones loaded around you. Make one, or walk to where you left them.",
                    Theme.Dim);
                return;
            }

            var listArea = new Rect(r.x, y, r.width, r.yMax - y);
            const float RowHeight = 36f;
            // The scroll content is one 36-pixel row per NPC, so 20 NPCs make 720 pixels.
            _listScroll = Widgets.BeginScroll(listArea, _listScroll, npcs.Count * RowHeight);

            for (int i = 0; i < npcs.Count; i++)
            {
                var row = new Rect(0f, i * RowHeight, listArea.width - 12f, 30f);
                // Rows are in content coordinates, and only those overlapping the visible band are
                // drawn. With a scroll of 360 and a height of 300, roughly rows 10 to 19 are
                // drawn.
                if (row.yMax < _listScroll.y || row.y > _listScroll.y + listArea.height) continue;

                var npc = npcs[i];
                if (npc == null) continue;

                // Distance from the player, shown rounded to whole metres.
                float d = Vector3.Distance(player.transform.position, npc.transform.position);
                string name = npc.NpcName + "   " + Keys.RoleLabel(npc.Role);
                bool picked = npc == _selected;

                if (Widgets.ListRow(row, name, d.ToString("0") + "m", picked))
                    Select(npc);
            }

            Widgets.EndScroll();
        }

        static void Select(HuskarlNpc npc)
        {
            // Selecting resets every per-NPC buffer: the name and preview come from the NPC, the
            // look and wares buffers reload on their next draw, and the status is cleared.
            _selected = npc;
            _creating = false;
            _nameBuffer = npc == null ? null : npc.NpcName;
            _previewPrefab = npc == null ? null : Utils.GetPrefabName(npc.gameObject);
            _editing = null;
            _editingFor = null;
            _waresBuffer = null;
            _waresFor = null;
            Say(null);
        }

        // ----------------------------------------------------------------- Body tab

        static void DrawBodyTab(Rect r)
        {
            if (_selected == null && !_creating)
            {
                GUI.Label(new Rect(r.x, r.y, r.width, 40f),
                    "Select an NPC on the NPCs tab, or make a new one.", Theme.Dim);
                return;
            }

            float y = Widgets.SectionHead(r, r.y, _creating ? "Choose A Body" : "Change Body");

            float searchW = Mathf.Min(420f, r.width * 0.42f);
            const float FilterW = 130f;

            // The search field takes `searchW` less the filter button and an 8-pixel gap; with
            // `r.width` 1000, `searchW` is 420 and the field is 282 wide.
            _search = Widgets.SearchField(new Rect(r.x, y, searchW - FilterW - 8f, 34f), _search, "Search bodies");
            if (Widgets.PlateButton(new Rect(r.x + searchW - FilterW, y, FilterW, 34f), "People Only", _peopleOnly))
            {
                _peopleOnly = !_peopleOnly;
                // Clearing the recorded filter makes the next `RefreshCaches` rebuild the list
                // with the new toggle.
                _bodiesFilter = null;
            }
            y += 44f;

            var bodies = _bodies;
            // The NPC's current prefab, or null while creating, when nothing is "current".
            var current = _selected == null ? null : Utils.GetPrefabName(_selected.gameObject);
            // The preview starts on the body the NPC already has.
            if (_previewPrefab == null) _previewPrefab = current;

            var listArea = new Rect(r.x, y, searchW, r.yMax - y);
            const float RowHeight = 34f;
            _bodyScroll = Widgets.BeginScroll(listArea, _bodyScroll, bodies.Count * RowHeight);

            for (int i = 0; i < bodies.Count; i++)
            {
                var row = new Rect(0f, i * RowHeight, listArea.width - 12f, 30f);
                if (row.yMax < _bodyScroll.y || row.y > _bodyScroll.y + listArea.height) continue;

                var body = bodies[i];
                // The "current" tag replaces the "person" tag when both apply.
                string wearing = body.IsPerson ? "person" : null;
                if (body.Prefab == current) wearing = "current";
                bool picked = body.Prefab == _previewPrefab;

                if (Widgets.ListRow(row, body.Display, wearing, picked))
                    _previewPrefab = body.Prefab;
            }

            Widgets.EndScroll();

            var stage = new Rect(r.x + searchW + 20f, y, r.width - searchW - 20f, r.yMax - y);
            var modelArea = new Rect(stage.x, stage.y, stage.width, stage.height - 34f - 14f);

            // The preview follows the highlighted row before anything is committed.
            Preview.Show(_previewPrefab);
            Preview.Draw(modelArea);

            // Without a catalog entry for the previewed prefab, no action button is drawn.
            var chosen = Catalog.Find(_previewPrefab);
            if (chosen == null) return;

            var action = new Rect(stage.x, modelArea.yMax + 14f, stage.width, 34f);
            // Creating places a new NPC; the current body gets a note instead of a button; any
            // other body offers a swap.
            if (_creating)
            {
                if (Widgets.KeyButton(action, "Place " + chosen.Display))
                    Place(chosen);
            }
            else if (chosen.Prefab == current)
            {
                GUI.Label(action, "This is what it is wearing.",
                    new GUIStyle(Theme.Dim) { alignment = TextAnchor.MiddleCenter });
            }
            else if (Widgets.PlateButton(action, "Change body to " + chosen.Display, false))
            {
                Rebody(chosen);
            }
        }

        // ----------------------------------------------------- doing the two things

        static void Place(BodyEntry body)
        {
            var player = Player.m_localPlayer;
            // The press is logged before any checks, so a failed attempt still leaves a trace.
            HuskarlPlugin.Log.LogInfo("Huskarl: Place pressed for '" + (body == null ? "null" : body.Prefab) + "'.");
            if (player == null || body == null)
            {
                Say("Huskarl: no local player, so nothing was placed.");
                return;
            }

            // Two paces out, in what the player is facing, turned to face them back - so it is
            // where they are looking rather than somewhere behind their own back.
            var where = player.transform.position + player.transform.forward * 2f;
            // The opposite of the player's forward direction turns the NPC to face them.
            var facing = Quaternion.LookRotation(-player.transform.forward);

            // New NPCs start with the display name as their name and the role "none".
            var npc = Npc.Spawn(body.Prefab, body.Display, "none", where, facing);
            if (npc == null)
            {
                Say("Huskarl: could not place " + body.Display + " (" + body.Prefab + ") - "
                    + (Npc.LastError ?? "no reason was recorded") + ".");
                return;
            }

            // After spawning, the NPC is selected and placement begins at once, which hides the
            // window until placing ends.
            _creating = false;
            Select(npc);
            PlaceMode.Begin(npc);
            Say("Huskarl: placed " + npc.Describe() + ".");
        }

        static void Rebody(BodyEntry body)
        {
            if (_selected == null || body == null) return;

            // Name, role, wares and transform are copied first, because deleting the NPC loses
            // them.
            var name = _selected.NpcName;
            var role = _selected.Role;
            var wares = _selected.Wares;
            var where = _selected.transform.position;
            var facing = _selected.transform.rotation;

            // The delete comes first; if it fails, the old NPC is left as it was.
            if (!Npc.Delete(_selected))
            {
                Say("Huskarl: could not replace that one. Try again in a moment.");
                return;
            }

            // The deleted NPC must not stay selected.
            _selected = null;

            // If this spawn fails, the old body is already gone and nothing stays selected.
            var replacement = Npc.Spawn(body.Prefab, name, role, where, facing);
            if (replacement == null)
            {
                Say("Huskarl: the old body was removed but " + body.Display + " could not be placed.");
                return;
            }

            // A merchant keeps what it sells.
            if (!string.IsNullOrEmpty(wares)) replacement.Write(Keys.Wares, wares);

            // Selecting the replacement reloads every buffer from it.
            Select(replacement);
            Say("Huskarl: " + name + " is now a " + body.Display + ".");
        }

        // -------------------------------------------------------------- Looks tab

        static void DrawLooksTab(Rect r)
        {
            if (_selected == null)
            {
                GUI.Label(new Rect(r.x, r.y, r.width, 40f), "Select an NPC first.", Theme.Dim);
                return;
            }

            // Only catalog bodies marked as people can take a look.
            var prefab = Utils.GetPrefabName(_selected.gameObject);
            var body = Catalog.Find(prefab);

            float y = Widgets.SectionHead(r, r.y, "Appearance");

            if (body == null || !body.IsPerson)
            {
                GUI.Label(new Rect(r.x, y, r.width, 60f),
                    "This body cannot be customized. Only bodies marked \"person\" on the Body tab "
                    + "carry the character creation options.", Theme.Dim);
                return;
            }

            Preview.Show(prefab);

            // The look is loaded from the NPC when none is loaded or it belongs to another NPC, so
            // unsaved edits survive redraws of the same NPC.
            if (_editing == null || _editingFor != _selected)
            {
                _editing = _selected.CurrentLook();
                _editingFor = _selected;
            }
            // A working copy, changed through `ref` by the pickers below and stored back into
            // `_editing` after them.
            var look = _editing.Value;

            float pickerW = Mathf.Min(460f, r.width * 0.46f);
            float u = r.x;

            // At least one build button is shown. Exactly two builds are labelled Male and Female;
            // any other count is numbered.
            int builds = Mathf.Max(1, Preview.SubjectModelCount);
            GUI.Label(new Rect(u, y, pickerW, 20f), "Build", Theme.Small);
            y += 22f;
            float bx = u;
            for (int b = 0; b < builds; b++)
            {
                string label = builds == 2 ? (b == 0 ? "Male" : "Female") : "Build " + (b + 1);
                if (Widgets.RowButton(ref bx, y, label, look.Model == b, 110f))
                    look.Model = b;
            }
            y += 48f;

            // Each picker draws one row, may change its field, and returns the y position for the
            // next row.
            y = Cycler(new Rect(u, y, pickerW, 34f), "Hair", Appearance.Hairs(), ref look.Hair);
            y = Cycler(new Rect(u, y, pickerW, 34f), "Beard", Appearance.Beards(), ref look.Beard);
            y = Cycler(new Rect(u, y, pickerW, 34f), "Chest", Appearance.Chests(), ref look.Chest, allowNone: true);
            y = Cycler(new Rect(u, y, pickerW, 34f), "Legs", Appearance.Legs(), ref look.Legs, allowNone: true);
            y = Cycler(new Rect(u, y, pickerW, 34f), "Helmet", Appearance.Helmets(), ref look.Helmet, allowNone: true);
            y = Cycler(new Rect(u, y, pickerW, 34f), "Cape", Appearance.Capes(), ref look.Cape, allowNone: true);
            y += 8f;

            y = Slider(new Rect(u, y, pickerW, 30f), "Skin", ref look.SkinHue);
            y = Slider(new Rect(u, y, pickerW, 30f), "Hair colour", ref look.HairTone);
            y = Slider(new Rect(u, y, pickerW, 30f), "Hair darkness", ref look.HairLevel);
            y += 10f;

            var swatchA = new Rect(u, y, 80f, 22f);
            Theme.Fill(swatchA, Appearance.SkinColour(look.SkinHue));
            Theme.Outline(swatchA, Theme.Carve);
            var swatchB = new Rect(u + 90f, y, 80f, 22f);
            Theme.Fill(swatchB, Appearance.HairColour(look.HairTone, look.HairLevel));
            Theme.Outline(swatchB, Theme.Carve);
            y += 34f;

            // The preview shows unsaved edits every frame; the NPC changes only when Apply is
            // pressed.
            Preview.SetLook(look);
            _editing = look;

            if (Widgets.KeyButton(new Rect(u, y, 200f, 34f), "Apply To NPC"))
            {
                if (_selected.SetLook(look)) Say("Huskarl: " + _selected.NpcName + " has a new face.");
                else Say("Huskarl: could not change that one. Try again in a moment.");
            }
            // Revert throws away unsaved edits by reloading the look from the NPC.
            if (Widgets.PlateButton(new Rect(u + 212f, y, 120f, 34f), "Revert", false))
                _editing = _selected.CurrentLook();

            var previewArea = new Rect(r.x + pickerW + 24f, r.y + 26f, r.width - pickerW - 24f, r.yMax - r.y - 26f);
            Preview.Draw(previewArea);
        }

        static float Cycler(Rect r, string label, List<ItemDrop> options, ref string chosen, bool allowNone = false)
        {
            GUI.Label(new Rect(r.x, r.y, 110f, r.height), label, Theme.Small);

            if (options.Count == 0)
            {
                GUI.Label(new Rect(r.x + 110f, r.y, r.width - 110f, r.height), "none available", Theme.Dim);
                return r.yMax + 6f;
            }

            // With `allowNone`, slot 0 means "None" and is stored as an empty string. A name that
            // matches no option shows slot 0, so it reads as None or as the first option.
            int offset = allowNone ? 1 : 0;
            int total = options.Count + offset;
            int at = 0;
            for (int i = 0; i < options.Count; i++)
            {
                // Matches by item name; null entries never match.
                if (options[i] != null && options[i].name == chosen) { at = i + offset; break; }
            }

            float width = r.width - 110f;
            var left = new Rect(r.x + 110f, r.y, 30f, r.height);
            if (Widgets.TextButton(left, "<", Theme.Link, Widgets.Align.Center))
            {
                // Wraps backwards. With three options plus None, the total is 4 and stepping back
                // from slot 0 gives slot 3, which is `options[2]`.
                at = (at - 1 + total) % total;
                chosen = at < offset ? "" : options[at - offset].name;
            }

            // The label uses the index after any click this frame, so it shows the new choice at
            // once.
            string name = at < offset ? "None" : Appearance.DisplayName(options[at - offset]);
            GUI.Label(new Rect(r.x + 110f + 30f + 4f, r.y, width - 78f, r.height), name,
                new GUIStyle(Theme.Body)
                {
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = at < offset ? Theme.Muted : Theme.Text }
                });

            if (Widgets.TextButton(new Rect(r.xMax - 30f, r.y, 30f, r.height), ">", Theme.Link, Widgets.Align.Center))
            {
                // Wraps forward, so the last slot steps back to slot 0.
                at = (at + 1) % total;
                chosen = at < offset ? "" : options[at - offset].name;
            }

            return r.yMax + 6f;
        }

        static float Slider(Rect r, string label, ref float value)
        {
            GUI.Label(new Rect(r.x, r.y, 110f, r.height), label, Theme.Small);
            // The value stays between 0 and 1 and is shown as a whole percentage, so 0.374 reads
            // "37%".
            value = GUI.HorizontalSlider(new Rect(r.x + 110f, r.y + 9f, r.width - 160f, 12f), value, 0f, 1f);
            GUI.Label(new Rect(r.xMax - 44f, r.y, 44f, r.height), Mathf.RoundToInt(value * 100f) + "%", Theme.SmallRight);
            return r.yMax + 4f;
        }

        // ---------------------------------------------------------------- Role tab

        static void DrawRoleTab(Rect r)
        {
            if (_selected == null)
            {
                GUI.Label(new Rect(r.x, r.y, r.width, 40f), "Select an NPC first.", Theme.Dim);
                return;
            }

            float y = Widgets.SectionHead(r, r.y, "Name");

            // The field is filled from the NPC only when the buffer is empty, which keeps typing
            // across redraws.
            if (_nameBuffer == null) _nameBuffer = _selected.NpcName;
            _nameBuffer = Widgets.TextField(new Rect(r.x, y, Mathf.Min(420f, r.width), 34f), _nameBuffer, "huskarl.name");

            if (Widgets.PlateButton(new Rect(r.x + Mathf.Min(420f, r.width) + 12f, y, 120f, 34f), "Rename", false))
            {
                // The name is cleaned before it is written; a name that is empty after cleaning is
                // refused.
                var name = Sanitise(_nameBuffer);
                if (string.IsNullOrEmpty(name))
                {
                    Say("Huskarl: a name cannot be empty.");
                }
                else if (_selected.Write(Keys.Name, name))
                {
                    _nameBuffer = name;
                    Say("Huskarl: renamed to " + name + ".");
                }
                else Say("Huskarl: could not rename that one. Try again in a moment.");
            }
            y += 48f;

            y = Widgets.SectionHead(r, y, "Job");

            float tx = r.x;
            // The role is read before the buttons, so a change this frame still shows the old
            // role's section until the next draw.
            var role = _selected.Role;
            foreach (var option in Keys.Roles)
            {
                // A click writes the role straight to the NPC; the status message appears only
                // when the write succeeds.
                if (Widgets.RowButton(ref tx, y, Keys.RoleLabel(option), option == role, 118f))
                    if (_selected.Write(Keys.Role, option))
                        Say("Huskarl: " + _selected.NpcName + " is now " + Keys.RoleLabel(option) + ".");
            }
            y += 50f;

            // Roles are matched as strings; any value not listed here gets the idle description.
            switch (role)
            {
                case "trader":
                    GUI.Label(new Rect(r.x, y, r.width, 22f),
                        "Opens the game's own store window. Players buy the wares below with gold, "
                        + "and can sell it anything valuable at the item's own worth.", Theme.Dim);
                    y += 30f;
                    DrawWares(new Rect(r.x, y, r.width, r.yMax - y));
                    break;

                case "gambler":
                    GUI.Label(new Rect(r.x, y, r.width, 22f),
                        "Opens the slot machine. Players stake gold and win gold, Ochre or runes.",
                        Theme.Dim);
                    y += 30f;
                    DrawGames(new Rect(r.x, y, r.width, r.yMax - y));
                    break;

                case "guise":
                    GUI.Label(new Rect(r.x, y, r.width, 22f),
                        "Changes how a player's gear looks and nothing else about it. Free, unlimited, "
                        + "and always reversible. Nothing to configure.", Theme.Dim);
                    break;

                case "banker":
                    GUI.Label(new Rect(r.x, y, r.width, 22f),
                        "Stores gold, Ochre and runes for a player, in any amount and at no charge. "
                        + "Each player keeps their own vault. Nothing to configure.", Theme.Dim);
                    break;

                default:
                    GUI.Label(new Rect(r.x, y, r.width, 22f),
                        "Stands there. Players can look at it but not interact with it.", Theme.Dim);
                    break;
            }
        }

        // Picks which game a gambler runs, and says what the selected one pays out.
        static void DrawGames(Rect r)
        {
            float y = Widgets.SectionHead(r, r.y, "Game");

            // Works like the role buttons: a click writes the game at once, and the blurb follows
            // the game read before the buttons.
            var game = _selected.Game;
            float gx = r.x;
            foreach (var option in Keys.Games)
            {
                if (Widgets.RowButton(ref gx, y, Keys.GameLabel(option), option == game, 118f))
                    if (_selected.Write(Keys.Game, option))
                        Say("Huskarl: " + _selected.NpcName + " now runs " + Keys.GameLabel(option) + ".");
            }
            y += 48f;

            GUI.Label(new Rect(r.x, y, r.width, 40f), Keys.GameBlurb(game), Theme.Dim);
        }

        static void DrawWares(Rect r)
        {
            float y = Widgets.SectionHead(r, r.y, "Wares");

            // The wares text reloads when empty or when it belongs to another NPC.
            if (_waresBuffer == null || _waresFor != _selected)
            {
                _waresBuffer = TraderRole.ToEditable(_selected.Wares);
                _waresFor = _selected;
            }

            // The box is at most 520 by 190 and leaves 50 pixels below it for the button row.
            var box = new Rect(r.x, y, Mathf.Min(520f, r.width * 0.55f), Mathf.Min(190f, r.yMax - y - 50f));
            Theme.Fill(box, Theme.Carve);
            Theme.Outline(box, new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.20f));
            _waresBuffer = GUI.TextArea(new Rect(box.x + 8f, box.y + 6f, box.width - 16f, box.height - 12f),
                _waresBuffer ?? "", Theme.FieldArea);

            GUI.Label(new Rect(box.xMax + 16f, box.y, r.width - box.width - 16f, 60f),
                "One per line:\nprefab  stack  price\n\nFor example:  Wood  20  10", Theme.Small);

            float rowY = box.yMax + 10f;
            float ax = r.x;

            if (Widgets.RowButton(ref ax, rowY, "Save Wares", false, 118f))
            {
                // The text is parsed, saved, then re-rendered from the saved value, so the box
                // shows what was actually stored.
                var saved = TraderRole.FromEditable(_waresBuffer);
                if (_selected.Write(Keys.Wares, saved))
                {
                    _waresBuffer = TraderRole.ToEditable(saved);
                    Say("Huskarl: " + TraderRole.Describe(saved));
                }
                else Say("Huskarl: could not save those wares. Try again in a moment.");
            }
            // Defaults only fill the text box; nothing is stored until Save Wares is pressed.
            if (Widgets.RowButton(ref ax, rowY, "Use Defaults", false, 118f))
                _waresBuffer = TraderRole.ToEditable("Wood 20 10;Stone 20 10;Flint 10 15;Coal 10 15;Resin 10 12;LeatherScraps 5 20;Feathers 10 18");
            if (Widgets.RowButton(ref ax, rowY, "Revert", false, 118f))
                _waresBuffer = TraderRole.ToEditable(_selected.Wares);

            // This report comes from `RefreshCaches`, so it updates on the tick after typing.
            GUI.Label(new Rect(box.xMax + 16f, rowY, r.width - box.width - 16f, 22f), _waresReport, Theme.Small);
        }

        // ----------------------------------------------------------------- footer

        static string _search = "";

        static string Sanitise(string name)
        {
            // Null or empty input gives an empty name, which Rename refuses.
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (var c in name)
            {
                // Rich text is harmless to us but is a way to make a shop read as something it is
                // not, and an unbalanced tag can swallow the line it is on.
                if (c == '<' || c == '>') continue;
                // Control characters are dropped as well, so newlines can't split a name.
                if (char.IsControl(c)) continue;
                sb.Append(c);
            }
            string s = sb.ToString().Trim();
            // Names are capped at 32 characters and trimmed again, so a cut that ends on a space
            // leaves no trailing space.
            return s.Length > 32 ? s.Substring(0, 32).Trim() : s;
        }

        static void DrawFooter(Rect r)
        {
            Theme.Hairline(new Rect(r.x, r.y, r.width, 1f), 0.28f);

            float cy = r.y + 8f;
            if (!string.IsNullOrEmpty(_status))
            {
                float age = Time.realtimeSinceStartup - _statusAt;
                // A status shows fully for 6 seconds, then fades over 2. At age 7 its opacity is
                // 0.5; from 8 seconds on it is cleared.
                float opacity = Mathf.Clamp01(1f - Mathf.Max(0f, age - 6f) / 2f);
                if (opacity <= 0f) _status = null;
                else
                {
                    var style = new GUIStyle(Theme.Body)
                    {
                        normal = { textColor = new Color(Theme.Text.r, Theme.Text.g, Theme.Text.b, opacity) }
                    };
                    GUI.Label(new Rect(r.x, cy, r.width - 420f, 28f), _status, style);
                }
            }

            // Buttons are laid out right to left, each 130 pixels left of the last.
            float x = r.xMax - 120f;
            if (Widgets.PlateButton(new Rect(x, cy, 110f, 34f), "Close", false)) SetOpen(false);

            if (_selected != null)
            {
                x -= 130f;
                if (Widgets.DangerButton(new Rect(x, cy, 120f, 34f), "Delete"))
                {
                    // The description is taken before deleting, while the NPC still exists.
                    var name = _selected.Describe();
                    if (Npc.Delete(_selected))
                    {
                        _selected = null;
                        _nameBuffer = null;
                        Say("Huskarl: removed " + name + ".");
                    }
                    else Say("Huskarl: could not remove " + name + ".");
                }

                x -= 130f;
                if (Widgets.KeyButton(new Rect(x, cy, 120f, 34f), "Place"))
                {
                    // Placement restarts for the selected NPC, which hides the window until it
                    // ends.
                    PlaceMode.Begin(_selected);
                    Say("Huskarl: placing " + _selected.NpcName + ".");
                }
            }
        }
    }
}
