/*
 * Runs the Guise Table, a three-column IMGUI window where the player picks a piece of gear,
 * previews other looks and effects on a mannequin, and saves one onto the item. Draw and its
 * helpers only record clicks as pending flags. Tick writes them through Guise, asks the game to
 * rebuild the worn visuals, then rebuilds the gear and look lists on a half-second timer and
 * redresses the preview. Every step reads the shared static state keyed by _pick, the index into
 * the sorted _gear list. GuiseProbe is a separate console helper that logs effect donors and their
 * particle emitters.
 */
using System.Collections.Generic;
using BRATAVIK.Shared;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// The Guise Table: pick a piece of gear, change how it looks.
    ///
    /// The gear list sits on the left, the mannequin in the middle and the
    /// looks you have found on the right. Search filters the looks in place.
    /// A choice waits to the next frame and is written there, outside the
    /// IMGUI pass.
    /// </summary>
    internal static class GuisePanel
    {
        /// <summary>
        /// Identifier passed to GUI.Window, so it must differ from any other IMGUI window drawn in
        /// the same frame.
        /// </summary>
        private const int WindowId = 0x484B4755; // "HKGU"

        /// <summary>
        /// One row of the gear column. Slot is the Humanoid field name from SlotOf, and Held marks
        /// pieces that may take an effect.
        /// </summary>
        private struct Piece
        {
            public ItemDrop.ItemData Item;
            public string Slot;
            public string Name;
            public bool Equipped;
            public bool Held;
        }

        /// <summary>
        /// One row of the looks column. Prefab is what Guise stores and what the preview dresses;
        /// Name is the text the player sees.
        /// </summary>
        private struct Choice
        {
            public string Prefab;
            public string Name;
        }

        /// <summary>
        /// Text for the entry that hides a piece. It is also matched against the search filter.
        /// </summary>
        private const string HiddenLabel = "Hidden";

        private static HuskarlNpc _npc;
        private static Rect _window;

        /// <summary>
        /// Index into _gear of the piece being dressed, or -1 for none. Every reader checks it
        /// against _gear.Count first, because RefreshGear can shrink the list under it.
        /// </summary>
        private static int _pick = -1;

        /// <summary>
        /// Rebuilt from the inventory by RefreshGear, sorted with worn pieces first, then by name.
        /// </summary>
        private static readonly List<Piece> _gear = new List<Piece>();
        /// <summary>
        /// Rebuilt by RefreshLooks for the picked piece only, and left empty when nothing is
        /// picked.
        /// </summary>
        private static readonly List<Choice> _looks = new List<Choice>();
        // Reused each refresh.
        private static readonly HashSet<string> _seen =
            new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Counts looks per display name, ignoring case, so "Bronze Axe" and "bronze axe" count as
        /// a clash. It is emptied after each refresh.
        /// </summary>
        private static readonly Dictionary<string, int> _clash =
            new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        private static Vector2 _gearScroll;
        private static Vector2 _lookScroll;
        private static Vector2 _effectScroll;
        private static string _search = "";
        /// <summary>
        /// Time of the last list rebuild. Setting it to 0 forces a rebuild on the next Tick.
        /// </summary>
        private static float _refreshed;

        /// <summary>
        /// Clicks made during the IMGUI pass are parked in these fields. Apply reads them on the
        /// next Tick and always clears them, so a click is written once.
        /// </summary>
        private static string _pendingLook;
        private static bool _pendingLookSet;
        private static string _pendingEffect;
        private static bool _pendingEffectSet;
        private static bool _pendingClear;
        private static bool _pendingClearAll;

        /// <summary>
        /// The look being hovered, shown on the mannequin for the one piece of
        /// gear being dressed.
        /// </summary>
        private static string _hovered = "";

        /// <summary>The effect being hovered, played on the held preview.</summary>
        private static string _hoveredEffect = "";

        /// <summary>
        /// The message shown in the footer after the last change.
        /// </summary>
        private static string _status = "";

        internal static bool IsOpen { get; private set; }
        /// <summary>
        /// Distance at which Tick closes the window when the player walks away from the NPC.
        /// </summary>
        internal static float CloseDistance => 6f;

        #region Lifecycle

        /// <summary>
        /// Resets all per-session state so a new visit starts with nothing picked and empty search.
        /// Zeroing _refreshed makes the first Tick build the lists at once.
        /// </summary>
        internal static void Open(HuskarlNpc npc)
        {
            if (npc == null || Player.m_localPlayer == null) return;
            _npc = npc;
            IsOpen = true;
            _pick = -1;
            _search = "";
            _status = "";
            _hovered = "";
            _refreshed = 0f;
            _gearScroll = Vector2.zero;
            _lookScroll = Vector2.zero;
            ClearPending();
            Art.EnsureBuilt();

            // Centres the window with a margin. On 1920x1080 this gives w=1420 and h=900 at (250,
            // 90); on a smaller screen the margins take priority over the preferred size.
            float w = Mathf.Min(1420f, Screen.width - 80f);
            float h = Mathf.Min(900f, Screen.height - 60f);
            _window = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
        }

        /// <summary>
        /// Drops the NPC, the lists and the preview, and hands the cursor back to the game. Tick,
        /// Draw, Escape and the Leave button all end here.
        /// </summary>
        internal static void Close()
        {
            IsOpen = false;
            _npc = null;
            _gear.Clear();
            _looks.Clear();
            _hovered = "";
            ItemPreview.Release();
            ClearPending();
            PanelInput.ReturnCursorToGame();
        }

        private static void ClearPending()
        {
            _pendingLook = null;
            _pendingLookSet = false;
            _pendingEffect = null;
            _pendingEffectSet = false;
            _pendingClear = false;
            _pendingClearAll = false;
        }

        /// <summary>
        /// Runs once per frame while open, in a fixed order: guard checks, pending writes, timed
        /// list rebuild, then mannequin dressing. Apply comes before the rebuild so that _pick
        /// still points at the item the player clicked when the click was made.
        /// </summary>
        internal static void Tick()
        {
            if (!IsOpen) return;

            var player = Player.m_localPlayer;
            // Closes when the NPC is gone or the player has died, before anything touches either
            // of them.
            if (_npc == null || _npc.gameObject == null || player == null || player.IsDead())
            {
                Close();
                return;
            }
            if (Vector3.Distance(player.transform.position, _npc.transform.position) > CloseDistance)
            {
                Close();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }

            // Unlocks the cursor every frame while open, so gameplay code that relocks it cannot
            // take it away from the window.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            Apply(player);

            // Rebuild the lists on a half-second beat rather than every frame.
            if (Time.realtimeSinceStartup - _refreshed > 0.5f)
            {
                _refreshed = Time.realtimeSinceStartup;
                // Gear is rebuilt before looks, because RefreshLooks reads _pick and _gear, which
                // RefreshGear may have clamped.
                RefreshGear(player);
                RefreshLooks(player);
            }

            DressMannequin(player);
        }

        /// <summary>
        /// Writes at most one kind of change per Tick. Reset All wins over everything, and a
        /// per-item Reset wins over a look or effect chosen in the same frame. A look and an effect
        /// picked together are both written. The per-item branches act only when _pick is valid.
        /// </summary>
        private static void Apply(Player player)
        {
            bool changed = false;

            if (_pendingClearAll)
            {
                foreach (var piece in _gear)
                    if (piece.Item != null) Guise.Clear(piece.Item.m_customData);
                _status = "Everything is back to its own look.";
                changed = true;
            }
            else if (_pick >= 0 && _pick < _gear.Count)
            {
                var item = _gear[_pick].Item;
                if (item != null)
                {
                    if (_pendingClear)
                    {
                        Guise.Clear(item.m_customData);
                        _status = "Back to its own look.";
                        changed = true;
                    }
                    else
                    {
                        if (_pendingLookSet) { Guise.SetLook(item.m_customData, _pendingLook); changed = true; }
                        if (_pendingEffectSet) { Guise.SetEffect(item.m_customData, _pendingEffect); changed = true; }
                    }
                }
            }

            // Cleared whether or not anything was applied, so a click with no valid pick is
            // dropped rather than held for a later frame.
            ClearPending();
            if (!changed) return;

            // After a change the worn visuals are rebuilt and the gear list refreshed, so the
            // "guised" tag shows without waiting for the half-second timer.
            Redress(player);
            RefreshGear(player);
        }

        /// <summary>
        /// Ask the game to rebuild the player's attached visuals from the items
        /// now worn.
        /// </summary>
        private static void Redress(Player player)
        {
            // Reflection looks up and calls Humanoid.SetupEquipment. A missing method is skipped
            // quietly, and a thrown error is passed to Safety.Failed instead of reaching the UI.
            try
            {
                var method = AccessTools.Method(typeof(Humanoid), "SetupEquipment");
                if (method != null) method.Invoke(player, null);
            }
            catch (System.Exception e) { Safety.Failed("GuisePanel.Redress", e); }
        }

        /// <summary>
        /// Maps an item type to the Humanoid field that holds it. The same strings are read by
        /// reflection in EquippedLook and passed to ItemPreview.Dress. A null result means the type
        /// has no slot, and RefreshGear skips the item.
        /// </summary>
        private static string SlotOf(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return "m_helmetItem";
                case ItemDrop.ItemData.ItemType.Chest: return "m_chestItem";
                case ItemDrop.ItemData.ItemType.Legs: return "m_legItem";
                case ItemDrop.ItemData.ItemType.Shoulder: return "m_shoulderItem";
                case ItemDrop.ItemData.ItemType.Utility: return "m_utilityItem";
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "m_leftItem";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir: return "m_rightItem";
                default: return null;
            }
        }

        #endregion

        #region Data

        /// <summary>
        /// Lists every inventory item that Guise.CanBeGuised accepts for its stack size and
        /// equipability and that has a slot. Localised names are stored so that sorting and the
        /// labels agree.
        /// </summary>
        private static void RefreshGear(Player player)
        {
            _gear.Clear();

            var inv = player.GetInventory();
            if (inv == null) return;

            foreach (var item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                if (!Guise.CanBeGuised(item.m_shared.m_maxStackSize, item.IsEquipable())) continue;
                var slot = SlotOf(item.m_shared.m_itemType);
                if (slot == null) continue;

                _gear.Add(new Piece
                {
                    Item = item,
                    Slot = slot,
                    Name = Localization.instance.Localize(item.m_shared.m_name),
                    Equipped = item.m_equipped,
                    Held = GuiseKind.Holdable(item.m_shared)
                });
            }

            // Equipped pieces sort before unequipped ones. Within each group the order is by name,
            // ignoring case.
            _gear.Sort((a, b) => a.Equipped != b.Equipped
                ? (a.Equipped ? -1 : 1)
                : string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));

            // Clamps the pick when the list shrank, for example when an item was dropped. An empty
            // list gives -1, which clears the pick.
            if (_pick >= _gear.Count) _pick = _gear.Count - 1;
        }

        /// <summary>
        /// Builds the looks for the picked piece from every ObjectDB item prefab that Guise.CanWear
        /// accepts for its kind, that the player knows and that matches the search. Entries with a
        /// shared name get their prefab name added, and the list is sorted by name.
        /// </summary>
        private static void RefreshLooks(Player player)
        {
            _looks.Clear();
            if (_pick < 0 || _pick >= _gear.Count) return;

            var item = _gear[_pick].Item;
            if (item == null || item.m_shared == null) return;

            var db = ObjectDB.instance;
            if (db == null || db.m_items == null) return;

            var kind = GuiseKind.Of(item.m_shared);
            // A search typed in DrawLooks applies here, so the list updates on the next timed or
            // forced refresh rather than on every keystroke.
            string filter = _search == null ? "" : _search.Trim();
            foreach (var prefab in db.m_items)
            {
                if (prefab == null) continue;

                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;

                var shared = drop.m_itemData.m_shared;
                if (!Guise.CanWear(kind, GuiseKind.Of(shared))) continue;
                if (!player.IsKnownMaterial(shared.m_name)) continue;

                var name = Localization.instance.Localize(shared.m_name);
                if (filter.Length > 0 && name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // Skips a second prefab with the same name, so each prefab appears once.
                if (_seen.Contains(prefab.name)) continue;
                _seen.Add(prefab.name);
                _looks.Add(new Choice { Prefab = prefab.name, Name = name });
            }
            // Emptied here so the next refresh starts clean; the set is a shared field and is
            // never reallocated.
            _seen.Clear();

            // Two different items can localise to the same name. Count the
            // names, and tell the colliding entries apart by their prefab.
            Tally(_looks, _clash);
            for (int i = 0; i < _looks.Count; i++)
            {
                var c = _looks[i];
                int count;
                // Example: two looks both named "Bronze Axe", from prefabs AxeBronze and
                // AxeBronze2, each count 2 and become "Bronze Axe (AxeBronze)" and "Bronze Axe
                // (AxeBronze2)". A name seen once keeps its plain text.
                if (_clash.TryGetValue(c.Name, out count) && count >= 2)
                {
                    c.Name = c.Name + " (" + c.Prefab + ")";
                    _looks[i] = c;
                }
            }
            _clash.Clear();

            _looks.Sort((a, b) =>
                string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));

            // The Hidden entry is added only for pieces that GuiseKind.Hideable allows, and it
            // follows the same search as the other looks.
            if (!GuiseKind.Hideable(item.m_shared)) return;

            // Pieces that can be hidden get a Hidden entry at the top.
            if (Matches(filter, HiddenLabel))
                _looks.Insert(0, new Choice { Prefab = "*hidden", Name = HiddenLabel });
        }

        /// <summary>
        /// An empty filter matches every name. Otherwise this is a substring test that ignores
        /// case.
        /// </summary>
        private static bool Matches(string filter, string name)
            => filter.Length == 0
               || name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Counts how many looks share each name.</summary>
        private static void Tally(List<Choice> looks, Dictionary<string, int> into)
        {
            for (int i = 0; i < looks.Count; i++)
            {
                string key = looks[i].Name;
                if (key == null) continue;
                int seen;
                // Adds to the existing count or starts at 1. A null name is skipped, because a
                // Dictionary cannot hold a null key.
                into[key] = into.TryGetValue(key, out seen) ? seen + 1 : 1;
            }
        }

        #endregion

        #region Mannequin

        /// <summary>
        /// Sends a prefab name for each of the seven slots to ItemPreview every Tick. Only the
        /// picked piece's slot reflects the choices made in the window.
        /// </summary>
        private static void DressMannequin(Player player)
        {
            // The slot being dressed wears the hovered or chosen look. Every other
            // slot keeps what the player has on.
            string pickedSlot = _pick >= 0 && _pick < _gear.Count ? _gear[_pick].Slot : null;

            // These names must match the strings SlotOf returns, or the picked slot would never
            // equal any entry here.
            foreach (string slot in new[] {
                "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem",
                "m_utilityItem", "m_rightItem", "m_leftItem" })
            {
                string look;
                if (slot == pickedSlot)
                {
                    var item = _gear[_pick].Item;
                    // Precedence for the picked slot: the hovered look, then the saved look, then
                    // the item's own drop prefab. With nothing hovered and nothing saved, an iron
                    // helmet shows its own prefab.
                    look = _hovered;
                    if (string.IsNullOrEmpty(look)) look = Guise.LookOf(item.m_customData);
                    if (string.IsNullOrEmpty(look) && item.m_dropPrefab != null)
                        look = item.m_dropPrefab.name;

                    // Hidden shows as an empty slot.
                    if (look == "*hidden") look = "";
                }
                else look = EquippedLook(player, slot);

                ItemPreview.Dress(slot, look);
            }

            // The effect on the figure is the one being hovered; with nothing
            // hovered it plays whatever the item itself is wearing.
            string effect = "";
            // An effect is shown only for a held piece. A hovered effect overrides the saved one,
            // and an empty string is passed when the piece is not held.
            if (_pick >= 0 && _pick < _gear.Count && _gear[_pick].Held && _gear[_pick].Item != null)
            {
                effect = _hoveredEffect.Length > 0
                    ? _hoveredEffect
                    : Guise.EffectOf(_gear[_pick].Item.m_customData);
            }
            ItemPreview.SetEffect(effect);
        }

        // The look of what the player has in another slot; empty when the slot is.
        private static string EquippedLook(Player player, string slot)
        {
            try
            {
                var field = AccessTools.Field(typeof(Humanoid), slot);
                var item = field == null ? null : field.GetValue(player) as ItemDrop.ItemData;
                if (item == null) return "";

                // A guised item shows its look rather than its own prefab.
                var custom = Guise.LookOf(item.m_customData);
                if (custom.Length > 0) return custom;

                return item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            }
            catch { return ""; }
        }

        #endregion

        #region The window

        /// <summary>
        /// Called from the IMGUI pass. The rect that GUI.Window returns is stored back into
        /// _window, which is how a drag moves the window between frames.
        /// </summary>
        internal static void Draw()
        {
            if (!IsOpen) return;

            try
            {
                Theme.EnsureBuilt();
                Art.EnsureBuilt();
                GUI.color = Color.white;
                GUI.backgroundColor = Color.white;
                _window = GUI.Window(WindowId, _window, DrawWindow, GUIContent.none, Theme.Blank);
            }
            catch (System.Exception e)
            {
                // Close, so the failure is not logged every frame.
                Safety.Failed("GuisePanel.Draw", e);
                Close();
            }
        }

        /// <summary>
        /// Lays out the masthead, the three columns and the footer inside a padded rectangle. On a
        /// 1420-wide window the inner width is 1360, each side column gets max(230, 1336*0.22) ≈
        /// 294, and the stage takes the rest, about 744, with 14-pixel gaps.
        /// </summary>
        private static void DrawWindow(int id)
        {
            var rect = new Rect(0, 0, _window.width, _window.height);
            Theme.DrawSlab(rect);

            float pad = 30f;
            var inner = new Rect(
                pad,
                pad * 0.5f,
                rect.width - pad * 2f,
                rect.height - pad * 1.1f);

            float top = DrawMasthead(inner);
            float footerTop = inner.yMax - 44f;

            var body = new Rect(inner.x, top, inner.width, footerTop - top - 12f);

            float leftW = Mathf.Max(230f, (body.width - 24f) * 0.22f);
            float rightW = Mathf.Max(230f, (body.width - 24f) * 0.22f);
            float stageW = body.width - leftW - rightW - 28f;

            DrawGear(new Rect(body.x, body.y, leftW, body.height));
            DrawStage(new Rect(body.x + leftW + 14f, body.y, stageW, body.height));
            DrawLooks(new Rect(body.xMax - rightW, body.y, rightW, body.height));

            DrawFooter(new Rect(inner.x, footerTop, inner.width, 44f));

            // Only the top 40 pixels drag the window, so clicks in the lists and buttons are not
            // treated as drags.
            GUI.DragWindow(new Rect(0, 0, rect.width, 40f));
        }

        /// <summary>
        /// Draws the centred title band with the NPC's name and returns the y where the body should
        /// start, 14 pixels below the band.
        /// </summary>
        private static float DrawMasthead(Rect inner)
        {
            var band = new Rect(inner.center.x - 210f, inner.y + 4f, 420f, 72f);
            Art.DrawGlow(new Rect(band.x - 70f, band.y - 40f, band.width + 140f, band.height + 80f),
                new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.22f), 1f);
            Art.DrawPanel(band, new Color(Theme.StoneDeep.r, Theme.StoneDeep.g, Theme.StoneDeep.b, 0.96f));
            Art.DrawPanelEdge(band, Theme.Brass);

            GUI.Label(new Rect(band.x, band.y + 10f, band.width, 34f),
                Theme.Spaced("GUISE"),
                new GUIStyle(Theme.Wordmark)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 26,
                    normal = { textColor = Theme.BrassHi }
                });
            if (_npc != null)
                GUI.Label(new Rect(band.x, band.yMax - 26f, band.width, 20f),
                    _npc.NpcName, new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter });

            return band.yMax + 14f;
        }

        /// <summary>
        /// Draws a titled panel and returns the y where its content should start, 48 pixels below
        /// its top edge.
        /// </summary>
        private static float Section(Rect r, string title)
        {
            Art.DrawPanel(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.55f));
            Art.DrawPanelEdge(r, Theme.BrassDim);
            GUI.Label(new Rect(r.x + 16f, r.y + 12f, r.width - 32f, 20f),
                Theme.Spaced(title), new GUIStyle(Theme.Small) { normal = { textColor = Theme.Brass } });
            Theme.Hairline(new Rect(r.x + 16f, r.y + 36f, r.width - 32f, 1f), 0.3f);
            return r.y + 48f;
        }

        private static void DrawGear(Rect r)
        {
            float cy = Section(r, "YOUR GEAR");

            if (_gear.Count == 0)
            {
                GUI.Label(new Rect(r.x + 16f, cy, r.width - 32f, 60f),
                    "Nothing in your pack can be given a look.",
                    new GUIStyle(Theme.Dim) { wordWrap = true });
                return;
            }

            var view = new Rect(r.x + 12f, cy, r.width - 24f, r.yMax - cy - 14f);
            float row = 42f;
            // Rows are 42 pixels high, and the scroll content height is the row count times that
            // height, so the scrollbar matches the list.
            _gearScroll = Widgets.BeginScroll(view, _gearScroll, _gear.Count * row);
            for (int i = 0; i < _gear.Count; i++)
            {
                var item = new Rect(0f, i * row, view.width - 12f, 36f);
                // Skips rows outside the visible scroll band, so long inventories draw only what
                // is on screen.
                if (item.yMax < _gearScroll.y || item.y > _gearScroll.y + view.height) continue;

                var piece = _gear[i];
                // A guised piece shows "guised" even when it is also worn, because that tag is
                // checked first.
                string tag = (piece.Item != null && Guise.IsGuised(piece.Item.m_customData)) ? "guised"
                    : piece.Equipped ? "worn" : "";

                if (Widgets.ListRow(item, piece.Name, tag, i == _pick))
                {
                    // Choosing a new piece resets the looks scroll and the hover. Zeroing
                    // _refreshed makes the next Tick rebuild the looks for it.
                    if (i != _pick)
                    {
                        _pick = i;
                        _lookScroll = Vector2.zero;
                        _hovered = "";
                        _refreshed = 0f;
                    }
                }
            }
            Widgets.EndScroll();
        }

        private static void DrawStage(Rect r)
        {
            Art.DrawPanel(r, new Color(0.035f, 0.04f, 0.05f, 1f));
            Art.DrawPanelEdge(r, Theme.BrassDim);

            bool held = _pick >= 0 && _pick < _gear.Count && _gear[_pick].Held;

            // The effects list takes room below the mannequin only when the
            // piece is held; otherwise that height goes to the mannequin.
            float effectsH = held ? 210f : 34f;
            var mannequin = new Rect(r.x + 6f, r.y + 6f, r.width - 12f, r.height - effectsH - 12f);
            if (_pick < 0 || _pick >= _gear.Count)
            {
                GUI.Label(mannequin, "Pick a piece of gear",
                    new GUIStyle(Theme.Dim) { alignment = TextAnchor.MiddleCenter });
            }
            else
            {
                ItemPreview.Draw(mannequin);
            }

            Theme.Hairline(new Rect(r.x + 16f, mannequin.yMax + 6f, r.width - 32f, 1f), 0.3f);

            DrawEffects(new Rect(r.x + 16f, mannequin.yMax + 14f, r.width - 32f, effectsH - 16f), held);
        }

        // A scrolling list of effects. The preview plays the effect under the cursor.
        private static void DrawEffects(Rect r, bool held)
        {
            if (!held)
            {
                GUI.Label(r, "Effects are for things you hold.",
                    new GUIStyle(Theme.Dim) { alignment = TextAnchor.MiddleCenter, fontSize = 12 });
                return;
            }

            GUI.Label(new Rect(r.x, r.y, r.width, 18f),
                Theme.Spaced("EFFECT"),
                new GUIStyle(Theme.Small) { normal = { textColor = Theme.Brass } });

            var current = _gear[_pick].Item == null ? "" : Guise.EffectOf(_gear[_pick].Item.m_customData);
            var view = new Rect(r.x, r.y + 24f, r.width, r.height - 26f);
            float row = 32f;

            // The built-in effects come first, then those found on the game's own items.
            var donors = GuiseEffects.All();
            // The total row count spans both lists and sets the scroll height.
            int count = Guise.Effects.Length + donors.Count;
            string hovering = "";

            _effectScroll = Widgets.BeginScroll(view, _effectScroll, count * row);
            for (int i = 0; i < count; i++)
            {
                var cell = new Rect(0f, i * row, view.width - 12f, 30f);
                if (cell.yMax < _effectScroll.y || cell.y > _effectScroll.y + view.height) continue;

                bool builtIn = i < Guise.Effects.Length;
                string name = builtIn
                    ? Guise.Effects[i]
                    : donors[i - Guise.Effects.Length].Prefab;
                string label = builtIn
                    ? Guise.EffectLabel(name)
                    : donors[i - Guise.Effects.Length].Name;

                // The highlighted row is the one whose name equals the effect saved on the item
                // now.
                if (Widgets.ListRow(cell, label, builtIn ? "" : "found", name == current))
                {
                    _pendingEffect = name;
                    _pendingEffectSet = true;
                }
                // The hover is recomputed on every draw and starts empty. Moving the cursor off
                // the list therefore clears the preview effect and goes back to the saved one.
                if (UnityEngine.Event.current != null && cell.Contains(UnityEngine.Event.current.mousePosition))
                    hovering = name;
            }
            Widgets.EndScroll();

            _hoveredEffect = hovering;
        }

        /// <summary>
        /// Shows the search box and the look rows for the picked piece. As in the effects list, a
        /// click parks a pending look and the hover row drives the mannequin.
        /// </summary>
        private static void DrawLooks(Rect r)
        {
            float cy = Section(r, "LOOKS YOU HAVE FOUND");

            if (_pick < 0 || _pick >= _gear.Count)
            {
                GUI.Label(new Rect(r.x + 16f, cy, r.width - 32f, 60f),
                    "Pick a piece of gear on the left.",
                    new GUIStyle(Theme.Dim) { wordWrap = true });
                return;
            }

            _search = Widgets.SearchField(new Rect(r.x + 12f, cy, r.width - 24f, 34f), _search, "Search");
            cy += 44f;

            // An empty list can mean the player knows no look of this kind or that the search
            // matched none; both show the same note.
            if (_looks.Count == 0)
            {
                GUI.Label(new Rect(r.x + 16f, cy, r.width - 32f, 60f),
                    "Nothing of this kind has been in your pack yet. Find one and it appears here.",
                    new GUIStyle(Theme.Dim) { wordWrap = true });
                return;
            }

            var view = new Rect(r.x + 12f, cy, r.width - 24f, r.yMax - cy - 14f);
            float row = 36f;
            // Looks are compared by prefab name against the one saved on the item. An item with no
            // saved look therefore highlights no row.
            string current = _gear[_pick].Item == null ? "" : Guise.LookOf(_gear[_pick].Item.m_customData);
            string hovering = "";

            _lookScroll = Widgets.BeginScroll(view, _lookScroll, _looks.Count * row);
            for (int i = 0; i < _looks.Count; i++)
            {
                var item = new Rect(0f, i * row, view.width - 12f, 30f);
                if (item.yMax < _lookScroll.y || item.y > _lookScroll.y + view.height) continue;

                var look = _looks[i];
                if (Widgets.ListRow(item, look.Name, "", look.Prefab == current))
                {
                    _pendingLook = look.Prefab;
                    _pendingLookSet = true;
                }
                if (UnityEngine.Event.current != null && item.Contains(UnityEngine.Event.current.mousePosition))
                    hovering = look.Prefab;
            }
            Widgets.EndScroll();

            _hovered = hovering;
        }

        /// <summary>
        /// Shows the last status message, or a default note when there is none, next to four
        /// buttons placed from the right edge. Reset and Reset All only set flags for Apply; Leave
        /// closes at once.
        /// </summary>
        private static void DrawFooter(Rect r)
        {
            Theme.Hairline(new Rect(r.x, r.y, r.width, 1f), 0.25f);
            float cy = r.y + 8f;

            GUI.Label(new Rect(r.x, cy, r.width - 530f, 36f),
                string.IsNullOrEmpty(_status)
                    ? "Free, as often as you like. Nothing else about the item changes."
                    : _status,
                new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleLeft });

            // Recenter resets the preview camera; Reset strips this one item back
            // to its own look; Reset All strips every piece back to its own.
            // Leave closes the window.
            if (Widgets.PlateButton(new Rect(r.xMax - 510f, cy, 110f, 34f), "Recenter", false))
                ItemPreview.Reset();
            if (Widgets.PlateButton(new Rect(r.xMax - 390f, cy, 120f, 34f), "Reset", false))
                _pendingClear = true;
            if (Widgets.PlateButton(new Rect(r.xMax - 260f, cy, 130f, 34f), "Reset All", false))
                _pendingClearAll = true;
            if (Widgets.PlateButton(new Rect(r.xMax - 120f, cy, 110f, 34f), "Leave", false))
                Close();
        }

        #endregion
    }

    /// <summary>
    /// A diagnostic, not a feature: writes the effect donors and their particle
    /// emitters to the log. Nothing here changes play.
    /// </summary>
    internal static class GuiseProbe
    {
        /// <summary>
        /// Writes every curated donor's emitters to the log.
        /// </summary>
        internal static void Dump(Terminal.ConsoleEventArgs args, string filter)
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                args.Context.AddString("Huskarl: no ObjectDB yet. Load a world first.");
                return;
            }

            // Drive this from the same list the panel draws, not from a copy.
            var donors = GuiseEffects.All();

            args.Context.AddString("Huskarl: dumping " + donors.Count + " donors to the log.");
            HuskarlPlugin.Log.LogInfo("Huskarl guise probe: " + donors.Count + " curated donors");

            foreach (var donor in donors)
            {
                // The filter is a substring test that ignores case and is applied to the donor's
                // display name. A null or empty filter keeps every donor.
                if (!string.IsNullOrEmpty(filter)
                    && donor.Name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                var src = GuiseEffects.EffectSource(donor.Prefab);
                if (src == null) { HuskarlPlugin.Log.LogInfo("  " + donor.Name + " (" + donor.Prefab + "): NO SOURCE"); continue; }

                HuskarlPlugin.Log.LogInfo("  " + donor.Name + "  [" + donor.Prefab + "]");
                // The true argument includes inactive children, so emitters that are switched off
                // are logged too.
                foreach (var ps in src.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    HuskarlPlugin.Log.LogInfo("    " + Describe(ps));
                }
            }

            Unmatched(args, donors);
        }

        /// <summary>
        /// Everything the catalogue did not keep, and every name it asked for
        /// that matched nothing.
        /// </summary>
        private static void Unmatched(Terminal.ConsoleEventArgs args, System.Collections.Generic.List<GuiseEffects.Donor> found)
        {
            var all = GuiseEffects.Candidates();

            var kept = new System.Collections.Generic.HashSet<string>();
            foreach (var d in found) kept.Add(d.Prefab);

            var missing = new System.Collections.Generic.List<string>();
            foreach (string want in GuiseEffects.Wanted())
            {
                bool hit = false;
                foreach (var d in all)
                    if (string.Equals(d.Name, want, System.StringComparison.OrdinalIgnoreCase)) { hit = true; break; }
                if (!hit) missing.Add(want);
            }

            HuskarlPlugin.Log.LogInfo("");
            HuskarlPlugin.Log.LogInfo("  ASKED FOR AND NOT FOUND (" + missing.Count + ") - these names are wrong:");
            foreach (string name in missing)
                HuskarlPlugin.Log.LogInfo("    \"" + name + "\"");

            // Example: 40 candidates and 12 kept prefabs give a heading count of 28. The loop
            // below lists those not kept by prefab name.
            int rest = all.Count - kept.Count;
            HuskarlPlugin.Log.LogInfo("");
            HuskarlPlugin.Log.LogInfo("  NOT ON THE LIST (" + rest + ") - every other weapon with an effect, by its real name:");
            foreach (var d in all)
            {
                if (kept.Contains(d.Prefab)) continue;
                HuskarlPlugin.Log.LogInfo("    \"" + d.Name + "\"   [" + d.Prefab + "]  " + d.Systems + " systems");
            }

            args.Context.AddString("Huskarl: " + missing.Count + " curated name(s) matched nothing. See the log.");
        }

        /// <summary>
        /// Builds one log line for a particle system: renderer mode, shader, texture, size range,
        /// lifetime, speed, simulation and scaling settings, emission rate and bursts, plus flags
        /// for a texture sheet and sub-emitters.
        /// </summary>
        private static string Describe(ParticleSystem system)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(system.gameObject.name).Append(": ");

            var rend = system.GetComponent<ParticleSystemRenderer>();
            if (rend == null) { sb.Append("NO RENDERER"); return sb.ToString(); }

            sb.Append(rend.renderMode);

            var mat = rend.sharedMaterial;
            if (mat == null)
            {
                sb.Append(" material=NONE");
            }
            else
            {
                sb.Append(" shader=").Append(mat.shader == null ? "NONE" : mat.shader.name);
                sb.Append(" tex=").Append(mat.mainTexture == null ? "NONE" : mat.mainTexture.name);
            }

            var main = system.main;
            // Prints the constant min and max of start size along with the multiplier. A
            // curve-based size mode still prints these two constants, so the mode is printed
            // first.
            sb.Append(" size=").Append(main.startSize.mode)
              .Append('(').Append(main.startSize.constantMin.ToString("0.###")).Append("..")
              .Append(main.startSize.constantMax.ToString("0.###")).Append(" x")
              .Append(main.startSizeMultiplier.ToString("0.###")).Append(')');

            sb.Append(" life=").Append(main.startLifetime.constantMax.ToString("0.##"));
            sb.Append(" speed=").Append(main.startSpeed.constantMax.ToString("0.##"));
            sb.Append(" space=").Append(main.simulationSpace);
            sb.Append(" scaling=").Append(main.scalingMode);

            var emission = system.emission;
            sb.Append(" rate=").Append(emission.rateOverTime.constantMax.ToString("0.#"));
            sb.Append(" bursts=").Append(emission.burstCount);

            var sheet = system.textureSheetAnimation;
            if (sheet.enabled) sb.Append(" SHEET");

            if (system.subEmitters.enabled)
                sb.Append(" SUBEMITTERS=").Append(system.subEmitters.subEmittersCount);

            // The block marker is added when the renderer draws meshes or has no material or main
            // texture to draw with.
            bool block = rend.renderMode == ParticleSystemRenderMode.Mesh
                      || mat == null || mat.mainTexture == null;
            sb.Append(block ? "   <-- WOULD DRAW AS A BLOCK" : "");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Has no members of its own.
    /// </summary>
    internal sealed class GuisePart : MonoBehaviour { }
}
