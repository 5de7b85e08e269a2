using System;
using BRATAVIK.Shared;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// A slot machine panel opened at an NPC: pick a stake, pull the lever,
    /// and the three reels stop left to right. A win lights the payline,
    /// the paytable row and the result banner.
    /// </summary>
    internal static class SlotsPanel
    {
        /// <summary>
        /// A fixed id for GUI.Window; no other window drawn in the same GUI pass may use it.
        /// </summary>
        private const int WindowId = 0x484B534C;

        /// <summary>
        /// Each reel strip has 56 cells and lands on cell 46. DrawReel scrolls WinCell − 1 cells,
        /// 45 × 132 = 5940 px, which puts cell 46 at 132 px: the middle of the three rows, with 45
        /// above and 47 below. Cells must stay at least WinCell + 2 for the bottom row to be
        /// filled.
        /// </summary>
        private const int Cells = 56;
        private const int WinCell = 46;
        private const float CellSize = 132f;
        private const int VisibleRows = 3;
        private const float ReelGap = 10f;
        private const float CelebrationTime = 2.8f;
        private const float MarqueeHeight = 104f;
        private const float BannerHeight = 54f;
        private const float ControlsHeight = 104f;

        private static HuskarlNpc _npc;
        private static Rect _window;
        private static int _multiplierIndex;

        private static Symbol[][] _strips;
        private static float _spinStart;
        private static SpinResult _result;
        private static string _resultText;
        private static bool _spinning;
        private static float _nextTickAt;

        // Set once the last reel has landed, so the result plays only once.
        private static bool _celebrated;
        /// <summary>
        /// Stop time in seconds for each reel, ascending. Busy, AdvanceSpin and the glass click
        /// read StopAt[2] as the end of the whole spin, so this assumes three reels.
        /// </summary>
        private static readonly float[] StopAt = { 2.2f, 3.1f, 4f };
        private static readonly bool[] _reelLanded = new bool[Slots.Reels];
        /// <summary>
        /// Negative infinity makes SinceSettled infinite, so Celebrating stays false until a spin
        /// has landed.
        /// </summary>
        private static float _settledAt = float.NegativeInfinity;

        // The symbol shown beside the result text.
        private static Symbol _prizeSymbol = Symbol.Coin;
        private static int _bonusMultiplier = 1;
        private static string _status;
        private static int _gold;

        // Spent on the spin it buys rather than gold.
        private static int _freeSpins;
        private static bool _bonusStruck;

        /// <summary>
        /// How far the lever ball has travelled down its housing, from 0 to 1.
        /// It is pulled down on a pull and relaxes back when released.
        /// </summary>
        private static float _lever;
        private static bool _leverHeld;

        // Off unless the player turns it on.
        private static bool _auto;
        private static float _nextAutoAt;

        /// <summary>Height of the cabinet, so callers can clamp to the screen.</summary>
        private static float CabinetHeight
        {
            get { return 851f; }
        }

        internal static bool IsOpen { get; private set; }
        internal static float CloseDistance
        {
            get { return 6f; }
        }

        internal static void Open(HuskarlNpc npc)
        {
            if (npc == null || Player.m_localPlayer == null)
            {
                return;
            }

            // Everything a previous visit left is cleared, including any unspent free spins. The
            // chosen stake is kept.
            _npc = npc;
            IsOpen = true;
            _strips = null;
            _spinning = false;
            _resultText = null;
            _status = null;
            _lever = 0f;
            _leverHeld = false;
            _settledAt = float.NegativeInfinity;
            _auto = false;
            _prizeSymbol = Symbol.Coin;
            _freeSpins = 0;
            _bonusStruck = false;
            _bonusMultiplier = 1;

            Art.EnsureBuilt();

            // The window is centred and clamped to the screen: on 1920 × 1080 this gives 1060 ×
            // 851 at (430, 114.5).
            float width = Mathf.Min(1060f, Screen.width - 80);
            float height = Mathf.Min(CabinetHeight, Screen.height - 60);
            _window = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        }

        internal static void Close()
        {
            IsOpen = false;
            _npc = null;
            _strips = null;
            _spinning = false;
            _leverHeld = false;
            _auto = false;
            PanelInput.ReturnCursorToGame();
        }

        internal static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }

            Player local = Player.m_localPlayer;
            if (_npc == null || _npc.gameObject == null || local == null || local.IsDead())
            {
                Close();
                return;
            }

            if (Vector3.Distance(local.transform.position, _npc.transform.position) > CloseDistance)
            {
                Close();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }

            // Reasserted on every tick while open, so anything that relocks the cursor between
            // frames is undone.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // The readout is frozen while the reels turn, so it does not
            // announce the stake before the result is shown.
            if (!Busy)
            {
                _gold = Payout.Gold(local);
            }

            // AdvanceSpin must run before AdvanceAuto. In the frame the last reel lands, Busy
            // turns false; if auto ran first, Celebrating would still be false and it would pull
            // again before the result played.
            AdvanceSpin();
            AdvanceLever();
            AdvanceAuto();
        }

        /// <summary>
        /// Free spins go out back to back, because there is nothing to decide;
        /// otherwise auto pulls again as soon as the wheels settle, and only
        /// with gold still in the bag.
        /// </summary>
        private static void AdvanceAuto()
        {
            if (Busy || Celebrating)
            {
                return;
            }
            // Free spins go out whether or not auto is on, and need no gold.
            if (_freeSpins > 0)
            {
                if (Time.realtimeSinceStartup < _nextAutoAt)
                {
                    return;
                }
                Pull();
                // Both delays count from the pull, and a spin keeps Busy true for StopAt[2]. So
                // they only matter when a click on the glass cuts a spin short; otherwise Busy and
                // Celebrating set the pace.
                _nextAutoAt = Time.realtimeSinceStartup + 0.06f;
                return;
            }
            if (!_auto)
            {
                return;
            }
            int cost = ConfigSync.Stake * Slots.Multipliers[_multiplierIndex];
            // _gold was refreshed this tick, since Busy is false here.
            if (_gold < cost)
            {
                _auto = false;
                _status = "Out of gold. Auto stopped.";
                return;
            }
            if (Time.realtimeSinceStartup < _nextAutoAt)
            {
                return;
            }
            Pull();
            _nextAutoAt = Time.realtimeSinceStartup + 0.4f;
        }

        private static void AdvanceSpin()
        {
            if (!_spinning)
            {
                return;
            }

            float elapsed = Time.realtimeSinceStartup - _spinStart;

            // Each reel takes a note the frame its stop time turns up, so
            // they click home one after another rather than all at once.
            for (int i = 0; i < Slots.Reels; i++)
            {
                // If one frame covers two stop times, both reels land and click in that frame.
                // After a click on the glass, all remaining reels land together on the next run.
                if (_reelLanded[i] || elapsed < StopAt[i])
                {
                    continue;
                }
                _reelLanded[i] = true;
                Sfx.ReelStop();
            }

            if (elapsed < StopAt[2])
            {
                // The wheels click as they spin: faster at first, slowing as
                // the last reel comes round.
                if (Time.realtimeSinceStartup >= _nextTickAt)
                {
                    Sfx.Tick();
                    // The gap grows from 0.055 s to 0.20 s across the spin. At 2 s of 4 it is
                    // 0.1275 s, or about 0.038 s during free spins. Pull sets _nextTickAt to 0, so
                    // the first click is immediate.
                    float pacing = Mathf.Clamp01(elapsed / StopAt[2]);
                    float gap = Mathf.Lerp(0.055f, 0.20f, pacing);
                    // Free spins click faster.
                    if (_freeSpins > 0)
                    {
                        gap *= 0.3f;
                    }
                    _nextTickAt = Time.realtimeSinceStartup + gap;
                }
                return;
            }

            if (!_celebrated)
            {
                // Runs once per spin, on the first tick after the last stop time.
                _celebrated = true;
                _settledAt = Time.realtimeSinceStartup;
                // A jackpot stops auto play, so the player sees it.
                if (_result.IsJackpot && _auto)
                {
                    _auto = false;
                    _status = "Jackpot. Auto stopped.";
                }
                // This overwrites a jackpot notice. The banner shows _status ahead of the result,
                // so either notice takes the result's place there. _freeSpins here is the whole
                // remaining run, not just the spins just won.
                if (_bonusStruck)
                {
                    _status = _freeSpins + " free spins!";
                }
                // Only the first matching sound plays: bonus, then jackpot, then three or more,
                // then a pair.
                if (_bonusStruck) { Sfx.Jackpot(); }
                else if (_result.IsJackpot) { Sfx.Jackpot(); }
                else if (_result.Prize.Matches >= 3) { Sfx.Win(); }
                else if (_result.Prize.Matches == 2) { Sfx.SmallWin(); }
                else { Sfx.NoWin(); }
            }
        }

        private static void AdvanceLever()
        {
            // A release anywhere comes back, not only over the lever, or a
            // drag off the housing would leave it held.
            if (_leverHeld && !Input.GetMouseButton(0))
            {
                _leverHeld = false;
            }
            float goal = _leverHeld ? 1f : 0f;
            // Faster to catch than to fall back.
            float rate = _leverHeld ? 7f : 4f;
            // At these rates a full swing takes 1/7 s down and 1/4 s back. Pull snaps _lever to 1
            // itself, so an auto or free pull shows the lever down and then relaxing.
            _lever = Mathf.MoveTowards(_lever, goal, Time.deltaTime * rate);
        }

        private static bool Busy
        {
            get
            {
                // _spinning stays true after the reels stop, so being busy is decided by time, not
                // by the flag.
                return _spinning && Time.realtimeSinceStartup - _spinStart < StopAt[2];
            }
        }

        private static float SinceSettled
        {
            get { return Time.realtimeSinceStartup - _settledAt; }
        }

        private static bool Celebrating
        {
            // During free spins the celebration is cut short, so the next
            // spin follows quickly.
            get
            {
                return _celebrated && SinceSettled < (_freeSpins > 0 ? 0.616f : CelebrationTime);
            }
        }

        private static bool Won
        {
            // A pair counts as a win for the lights; the paytable row lights only for a full line.
            get { return _celebrated && _result.Prize.Matches >= 2; }
        }

        private static void Pull()
        {
            Player local = Player.m_localPlayer;
            if (local == null || Busy)
            {
                return;
            }

            // _freeSpins is read before this pull spends one.
            bool free = _freeSpins > 0;
            // A bonus called from a multiplied pull stays multiplied.
            int multiplier = free ? _bonusMultiplier : Slots.Multipliers[_multiplierIndex];

            _bonusStruck = false;
            // A free spin costs nothing, so it cannot refuse for lack of gold.
            int stake = free ? 0 : ConfigSync.Stake * multiplier;

            if (!free)
            {
                if (Payout.Gold(local) < stake)
                {
                    _status = "You need " + stake + " gold for that.";
                    return;
                }

                if (!Payout.TakeGold(local, stake))
                {
                    _status = "Could not take the stake. Nothing was spent.";
                    return;
                }
            }

            // Read after the stake leaves and before Pay adds the prize. Tick holds this value
            // until the reels stop.
            _gold = Payout.Gold(local);

            System.Random rng = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            // A free spin runs on the boosted table.
            _result = Slots.Spin(
                free ? Slots.Boosted(ConfigSync.Table) : ConfigSync.Table,
                multiplier,
                rng,
                Gambling.WinBonus,
                !free);

            string paid = Payout.Pay(local, _result);

            if (free)
            {
                // Spent only after the result is paid, so the bonus check below sees the count
                // without this spin.
                _freeSpins--;
            }

            if (!free)
            {
                // Only paid pulls reach Gambling.Raise and RareDrop.Roll, and only with the stake
                // actually taken.
                Gambling.Raise(stake);
                RareDrop.Roll(local, stake);
            }

            // Three bonus symbols award three more free spins; a run keeps the
            // multiplier of the pull that started it.
            if (_result.Prize.Symbol == Symbol.Bonus && _result.Prize.Matches >= 3)
            {
                // A fresh run takes this pull's multiplier, while a bonus inside a run only adds
                // spins. A bonus on the last free spin finds zero here and re-takes the multiplier
                // it was already using.
                if (_freeSpins == 0)
                {
                    _bonusMultiplier = multiplier;
                }
                _freeSpins += Slots.BonusSpins;
                _bonusStruck = true;
            }

            // Reads as "3 of a kind", "BONUS" and so on, then four spaces and either the payout
            // text or the spins won.
            _resultText = _bonusStruck
                ? "BONUS"
                : _result.IsJackpot
                    ? "JACKPOT"
                    : _result.Prize.Matches == 0
                        ? "No match"
                        : _result.Prize.Matches + " of a kind";
            _resultText += _bonusStruck
                ? "    " + Slots.BonusSpins + " free spins"
                : "    " + paid;
            // Falls back to the coin when nothing was paid in items, or when Payout has no item
            // for the symbol.
            _prizeSymbol = _result.Items > 0 && Payout.Has(_result.Prize.Symbol)
                ? _result.Prize.Symbol
                : Symbol.Coin;
            _lever = 1f;
            _status = null;

            // Built after the result, so each reel's landing cell holds what Spin decided.
            _strips = BuildStrips(_result, rng);
            _spinStart = Time.realtimeSinceStartup;
            _spinning = true;
            _celebrated = false;
            _settledAt = float.NegativeInfinity;
            _nextTickAt = 0f;
            for (int i = 0; i < _reelLanded.Length; i++)
            {
                _reelLanded[i] = false;
            }
            Sfx.Lever();
        }

        private static Symbol[][] BuildStrips(SpinResult spin, System.Random rng)
        {
            Symbol[][] strips = new Symbol[Slots.Reels][];
            for (int reel = 0; reel < Slots.Reels; reel++)
            {
                Symbol[] strip = new Symbol[Cells];
                for (int i = 0; i < Cells; i++)
                {
                    strip[i] = Filler(rng);
                }
                // The reel lands where it has to, whatever the filler was.
                strip[WinCell] = spin.Reels[reel];
                strips[reel] = strip;
            }
            return strips;
        }

        private static Symbol Filler(System.Random rng)
        {
            // A weighted pick by Slots.DisplayWeight, with the index taken as the Symbol value.
            // Weights 5, 3, 2 send rolls 0–4 to symbol 0, 5–7 to 1 and 8–9 to 2. All-zero weights
            // make Next(0) return 0, the roll never drops below zero, and Coin is returned.
            int total = 0;
            foreach (int w in Slots.DisplayWeight)
            {
                total += w;
            }
            int roll = rng.Next(total);
            for (int i = 0; i < Slots.DisplayWeight.Length; i++)
            {
                roll -= Slots.DisplayWeight[i];
                if (roll < 0)
                {
                    return (Symbol)i;
                }
            }
            return Symbol.Coin;
        }

        internal static void Draw()
        {
            if (!IsOpen)
            {
                return;
            }

            try
            {
                Theme.EnsureBuilt();
                Art.EnsureBuilt();
                GUI.color = Color.white;
                GUI.backgroundColor = Color.white;

                Rect drawn = _window;
                if (Celebrating && _result.IsJackpot)
                {
                    // A jackpot shakes loose of its frame for a couple of
                    // seconds before settling, so it reads as noisier.
                    float t = 1f - SinceSettled / CelebrationTime;
                    // Amplitude is 8 px at the landing and falls with the square of the time left:
                    // 2 px at 1.4 s.
                    float amplitude = 8f * t * t;
                    drawn.x += Mathf.Sin(Time.realtimeSinceStartup * 47f) * amplitude;
                    drawn.y += Mathf.Cos(Time.realtimeSinceStartup * 39f) * amplitude;
                }

                drawn = GUI.Window(WindowId, drawn, DrawWindow, GUIContent.none, Theme.Blank);

                // The shaken rect is not stored, or the offsets would pile up each frame and walk
                // the window away. A drag during the shake is dropped.
                if (!Celebrating || !_result.IsJackpot)
                {
                    _window = drawn;
                }
            }
            catch (Exception e)
            {
                // Closing keeps a failing draw from throwing again every frame.
                Safety.Failed("SlotsPanel.Draw", e);
                Close();
            }
        }

        private static void DrawWindow(int id)
        {
            // Window contents use local coordinates, so the slab starts at 0, 0.
            Rect window = new Rect(0f, 0f, _window.width, _window.height);
            Theme.DrawSlab(window);

            const float Margin = 30f;
            // This leaves 30 px at each side, 15 px at the top and 18 px at the bottom.
            Rect inner = new Rect(Margin, Margin * 0.5f, window.width - Margin * 2f, window.height - Margin * 1.1f);

            float top = DrawMarquee(inner);
            float footY = inner.yMax - 44f;

            // The glass holds the three reels with their gaps and an inlay;
            // the lever sits at its right and the paytable takes the rest.
            float glassSize = CellSize * Slots.Reels + ReelGap * (Slots.Reels - 1) + 40f;
            // glassSize is 3 × 132 + 2 × 10 + 40 = 456. With the 96 px lever and a 34 px gap, a
            // 1060 px window leaves 1000 − 456 − 96 − 34 = 414 px for the paytable, which never
            // goes below 220.
            float available = inner.width - glassSize - 96f - 34f;

            Rect glass = new Rect(inner.x, top, glassSize, VisibleRows * CellSize + 40f); // padding top+bottom
            // Rays show for a whole free-spin run and fade over CelebrationTime after a jackpot;
            // the clamp takes the jackpot term to zero once that time is up.
            float lift = _freeSpins > 0
                ? 1f
                : Won && _result.IsJackpot
                    ? Mathf.Clamp01(1f - SinceSettled / CelebrationTime)
                    : 0f;
            if (lift > 0f)
            {
                // Twice the distance from the glass centre to the nearest inner edge, so the ray
                // disc stays inside inner. It is also capped at 2.2 glass widths.
                float reachIn = 2f * Mathf.Min(Mathf.Min(glass.center.x - inner.x, inner.xMax - glass.center.x),
                                              Mathf.Min(glass.center.y - inner.y, inner.yMax - glass.center.y));
                float edge = Mathf.Max(0f, Mathf.Min(glass.width * 2.2f, reachIn));
                Rect disc = new Rect(0f, 0f, edge, edge) { center = glass.center };
                Art.DrawRays(disc, Theme.BrassHi, Time.realtimeSinceStartup * 0.035f, lift * 0.3f);
            }
            DrawGlass(glass);

            DrawLever(new Rect(glass.xMax + 16f, top, 96f, glass.height));
            DrawPaytable(new Rect(glass.xMax + 96f + 34f, top, Mathf.Max(220f, available), glass.height));

            // In an 851 px window the marquee ends at 147, the glass at 583, the banner at 653 and
            // the controls at 777, with the footer starting at 789.
            float bannerY = glass.yMax + 16f;
            DrawResultBanner(new Rect(inner.x, bannerY, glass.width + 96f + 16f, BannerHeight));

            DrawControls(new Rect(inner.x, bannerY + BannerHeight + 20f, inner.width, ControlsHeight));
            DrawFooter(new Rect(inner.x, footY, inner.width, 44f));

            // Called last, so the controls drawn above get a click before the 40 px drag strip
            // does.
            GUI.DragWindow(new Rect(0f, 0f, window.width, 40f));
        }

        private static float DrawMarquee(Rect inner)
        {
            Rect plate = new Rect(inner.center.x - 250f, inner.y + 8f, 500f, MarqueeHeight);
            // PingPong at rate 4 swings between brass and the prize colour twice a second.
            Color glow = Won && Celebrating
                ? Color.Lerp(Theme.Brass, SlotArt.Colour(_result.Prize.Symbol), Mathf.PingPong(Time.realtimeSinceStartup * 4f, 1f))
                : Theme.Brass;
            Art.DrawGlow(new Rect(plate.x - 90f, plate.y - 60f, plate.width + 180f, plate.height + 120f),
                new Color(glow.r, glow.g, glow.b, 0.28f));
            Color plateFill = _freeSpins > 0
                // The plate warms and pulses for the whole run of free spins.
                ? Color.Lerp(new Color(Theme.StoneDeep.r, Theme.StoneDeep.g, Theme.StoneDeep.b, 0.96f),
                             new Color(0.22f, 0.15f, 0.05f, 0.98f),
                             0.6f + 0.4f * Art.Ease.Pulse(0.5f))
                : new Color(Theme.StoneDeep.r, Theme.StoneDeep.g, Theme.StoneDeep.b, 0.96f);
            Art.DrawSurface(plate, Art.Elevation.Floating, plateFill, new Color(0f, 0f, 0f, 0f));
            Art.DrawPanelEdge(plate, glow);

            string name = Keys.GameLabel(_npc == null ? "slots" : _npc.Game);
            GUIStyle board = new GUIStyle(Theme.Wordmark)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 34,
                normal = { textColor = Theme.BrassHi }
            };
            GUI.Label(new Rect(plate.x, plate.y + 18f, plate.width, 46f), Theme.Spaced(name.ToUpperInvariant()), board);

            if (_npc != null)
            {
                Theme.Hairline(new Rect(plate.center.x - 90f, plate.y + 68f, 180f, 1f), 0.25f);
                GUI.Label(new Rect(plate.x, plate.yMax - 30f, plate.width, 22f), _npc.NpcName,
                    new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter });
            }

            return plate.yMax + 20f;
        }

        private static void DrawGlass(Rect glass)
        {
            // The cabinet wakes with a win: its edge runs the prize colour
            // and the halo swells over the frame as the reels land.
            Color edgeColour = Theme.BrassDim;
            if (Celebrating && Won)
            {
                float t = Mathf.PingPong(Time.realtimeSinceStartup * 5f, 1f);
                edgeColour = Color.Lerp(Theme.BrassDim, SlotArt.Colour(_result.Prize.Symbol), t);
                Art.DrawGlow(new Rect(glass.x - 70f, glass.y - 70f, glass.width + 140f, glass.height + 140f),
                    new Color(edgeColour.r, edgeColour.g, edgeColour.b, 0.22f * (1f - SinceSettled / CelebrationTime)));
            }
            Art.DrawSunken(glass, _freeSpins > 0
                // The glass is warmer during free spins.
                ? new Color(0.075f, 0.055f, 0.03f, 1f)
                : new Color(0.04f, 0.04f, 0.05f, 1f));
            Art.DrawPanelEdge(glass, edgeColour);

            float reelsWidth = CellSize * Slots.Reels + ReelGap * (Slots.Reels - 1);
            float originX = glass.center.x - reelsWidth * 0.5f;
            float top = glass.y + 20f;
            float height = VisibleRows * CellSize;

            for (int reel = 0; reel < Slots.Reels; reel++)
            {
                Rect slot = new Rect(originX + reel * (CellSize + ReelGap), top, CellSize, height);
                DrawReel(slot, reel);

                if (reel < Slots.Reels - 1)
                {
                    Art.DrawMetal(new Rect(slot.xMax + 1f, top, 8f, height), Theme.BrassDim);
                }
            }

            // The payline runs through the middle cell of the three.
            DrawPayline(new Rect(glass.x + 8f, top + height * 0.5f, glass.width - 16f, 1f));

            // A glint across the glass's top half sells it as glass.
            Art.DrawFade(new Rect(glass.x + 6f, glass.y + 4f, glass.width - 12f, glass.height * 0.34f),
                new Color(1f, 1f, 1f, 0.045f), true);

            // Click the field to cut the spin short.
            if (Busy && GUI.Button(glass, GUIContent.none, Theme.Blank))
            {
                // Moving the start back makes elapsed equal StopAt[2]: every reel draws at rest,
                // and AdvanceSpin lands the remaining reels on its next run.
                _spinStart = Time.realtimeSinceStartup - StopAt[2];
            }
        }

        private static void DrawPayline(Rect line)
        {
            Color c = Won && Celebrating
                ? SlotArt.Colour(_result.Prize.Symbol)
                : Theme.BrassHi;
            float a = Won && Celebrating
                ? Mathf.Lerp(0.5f, 1f, Mathf.PingPong(Time.realtimeSinceStartup * 6f, 1f))
                : 0.4f;
            // A thin core line with chevrons at each end for a marquee read.
            Theme.Fill(new Rect(line.x, line.y - 1f, line.width, 2f), new Color(c.r, c.g, c.b, a));
            for (int i = 0; i < 3; i++)
            {
                // Three 5 px bars at each end, 12, 8 and 4 px tall from the end inward.
                float h = 12f - i * 4f;
                float w = 5f;
                Theme.Fill(new Rect(line.x + i * w, line.y - h * 0.5f, w, h), new Color(c.r, c.g, c.b, a));
                Theme.Fill(new Rect(line.xMax - (i + 1) * w, line.y - h * 0.5f, w, h), new Color(c.r, c.g, c.b, a));
            }
        }

        /// <summary>
        /// One wheel. While it spins, a strip of cells is drawn offset by
        /// how far round it has come, and clipped to the reel.
        /// </summary>
        private static void DrawReel(Rect slot, int reel)
        {
            Theme.Fill(slot, new Color(0.07f, 0.07f, 0.085f, 1f));

            if (_strips == null)
            {
                DrawReelEdges(slot);
                return;
            }

            Symbol[] strip = _strips[reel];
            // Each reel measures against its own stop time, so the left reel finishes first.
            float done = Mathf.Clamp01((Time.realtimeSinceStartup - _spinStart) / StopAt[reel]);

            // Fast at first, easing into the stop, so the landing cell ends
            // on the middle row.
            float eased = 1f - Mathf.Pow(1f - done, 5f);
            // A quintic ease-out: halfway through the time, 1 − 0.5⁵ ≈ 97% of the travel is done.
            float travel = (WinCell - 1) * CellSize * eased;

            GUI.BeginGroup(slot);
            // Only the cells near the window are drawn. At rest travel is 5940, so cells 44 to 49
            // are drawn; 44 and 48 fall outside the reel and the group clips them.
            int first = Mathf.Max(0, Mathf.FloorToInt(travel / CellSize) - 1);
            int last = Mathf.Min(strip.Length - 1, first + VisibleRows + 2);
            for (int i = first; i <= last; i++)
            {
                Rect cell = new Rect(0f, i * CellSize - travel, slot.width, CellSize);

                // The landing cell is the win, lit the instant it lands.
                bool winning = done >= 1f && i == WinCell;
                // DrawCell also needs Celebrating, so the landing cell lights only once the last
                // reel is home.
                DrawCell(cell, strip[i], winning, slot.height);
            }
            GUI.EndGroup();

            DrawReelEdges(slot);
        }

        /// <summary>
        /// The reel dims at its edges a little, so a cell scrolling
        /// past reads as leaving and not as still being there.
        /// </summary>
        private static void DrawReelEdges(Rect slot)
        {
            Color shade = new Color(0f, 0f, 0f, 0.72f);
            Art.DrawFade(new Rect(slot.x, slot.y, slot.width, CellSize * 0.75f), shade, true);
            Art.DrawFade(new Rect(slot.x, slot.yMax - CellSize * 0.75f, slot.width, CellSize * 0.75f), shade, false);
        }

        private static void DrawCell(Rect cell, Symbol symbol, bool winning, float reelHeight)
        {
            Color tone = SlotArt.Colour(symbol);

            // A cell's distance from the reel's middle decides how far it is
            // lit, so the payline cell is the brightest.
            float lit = 1f - Mathf.Clamp01(Mathf.Abs(cell.center.y - reelHeight * 0.5f) / (reelHeight * 0.5f));
            // Cell centres are group-local, matching reelHeight. The middle row centres at 198 of
            // 396 and gets full strength; the top row, at 66, is lit 1/3, for a strength of about
            // 0.63.
            float strength = Mathf.Lerp(0.45f, 1f, lit);

            Color halo = new Color(tone.r, tone.g, tone.b, 0.14f * strength);
            if (winning && Celebrating && Won)
            {
                float pulse = Mathf.PingPong(Time.realtimeSinceStartup * 3.5f, 1f);
                halo = new Color(tone.r, tone.g, tone.b, Mathf.Lerp(0.25f, 0.6f, pulse));
                Art.DrawGlow(new Rect(cell.x - 18f, cell.y - 18f, cell.width + 36f, cell.height + 36f), halo);
            }
            else
            {
                Art.DrawGlow(new Rect(cell.x + 8f, cell.y + 8f, cell.width - 16f, cell.height - 16f), halo);
            }

            float draw = Mathf.Min(cell.width, cell.height) * 0.68f;
            SlotArt.Draw(new Rect(cell.center.x - draw * 0.5f, cell.center.y - draw * 0.5f, draw, draw),
                symbol, strength);
        }

        /// <summary>
        /// The lever is a column with a ball that moves along it, caught in
        /// a housing. Pressing on the housing while the machine is idle is
        /// the pull.
        /// </summary>
        private static void DrawLever(Rect r)
        {
            const float Cap = 62f;
            // For a 436 px housing travel is 338, so the ball runs from 18 px below the top to 18
            // px above the foot, matching the carve.
            float travel = r.height - Cap - 36f;

            Rect housing = new Rect(r.center.x - 26f, r.y, 52f, r.height);
            Art.DrawSunken(housing, new Color(0.07f, 0.07f, 0.085f, 1f));
            Art.DrawPanelEdge(housing, Theme.BrassDim);

            // The carve the ball runs in, and the metal it rests against.
            Theme.Fill(new Rect(r.center.x - 4f, r.y + 18f, 8f, r.height - 36f), Theme.Carve);

            float y = r.y + 18f + travel * _lever;
            Rect cap = new Rect(r.center.x - Cap * 0.5f, y, Cap, Cap);
            // Rod from the foot (r.y + 18f), not from the housing (r.y) -
            // otherwise the metal sits 18 px taller than the ball.
            Art.DrawMetal(new Rect(r.center.x - 6f, r.y + 18f, 12f, cap.center.y - r.y - 18f), Theme.BrassDim);

            // The glow follows a held lever even after the cursor leaves the housing.
            bool over = !Busy && (housing.Contains(Event.current.mousePosition) || _leverHeld);
            if (over)
            {
                Art.DrawGlow(new Rect(cap.x - 26f, cap.y - 26f, cap.width + 52f, cap.height + 52f),
                    new Color(Theme.BrassHi.r, Theme.BrassHi.g, Theme.BrassHi.b, 0.35f));
            }
            Art.DrawBall(cap, over ? Theme.BrassHi : Theme.Brass);

            if (Busy)
            {
                return;
            }

            Event e = Event.current;
            if (e == null)
            {
                return;
            }

            // A press marks the lever held even when Pull refuses for lack of gold. Use keeps the
            // drag strip and other controls from acting on the same click.
            if (e.type == EventType.MouseDown && housing.Contains(e.mousePosition))
            {
                _leverHeld = true;
                Pull();
                e.Use();
            }
        }

        private static void DrawResultBanner(Rect r)
        {
            // The banner shows, by priority: waiting dots while busy, a status message, the NPC's
            // blurb before any spin, then the result.
            if (Busy)
            {
                Art.DrawPanel(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.5f));

                // Three dots ticking over while the wheels turn, so the
                // silence reads as waiting.
                float tick = Time.realtimeSinceStartup * 3f;
                for (int i = 0; i < 3; i++)
                {
                    // Each dot lags the one before by 0.6 rad; the negative half of the sine
                    // clamps to a floor of 0.25.
                    float lit = 0.25f + 0.75f * Mathf.Clamp01(Mathf.Sin(tick - i * 0.6f));
                    Theme.Fill(new Rect(r.center.x - 22f + i * 18f, r.center.y - 3f, 7f, 7f),
                        new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, lit));
                }
                return;
            }

            if (!string.IsNullOrEmpty(_status))
            {
                Art.DrawPanel(r, new Color(Theme.Bad.r * 0.3f, Theme.Bad.g * 0.2f, Theme.Bad.b * 0.2f, 0.7f));
                Art.DrawPanelEdge(r, Theme.Bad);
                GUI.Label(r, _status, new GUIStyle(Theme.BodyHi)
                {
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = Theme.Warn }
                });
                return;
            }

            if (string.IsNullOrEmpty(_resultText))
            {
                Art.DrawPanel(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.5f));
                GUI.Label(r, Keys.GameBlurb(_npc == null ? "slots" : _npc.Game), new GUIStyle(Theme.Dim)
                { alignment = TextAnchor.MiddleCenter });
                return;
            }

            Color tone = _result.IsJackpot
                ? Theme.BrassHi
                : _result.Prize.Matches >= 3
                    ? SlotArt.Colour(_result.Prize.Symbol)
                    : _result.Prize.Matches == 2 ? Theme.Text : Theme.Muted;

            // A win flares behind the banner.
            if (Won && Celebrating)
            {
                float a = 1f - SinceSettled / CelebrationTime;
                Art.DrawGlow(new Rect(r.x, r.y - 20f, r.width, r.height + 40f),
                    new Color(tone.r, tone.g, tone.b, 0.3f * a));
            }

            Art.DrawSunken(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.75f));
            Art.DrawPanelEdge(r, new Color(tone.r, tone.g, tone.b, Won ? 0.9f : 0.3f));

            GUIStyle text = new GUIStyle(Theme.Wordmark)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = _result.IsJackpot ? 30 : 20,
                normal = { textColor = tone }
            };

            // The prize symbol sits beside the result text, centred as a group.
            float icon = r.height * 0.6f;
            // Icon and text are centred as one group: a 54 px banner gives a 32.4 px icon and a 14
            // px gap, then the text's measured width.
            float width = text.CalcSize(new GUIContent(_resultText)).x;
            float group = width + icon + 14f;
            float x = r.center.x - group * 0.5f;

            SlotArt.Draw(new Rect(x, r.center.y - icon * 0.5f, icon, icon), _prizeSymbol, 1f);
            GUI.Label(new Rect(x + icon + 14f, r.y, width, r.height), _resultText, text);

            if (Won && Celebrating)
            {
                DrawSparks(r);
            }
        }

        /// <summary>
        /// Sparks out of the banner, falling under gravity once they have
        /// burst - purely decorative, and fades with the celebration.
        /// </summary>
        private static void DrawSparks(Rect from)
        {
            float t = Mathf.Clamp01(SinceSettled / CelebrationTime);
            float life = 1f - t;
            Color c = SlotArt.Colour(_result.Prize.Symbol);

            // A jackpot throws 48 sparks, 7.5° apart.
            int sparks = _result.IsJackpot ? 48 : _result.Prize.Matches >= 3 ? 26 : 12;
            float burst = (_result.IsJackpot ? 420f : 240f) * Mathf.Sqrt(t);

            Vector2 origin = from.center;
            for (int i = 0; i < sparks; i++)
            {
                // Deterministic spread per spark, so the burst is even and
                // stable across the frames it is alive for.
                float angle = i * Mathf.PI * 2f / sparks + _settledAt;
                // Five speed tiers from 0.5 to 0.98 open the sparks at different radii. The
                // vertical spread is squashed to 0.55, and the fall grows with t², ending 120 ×
                // speed px down.
                float speed = 0.5f + (i % 5) * 0.12f;

                float dist = burst * speed;
                float fall = 120f * t * t * speed;
                Vector2 at = new Vector2(
                    origin.x + Mathf.Cos(angle) * dist,
                    origin.y + Mathf.Sin(angle) * dist * 0.55f + fall);

                float size = Mathf.Lerp(8f, 2f, t);
                Art.DrawGlow(new Rect(at.x - size, at.y - size, size * 2f, size * 2f),
                    new Color(c.r, c.g, c.b, life * 0.9f));
            }
        }

        private static void DrawControls(Rect r)
        {
            float y = r.y;

            // Free spins head the controls while there are any to spend.
            if (_freeSpins > 0)
            {
                GUIStyle banner = new GUIStyle(Theme.Small)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                banner.normal.textColor = Theme.BrassHi;
                GUI.Label(new Rect(r.x, y, r.width, 18f),
                    Theme.Spaced(_freeSpins + (_freeSpins == 1 ? " Free Spin" : " Free Spins")),
                    banner);
                // The stake row moves down 22 px while a free-spin run lasts.
                y += 22f;
            }

            GUI.Label(new Rect(r.x, y, r.width, 18f), Theme.Spaced("Stake Per Pull"),
                new GUIStyle(Theme.Heading) { alignment = TextAnchor.MiddleCenter });
            y += 26f;

            // The auto toggle sits at the right end of the stake row.
            const float btnW = 150f;
            const float btnH = 52f;
            const float gap = 14f;

            // The stake plates, the 40 px gap and the 170 px auto button are centred as one row.
            // With three multipliers that is 3 × 164 − 14 + 210 = 688 px.
            float rowW = Slots.Multipliers.Length * (btnW + gap) - gap + 40f + 170f;
            float x = r.center.x - rowW * 0.5f;

            for (int i = 0; i < Slots.Multipliers.Length; i++)
            {
                int multiplier = Slots.Multipliers[i];
                int cost = ConfigSync.Stake * multiplier;
                bool chosen = i == _multiplierIndex;
                bool affordable = _gold >= cost;

                Rect btn = new Rect(x, y, btnW, btnH);
                DrawStakeButton(btn, cost, multiplier, chosen, affordable);

                // The plate is drawn first and an invisible button on top takes the click. A click
                // while busy is ignored, so the stake cannot change mid-spin. An unaffordable
                // stake can still be chosen, and Pull then refuses it with a message.
                if (GUI.Button(btn, GUIContent.none, Theme.Blank) && !Busy)
                {
                    _multiplierIndex = i;
                }
                x += btnW + gap;
            }

            x += 40f;
            DrawAutoButton(new Rect(x, y, 170f, btnH));
        }

        /// <summary>
        /// A carved plate rather than a flat fill. The chosen stake is lit
        /// and haloed; one the player cannot afford has a warning edge.
        /// </summary>
        private static void DrawStakeButton(Rect r, int cost, int multiplier, bool chosen, bool affordable)
        {
            bool over = r.Contains(Event.current.mousePosition);
            Color edge = chosen ? Theme.BrassHi : affordable ? Theme.BrassDim : Theme.Bad;

            if (chosen)
            {
                Art.DrawGlow(new Rect(r.x - 14f, r.y - 14f, r.width + 28f, r.height + 28f),
                    new Color(edge.r, edge.g, edge.b, 0.3f));
            }

            Art.DrawPanel(r, chosen
                ? new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 1f)
                : new Color(Theme.Stone.r, Theme.Stone.g, Theme.Stone.b, over ? 1f : 0.85f));
            Art.DrawPanelEdge(r, edge);

            // A glint along the top half, so the plate has a face rather
            // than a flat fill.
            Art.DrawFade(new Rect(r.x + 4f, r.y + 3f, r.width - 8f, r.height * 0.45f),
                new Color(1f, 1f, 1f, chosen ? 0.09f : 0.05f), true);

            // The cost in the wordmark face; muted when it cannot be paid.
            GUI.Label(r, cost.ToString(), new GUIStyle(Theme.Wordmark)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 24,
                normal = { textColor = affordable ? Theme.TextHi : Theme.Muted }
            });
        }

        private static void DrawAutoButton(Rect r)
        {
            bool over = r.Contains(Event.current.mousePosition);
            Color edge = _auto ? Theme.Good : Theme.BrassHi;

            // The halo breathes while idle and holds steady while auto is on.
            float idle = 0.18f + 0.10f * Mathf.PingPong(Time.realtimeSinceStartup * 0.8f, 1f);
            Art.DrawGlow(new Rect(r.x - 20f, r.y - 20f, r.width + 40f, r.height + 40f),
                new Color(edge.r, edge.g, edge.b, _auto ? 0.45f : over ? 0.38f : idle));

            Art.DrawPanel(r, _auto
                ? new Color(
                    Theme.Good.r * 0.28f,
                    Theme.Good.g * 0.30f,
                    Theme.Good.b * 0.2f,
                    1f)
                : new Color(Theme.Stone.r, Theme.Stone.g, Theme.Stone.b, over ? 1f : 0.88f));
            Art.DrawPanelEdge(r, edge);
            Art.DrawFade(new Rect(r.x + 4f, r.y + 3f, r.width - 8f, r.height * 0.5f),
                new Color(1f, 1f, 1f, 0.1f), true);

            GUI.Label(r, _auto ? "STOP" : "AUTO", new GUIStyle(Theme.Wordmark)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 24,
                normal = { textColor = _auto ? Theme.TextHi : Theme.Text }
            });

            if (!GUI.Button(r, GUIContent.none, Theme.Blank))
            {
                return;
            }

            _auto = !_auto;
            // Zeroed so the first auto pull waits only on Busy and Celebrating. Turning auto off
            // also clears a status such as the out-of-gold notice.
            _nextAutoAt = 0f;
            if (!_auto)
            {
                _status = null;
            }
        }

        private static void DrawPaytable(Rect r)
        {
            Art.DrawSunken(r, new Color(0.05f, 0.05f, 0.06f, 0.95f));
            Art.DrawPanelEdge(r, Theme.BrassDim);

            int multiplier = Slots.Multipliers[_multiplierIndex];

            float y = r.y + 16f;
            GUI.Label(new Rect(r.x, y, r.width, 18f), Theme.Spaced("Pays"),
                new GUIStyle(Theme.Heading) { alignment = TextAnchor.MiddleCenter });
            y += 24f;

            Theme.Hairline(new Rect(r.x + 16f, y, r.width - 32f, 1f), 0.4f);
            y += 10f;

            // Largest first, the way a fruit machine's sign runs.
            float rowH = Mathf.Min(34f, (r.height - 240f) / Slots.GoldValue.Length);
            // Symbols run from the highest enum value down. A symbol with no three-of-a-kind entry
            // is skipped, since Find then returns a default prize with zero matches.
            for (int s = Slots.GoldValue.Length - 1; s >= 0; s--)
            {
                Symbol symbol = (Symbol)s;
                SlotPrize three = Find(symbol, Slots.Reels);
                if (three.Matches != Slots.Reels)
                {
                    continue;
                }

                Rect row = new Rect(r.x + 14f, y, r.width - 28f, rowH);
                bool won = Celebrating && _result.Prize.Matches >= Slots.Reels && _result.Prize.Symbol == symbol;
                Color tone = SlotArt.Colour(symbol);

                // The paytable lights the line it paid, so the sign matches
                // what the banner just said.
                if (won)
                {
                    Art.DrawGlow(row, new Color(tone.r, tone.g, tone.b, 0.35f));
                }

                float box = rowH - 8f;
                for (int i = 0; i < Slots.Reels; i++)
                {
                    // Each symbol in the row is drawn a little brighter than the last.
                    SlotArt.Draw(new Rect(row.x + i * (box * 0.62f), row.y + 4f, box, box), symbol, 0.55f + i * 0.22f);
                }
                GUI.Label(new Rect(row.x + box * 1.9f, row.y, row.width - box * 1.9f, rowH),
                    Slots.Describe(three, multiplier),
                    new GUIStyle(Theme.Body)
                    {
                        alignment = TextAnchor.MiddleRight,
                        normal = { textColor = tone }
                    });

                y += rowH;
            }

            // With zero matches Find ignores the symbol.
            SlotPrize loss = Find(Symbol.Coin, 0);
            string[] notes =
            {
                "Two alike pays one of that rune",
                "Anything else pays " + Slots.Describe(loss, multiplier),
                "Every pull pays something"
            };

            float notesHeight = notes.Length * 28f + 26f;
            // The notes are anchored to the bottom: three 28 px rows plus 26 px, 110 px in all,
            // ending 20 px above the foot.
            float notesTop = r.yMax - 20f - notesHeight;
            Theme.Hairline(new Rect(r.x + 16f, notesTop, r.width - 32f, 1f), 0.4f);
            notesTop += 22f;

            GUIStyle noted = new GUIStyle(Theme.Body)
            {
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                normal = { textColor = Theme.Muted }
            };
            foreach (string note in notes)
            {
                GUI.Label(new Rect(r.x + 16f, notesTop, r.width - 32f, 28f), note, noted);
                notesTop += 28f;
            }
        }

        private static SlotPrize Find(Symbol symbol, int matches)
        {
            // The first entry in table order wins; with no match the result is default(SlotPrize).
            foreach (SlotPrize prize in ConfigSync.Table)
            {
                if (prize.Matches == matches)
                {
                    if (matches == 0 || prize.Symbol == symbol)
                    {
                        return prize;
                    }
                }
            }

            return default(SlotPrize);
        }

        private static void DrawFooter(Rect r)
        {
            Theme.Hairline(new Rect(r.x, r.y, r.width, 1f), 0.28f);

            float y = r.y + 8f;

            // The player's gold on the left, the way out on the right.
            Rect bag = new Rect(r.x, y, 260f, 34f);
            SlotArt.Draw(new Rect(bag.x, bag.y + 5f, 24f, 24f), Symbol.Coin, 1f);
            GUI.Label(new Rect(bag.x + 32f, bag.y, bag.width - 32f, bag.height),
                _gold + " gold",
                new GUIStyle(Theme.BodyHi)
                {
                    alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = SlotArt.Colour(Symbol.Coin) }
                });

            if (Widgets.PlateButton(new Rect(r.xMax - 120f, y, 110f, 34f), "Leave", false))
            {
                Close();
            }
        }
    }
}
