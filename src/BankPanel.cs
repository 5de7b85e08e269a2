/*
 * Shows a vault window for one keeper and moves currency between the pack and the per-world ledger
 * through Bank. Draw runs in the GUI pass and only reads the cached _rows; a button press records
 * at most one staged move in _pending and _pendingPrefab. Tick runs separately and closes the
 * panel when the keeper is gone, the player is dead or farther than CloseDistance, or Escape is
 * pressed. Only then does it hand the staged move to Apply, and it rebuilds _rows after a move or
 * every 0.25 s. Open must come first; Close drops the rows and anything staged.
 */
using BRATAVIK.Shared;
using UnityEngine;

// BRATAVIK Huskarl - The Bank.
//
// Opens when a player uses the keeper of the vault, and leaves on its own
// once they walk away. The numbers are themed labels on themed rects.
//
// Every change is staged and applied once, in Tick, so the ledger can never
// be mutated in the middle of the pass that is drawing it.

namespace BRATAVIK.Huskarl
{
    internal static class BankPanel
    {
        private const int WindowId = 1212891713;

        /// <summary>
        /// The keeper the panel was opened from. Tick measures distance to it and closes the panel
        /// once it is null or destroyed.
        /// </summary>
        private static HuskarlNpc _npc;
        private static Rect _window;
        private static Vector2 _scroll;
        /// <summary>
        /// Rebuilt only by Refresh, so the numbers drawn can lag the real pack and ledger by up to
        /// 0.25 s.
        /// </summary>
        private static readonly System.Collections.Generic.List<Row> _rows = new System.Collections.Generic.List<Row>();
        /// <summary>
        /// Footer message. While it is empty, the footer shows the default vault text instead.
        /// </summary>
        private static string _status = "";
        /// <summary>
        /// Open sets this to 0 so that the next Tick refreshes at once instead of waiting out the
        /// timer.
        /// </summary>
        private static float _refreshed;

        // -1 means "everything I am carrying", not a number typed somewhere.
        private static readonly int[] Amounts = { 1, 10, 100, 1000, All };
        private const int All = -1;
        /// <summary>
        /// The selected amount is not reset by Open, so the last choice carries over to the next
        /// visit.
        /// </summary>
        private static int _amount = 100;

        /// <summary>
        /// Height of the action plates; the masthead also uses it to lift the keeper's name up from
        /// the slab's bottom edge.
        /// </summary>
        private const float PlateH = 26f;

        private enum Move { None, Deposit, Withdraw, DepositEverything, WithdrawEverything }
        private static Move _pending;
        private static string _pendingPrefab;

        internal static bool IsOpen { get; private set; }

        /// <summary>
        /// In world units, compared against the straight-line distance between the player and the
        /// keeper.
        /// </summary>
        internal static float CloseDistance { get { return 6f; } }

        /// <summary>
        /// Does nothing without a keeper or a local player. The window is capped at 980 by 760 and
        /// kept inside the screen, then centred: on a 1280 by 720 screen it is 980 by 660 at (150,
        /// 30).
        /// </summary>
        internal static void Open(HuskarlNpc npc)
        {
            if (npc == null || Player.m_localPlayer == null) return;
            _npc = npc;
            IsOpen = true;
            _status = "";
            _refreshed = 0f;
            _scroll = Vector2.zero;
            ClearPending();
            Art.EnsureBuilt();

            float w = Mathf.Min(980f, Screen.width - 80f);
            float h = Mathf.Min(760f, Screen.height - 60f);
            _window = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
        }

        internal static void Close()
        {
            IsOpen = false;
            _npc = null;
            _rows.Clear();
            ClearPending();
            PanelInput.ReturnCursorToGame();
        }

        private static void ClearPending()
        {
            _pending = Move.None;
            _pendingPrefab = null;
        }

        /// <summary>
        /// The closing checks run before Apply. A move staged in the frame the player walked off is
        /// therefore cleared by Close and never reaches the ledger.
        /// </summary>
        internal static void Tick()
        {
            if (!IsOpen) return;

            Player me = Player.m_localPlayer;
            if (_npc == null || _npc.gameObject == null || me == null || me.IsDead())
            {
                Close();
                return;
            }
            if (Vector3.Distance(me.transform.position, _npc.transform.position) > CloseDistance)
            {
                Close();
                return;
            }

            // Escape closes the panel.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }

            // Set on every Tick while the panel is open, not just once in Open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Apply sits on the left, so it runs on every Tick; a successful move forces a refresh
            // whatever the timer says.
            if (Apply(me) || Time.realtimeSinceStartup - _refreshed > 0.25f)
            {
                _refreshed = Time.realtimeSinceStartup;
                Refresh(me);
            }
        }

        // The one place the ledger changes. Returns whether it moved anything.
        private static bool Apply(Player player)
        {
            // The staged move is copied and cleared before it runs, so a move that fails or throws
            // is not retried on the next Tick.
            Move move = _pending;
            string prefab = _pendingPrefab;
            ClearPending();

            if (move == Move.None) return false;

            try
            {
                switch (move)
                {
                    case Move.Deposit:
                    case Move.Withdraw:
                        return One(player, move, prefab);
                    case Move.DepositEverything:
                        return Everything(player, deposit: true);
                    case Move.WithdrawEverything:
                        return Everything(player, deposit: false);
                }
            }
            catch (System.Exception e)
            {
                Safety.Failed("BankPanel.Apply", e);
                _status = "Something went wrong. Nothing was moved.";
            }
            return false;
        }

        /// <summary>
        /// Resolves the staged prefab through Bank.Find, so the move is dropped quietly if the
        /// currency no longer resolves. With All selected, a deposit asks for the whole free pack
        /// count and a withdrawal asks for the clamped balance. Bank.Deposit may bank less than was
        /// asked, so the status reports what actually moved: with 100 selected and 40 free in the
        /// pack, it reads "Banked 40".
        /// </summary>
        private static bool One(Player player, Move move, string prefab)
        {
            Bank.Currency currency;
            if (!Bank.Find(prefab, out currency)) return false;

            bool deposit = move == Move.Deposit;
            int wanted = _amount;
            if (wanted == All)
                wanted = deposit ? Bank.InPack(player, currency) : Clamp(Bank.Balance(player, currency.Prefab));

            if (wanted <= 0)
            {
                _status = deposit ? "You have no " + currency.Label + " to bank." : "There is no " + currency.Label + " in your vault.";
                return false;
            }

            int moved = deposit
                ? Bank.Deposit(player, currency, wanted)
                : Bank.Withdraw(player, currency, wanted);

            // Nothing moved even though something was asked for, so the same message as for an
            // empty request is shown.
            if (moved <= 0)
            {
                _status = deposit ? "You have no " + currency.Label + " to bank." : "There is no " + currency.Label + " in your vault.";
                return false;
            }
            _status = deposit
                ? "Banked " + BRATAVIK.Shared.BankLedger.Pretty(moved) + " " + currency.Label + "."
                : "Withdrew " + BRATAVIK.Shared.BankLedger.Pretty(moved) + " " + currency.Label + ".";
            return true;
        }

        /// <summary>
        /// Moves everything available for each currency, ignoring the selected amount. Only
        /// currencies that actually moved count toward kinds and total. Depositing 250 coins and 3
        /// Ochre reads "Banked 253 across 2 kinds." A withdrawal whose prefab has left the world
        /// returns 0 and is skipped.
        /// </summary>
        private static bool Everything(Player player, bool deposit)
        {
            int kinds = 0;
            long total = 0;
            foreach (Bank.Currency currency in Bank.Currencies())
            {
                int available = deposit ? Bank.InPack(player, currency) : Clamp(Bank.Balance(player, currency.Prefab));
                if (available <= 0) continue;

                int moved = deposit
                    ? Bank.Deposit(player, currency, available)
                    : Bank.Withdraw(player, currency, available);
                if (moved <= 0) continue;

                kinds++;
                total += moved;
            }

            if (kinds == 0)
            {
                _status = deposit ? "There was nothing to bank." : "Your vault is empty.";
                return false;
            }
            _status = (deposit ? "Banked " : "Withdrew ") + BRATAVIK.Shared.BankLedger.Pretty(total) + " across " + kinds + (kinds == 1 ? " kind." : " kinds.");
            return true;
        }

        /// <summary>
        /// Narrows a ledger balance for the int-based move calls: 0 or less gives 0, and 5000000000
        /// gives 2147483647. One withdrawal therefore never asks for more than int.MaxValue.
        /// </summary>
        private static int Clamp(long balance)
        {
            if (balance <= 0) return 0;
            return balance > int.MaxValue ? int.MaxValue : (int)balance;
        }

        /// <summary>
        /// One row per currency, in Bank.Currencies order, pairing the free pack count with the
        /// stored balance.
        /// </summary>
        private static void Refresh(Player player)
        {
            _rows.Clear();
            foreach (Bank.Currency currency in Bank.Currencies())
            {
                _rows.Add(new Row
                {
                    Currency = currency,
                    Pack = Bank.InPack(player, currency),
                    Banked = Bank.Balance(player, currency.Prefab),
                });
            }
        }

        internal static void Draw()
        {
            if (!IsOpen) return;

            try
            {
                BRATAVIK.Shared.Theme.EnsureBuilt();
                Art.EnsureBuilt();

                GUI.color = Color.white;
                GUI.backgroundColor = Color.white;
                // GUI.Window returns the rect after any drag, and storing it back keeps the window
                // where the player left it. Any exception while drawing closes the panel.
                _window = GUI.Window(WindowId, _window, DrawWindow, GUIContent.none, Theme.Blank);
            }
            catch (System.Exception e)
            {
                Safety.Failed("BankPanel.Draw", e);
                Close();
            }
        }

        /// <summary>
        /// Lays out top to bottom: masthead, amount strip, the row list filling down to 12 px above
        /// the 44 px footer, then the footer. DragWindow is called last, over the top 40 px, so
        /// controls drawn earlier keep their clicks.
        /// </summary>
        private static void DrawWindow(int id)
        {
            Rect panel = new Rect(0f, 0f, _window.width, _window.height);
            BRATAVIK.Shared.Theme.DrawSlab(panel);

            const float margin = 30f;
            // The margins are 30 at the sides, 15 at the top and 18 at the bottom, since the
            // height drops by 33 in total.
            Rect inner = new Rect(margin, margin * 0.5f, panel.width - margin * 2f, panel.height - margin * 1.1f);

            float cursor = DrawMasthead(inner);
            cursor = DrawAmounts(new Rect(inner.x, cursor, inner.width, 34f));

            float bottom = inner.yMax - 44f;
            DrawRows(new Rect(inner.x, cursor, inner.width, bottom - cursor - 12f));
            DrawFooter(new Rect(inner.x, bottom, inner.width, 44f));

            GUI.DragWindow(new Rect(0f, 0f, panel.width, 40f));
        }

        /// <summary>
        /// Returns the y where the next section starts, 14 px below the 420 px wide centred slab.
        /// </summary>
        private static float DrawMasthead(Rect inner)
        {
            const float height = 72f;
            Rect slab = new Rect(inner.center.x - 210f, inner.y + 4f, 420f, height);

            Art.DrawGlow(new Rect(slab.x - 70f, slab.y - 40f, slab.width + 140f, slab.height + 80f),
                         new Color(BRATAVIK.Shared.Theme.Brass.r, BRATAVIK.Shared.Theme.Brass.g, BRATAVIK.Shared.Theme.Brass.b, 0.22f));

            Art.DrawPanel(slab, new Color(BRATAVIK.Shared.Theme.StoneDeep.r, BRATAVIK.Shared.Theme.StoneDeep.g, BRATAVIK.Shared.Theme.StoneDeep.b, 0.96f));
            Art.DrawPanelEdge(slab, BRATAVIK.Shared.Theme.Brass);

            GUI.Label(new Rect(slab.x, slab.y + 10f, slab.width, 34f),
                BRATAVIK.Shared.Theme.Spaced("BANK"),
                new GUIStyle(BRATAVIK.Shared.Theme.Wordmark) { alignment = TextAnchor.MiddleCenter, fontSize = 26, normal = { textColor = BRATAVIK.Shared.Theme.BrassHi } });

            if (_npc != null)
            {
                GUI.Label(new Rect(slab.x, slab.yMax - PlateH, slab.width, 20f),
                    _npc.NpcName,
                    new GUIStyle(BRATAVIK.Shared.Theme.Small) { alignment = TextAnchor.MiddleCenter });
            }

            return slab.yMax + 14f;
        }

        // A single shared amount for every row's Deposit and Withdraw.
        private static float DrawAmounts(Rect r)
        {
            // Each amount becomes a button 76 px wide, starting 96 px in. x is passed by reference
            // into each call. The strip always takes 48 px of height, whatever r.height is.
            GUI.Label(new Rect(r.x, r.y, 90f, r.height), BRATAVIK.Shared.Theme.Spaced("AMOUNT"), new GUIStyle(BRATAVIK.Shared.Theme.Heading) { alignment = TextAnchor.MiddleLeft });

            float x = r.x + 96f;
            foreach (int amount in Amounts)
            {
                string label = amount == All ? "All" : amount.ToString();
                if (Widgets.RowButton(ref x, r.y, label, amount == _amount, 76f))
                    _amount = amount;
            }
            return r.y + 34f + 14f;
        }

        private static void DrawRows(Rect r)
        {
            Art.DrawSunken(r, new Color(BRATAVIK.Shared.Theme.Carve.r, BRATAVIK.Shared.Theme.Carve.g, BRATAVIK.Shared.Theme.Carve.b, 0.55f));
            Art.DrawPanelEdge(r, BRATAVIK.Shared.Theme.BrassDim);

            Rect inner = new Rect(r.x + 14f, r.y + 14f, r.width - 28f, r.height - 28f);
            if (_rows.Count == 0)
            {
                GUI.Label(inner, "Nothing here can be banked.", new GUIStyle(BRATAVIK.Shared.Theme.Small) { alignment = TextAnchor.MiddleCenter });
                return;
            }

            DrawColumnHeads(new Rect(inner.x, inner.y, inner.width, 18f));
            Rect list = new Rect(inner.x, inner.y + 24f, inner.width, inner.height - 24f);

            // Rows sit 46 px apart but are only 40 tall, leaving a 6 px gap. Their rects are local
            // to the scroll content, starting at y 0. Five rows give 230 px of content.
            float content = _rows.Count * 46f;
            _scroll = Widgets.BeginScroll(list, _scroll, content);
            for (int i = 0; i < _rows.Count; i++)
                DrawRow(new Rect(0f, i * 46f, list.width - 12f, 40f), _rows[i]);
            Widgets.EndScroll();
        }

        // The column rectangles live in one place so the heads and the rows
        // cannot drift apart. They are laid out from the right edge: two
        // action plates, two numbers, then the icon and its name fill the rest.
        private struct Columns { internal Rect Icon, Name, Pack, Banked, Deposit, Withdraw; }

        /// <summary>
        /// Lays the columns out from the right edge inward. For r from x 0 to 900: Withdraw starts
        /// at 774, Deposit at 650, Banked at 516 and Pack at 386, and the name runs from 48 with
        /// width 328. Name width never drops below 40, and plate height never drops below 10.
        /// </summary>
        private static Columns For(Rect r)
        {
            const float pad = 10f, plate = 116f, gap = 8f, num = 118f;
            float right = r.xMax - pad;

            float withdraw = right - plate;
            float deposit = withdraw - gap - plate;
            float banked = deposit - 16f - num;
            float pack = banked - 12f - num;

            float iconX = r.x + 12f;
            float name = iconX + 36f;

            return new Columns
            {
                Icon = new Rect(iconX, r.y + (r.height - 28f) * 0.5f, 28f, 28f),
                Name = new Rect(name, r.y, Mathf.Max(40f, pack - name - 10f), r.height),
                Pack = new Rect(pack, r.y, num, r.height),
                Banked = new Rect(banked, r.y, num, r.height),
                Deposit = new Rect(deposit, r.y + 6f, plate, Mathf.Max(10f, r.height - 12f)),
                Withdraw = new Rect(withdraw, r.y + 6f, plate, Mathf.Max(10f, r.height - 12f)),
            };
        }

        // Labels, right-aligned over their numbers so the columns read as one grid.
        private static void DrawColumnHeads(Rect r)
        {
            // Uses the same column rects as the rows. No heads are drawn over the two action
            // columns.
            Columns c = For(r);
            GUIStyle rightAligned = new GUIStyle(BRATAVIK.Shared.Theme.Heading) { alignment = TextAnchor.MiddleRight };

            GUI.Label(new Rect(c.Icon.x, r.y, c.Name.xMax - c.Icon.x, r.height), BRATAVIK.Shared.Theme.Spaced("CURRENCY"), BRATAVIK.Shared.Theme.Heading);
            GUI.Label(c.Pack, BRATAVIK.Shared.Theme.Spaced("IN PACK"), rightAligned);
            GUI.Label(c.Banked, BRATAVIK.Shared.Theme.Spaced("BANKED"), rightAligned);
        }

        private static void DrawRow(Rect r, Row row)
        {
            Columns c = For(r);
            bool hover = r.Contains(Event.current.mousePosition);

            BRATAVIK.Shared.Theme.Fill(r, hover ? BRATAVIK.Shared.Theme.StoneHi : BRATAVIK.Shared.Theme.Stone);
            BRATAVIK.Shared.Theme.Outline(r, new Color(BRATAVIK.Shared.Theme.Brass.r, BRATAVIK.Shared.Theme.Brass.g, BRATAVIK.Shared.Theme.Brass.b, hover ? 0.32f : 0.14f), 1f);

            if (row.Currency.Icon != null) SlotArt.DrawSprite(c.Icon, row.Currency.Icon);

            GUI.Label(c.Name, row.Currency.Label, new GUIStyle(BRATAVIK.Shared.Theme.BodyHi) { alignment = TextAnchor.MiddleLeft });

            // Right-aligned in the same rectangles the heads sit over, so
            // the digits line up down the grid rather than wandering by width.
            GUIStyle numeric = new GUIStyle(BRATAVIK.Shared.Theme.Body) { alignment = TextAnchor.MiddleRight };
            GUIStyle dim = new GUIStyle(numeric) { normal = { textColor = row.Pack > 0 ? BRATAVIK.Shared.Theme.Text : BRATAVIK.Shared.Theme.Faint } };
            GUIStyle vault = new GUIStyle(numeric) { normal = { textColor = row.Banked > 0 ? BRATAVIK.Shared.Theme.BrassHi : BRATAVIK.Shared.Theme.Faint } };

            GUI.Label(c.Pack, BRATAVIK.Shared.BankLedger.Pretty(row.Pack), dim);
            GUI.Label(c.Banked, BRATAVIK.Shared.BankLedger.Pretty(row.Banked), vault);

            bool canDeposit = row.Pack > 0;
            bool canWithdraw = row.Banked > 0;
            // A press only stages the move for the next Tick. If both plates report presses in one
            // pass, the withdraw set afterwards replaces the deposit.
            if (Plate(c.Deposit, "Deposit", canDeposit) && canDeposit)
            {
                _pending = Move.Deposit;
                _pendingPrefab = row.Currency.Prefab;
            }
            if (Plate(c.Withdraw, "Withdraw", canWithdraw) && canWithdraw)
            {
                _pending = Move.Withdraw;
                _pendingPrefab = row.Currency.Prefab;
            }
        }

        // An unavailable plate draws as a faint label and never reports a press.
        private static bool Plate(Rect r, string label, bool available)
        {
            // The plate is PlateH tall and centred vertically in r, whatever r's own height is.
            Rect plate = new Rect(r.x, r.center.y - PlateH * 0.5f, r.width, PlateH);
            if (available) return GUI.Button(plate, label, BRATAVIK.Shared.Theme.BtnSmall);

            GUI.Label(plate, label, new GUIStyle(BRATAVIK.Shared.Theme.BtnSmall) { normal = { textColor = BRATAVIK.Shared.Theme.Faint } });
            return false;
        }

        private static void DrawFooter(Rect r)
        {
            BRATAVIK.Shared.Theme.Hairline(new Rect(r.x, r.y, r.width, 1f), 0.28f);
            float y = r.y + 10f;

            // The status is given the width left of the three buttons, which sit 400, 250 and 90
            // px in from the right edge.
            GUI.Label(new Rect(r.x, y, r.width - 420f, 36f),
                string.IsNullOrEmpty(_status) ? "Every banker opens this same vault. It stays with this character in this world." : _status,
                new GUIStyle(BRATAVIK.Shared.Theme.Small) { alignment = TextAnchor.MiddleLeft });

            // The two bulk buttons only stage a move. Leave closes the panel straight away, since
            // it does not touch the ledger.
            if (Widgets.PlateButton(new Rect(r.xMax - 400f, y, 140f, 34f), "Deposit All"))
                _pending = Move.DepositEverything;
            if (Widgets.PlateButton(new Rect(r.xMax - 250f, y, 150f, 34f), "Withdraw All"))
                _pending = Move.WithdrawEverything;
            if (Widgets.PlateButton(new Rect(r.xMax - 90f, y, 90f, 34f), "Leave"))
                Close();
        }

        /// <summary>
        /// A snapshot taken at refresh time: the free pack count and the stored balance for one
        /// currency.
        /// </summary>
        private struct Row
        {
            internal Bank.Currency Currency;
            internal int Pack;
            internal long Banked;
        }
    }
}
