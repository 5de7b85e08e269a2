using System.Collections.Generic;
using UnityEngine;
using BRATAVIK.Shared;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// The Plinko bench. A stake buys five balls that are dropped one at a time from a chosen chute
    /// down a peg board, and the bucket each ball lands in pays out. The side panel shows the balls
    /// left, what each bucket rarity is worth and what has been won so far.
    /// </summary>
    internal static class PlinkoPanel
    {
        internal static bool IsOpen => _open;
        internal static float CloseDistance => 6f;

        /// <summary>
        /// This is the fixed id for GUI.Window. It must differ from the ids of other windows drawn
        /// in the same pass.
        /// </summary>
        private const int WindowId = 1212895307;
        // The ball radius in board units. It is a little larger than the peg.
        private const float BallRadius = 1.7f;
        private const float PegRadius = 1.4f;
        private const float DoubleClickSeconds = 0.4f;

        // The board in its own units, and the band at the bottom that holds the buckets.
        private const float BoardWidth = 100f;
        private const float BoardHeight = 140f;
        private const float BucketBand = 16f;
        private const float WallThickness = 2.4f;
        private const int Columns = 9;

        internal const int BallsPerStake = 5;
        /// <summary>
        /// Each wave puts one ball over all nine columns, so one cascade is 45 extra balls.
        /// </summary>
        private const int CascadeWaves = 5;
        private const float WaveSeconds = 1f;
        /// <summary>
        /// The bucket faces step to a new turn every 0.34 s from the round start, and the paid face
        /// is read from the same count.
        /// </summary>
        private const float RerollSeconds = 0.34f;
        private const float StepSeconds = 1f / 60f;
        private const float LifeSeconds = 0.22f;
        private const float CatchSeconds = 0.9f;

        private const float FooterHeight = 44f;
        private const float ControlsBand = 76f;
        private const float ControlsHeight = 64f;
        private const float Gap = 12f;
        private const float DropWidth = 192f;
        private const float BuyWidthMin = 150f;
        private const float BuyWidthMax = 250f;

        // Ink for the buckets. The two nearest the centre are the commonest and cost least to face,
        // so they stay quiet: a board of gold outlines would be a board with no centre at all.
        private static readonly Color[] RarityInk =
        {
            new Color(0.78f, 0.76f, 0.70f, 1f),   // Common
            new Color(0.48f, 0.78f, 0.92f, 1f),   // Fine
            new Color(0.78f, 0.52f, 0.95f, 1f),   // Rare
            new Color(1.00f, 0.74f, 0.28f, 1f),   // Fabled
        };

        private static HuskarlNpc _npc;
        private static Rect _window;
        private static bool _open;

        private static PlinkoRound _round;
        private static float _roundStart;
        private static int _ballsLeft;
        /// <summary>
        /// Integer halving puts the first aim on the middle of the nine chutes, shown as chute 5.
        /// </summary>
        private static int _column = (Columns - 1) / 2;
        private static readonly List<Ball> _balls = new List<Ball>();
        private static readonly HashSet<Ball> _settled = new HashSet<Ball>();
        /// <summary>
        /// Cascade balls are kept apart from bought ones because they land with counts false.
        /// </summary>
        private static readonly HashSet<Ball> _rain = new HashSet<Ball>();
        private static int _wavesLeft;
        private static float _nextWaveAt;
        private static Vec[] _pegs;
        private static float _accumulator;
        private static int _gold;
        private static readonly List<Face> _haul = new List<Face>();

        // The missed-stake note, not a billboard.
        private static string _status = "";
        // The two frames between deciding to drop and dropping. The second click of a double click
        // arrives after the first has already fired, so a pending drop is what lets it upgrade the
        // ball into the chute instead of costing a second one.
        private static float _lastChuteClick;
        private static int _pendingDrop;
        private static bool _pendingBuy;
        // The buckets that paid, and until when they stay lit.
        private static readonly List<Flash> _flashes = new List<Flash>();
        // The spark each peg still owes for being knocked. Life-based rather than level-based, so it
        // finishes its fade instead of winking out the moment the ball moves on.
        private static readonly List<Spark> _sparks = new List<Spark>();
        private struct Flash { internal int Bucket; internal float Until; internal Color Ink; }
        private struct Spark { internal float X, Y, At; }
        private const float CelebrateSeconds = 2.4f;
        private static float _celebrateUntil;
        private static Rarity _celebrateRarity;

        // -- Layout -------------------------------------------------------------------------------
        // The board lives in its own units; this is the scale and the top-left of it on screen, worked
        // out each frame from the rectangle the board was given.
        private static float _scale;
        private static Vector2 _origin;

        /// <summary>
        /// The price is never under one coin, even when the configured stake is zero or negative.
        /// </summary>
        private static int Price => Mathf.Max(1, ConfigSync.Stake);
        private static bool Falling
        {
            // Falling means "not yet banked", not "still moving". A ball counts until BankLanded
            // has put it in _settled, so the buttons stay off through the step in which it lands.
            get
            {
                // One ball still in the air is enough to keep the buttons off.
                foreach (var ball in _balls)
                    if (!_settled.Contains(ball)) return true;
                return false;
            }
        }

        // -- Lifecycle ----------------------------------------------------------------------------

        internal static void Open(HuskarlNpc npc)
        {
            _npc = npc;
            _open = true;
            // The pegs are fetched on open and stay set after close. SettleTheRest reads a null
            // _pegs as the bench never having been opened.
            _pegs = PlinkoSim.Pegs();
            ClearBoard();
            _haul.Clear();
            // ClearBoard leaves the hand and the haul alone, so opening resets them here.
            _ballsLeft = 0;
            _status = "";
            NewRound();
            float w = Mathf.Min(1180f, Screen.width - 60f);
            float h = Mathf.Min(980f, Screen.height - 40f);
            // Centred, and kept inside the screen on smaller resolutions.
            _window = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            Refresh();
        }

        internal static void Close()
        {
            // A ball already paid for is not taken back because the window shut under it, so what
            // is still in hand or in the air is settled before the board is cleared.
            try { SettleTheRest(); }
            catch (System.Exception ex) { Safety.Failed("PlinkoPanel.SettleTheRest", ex); }
            _open = false;
            _npc = null;
            ClearBoard();
        }

        private static void ClearBoard()
        {
            _balls.Clear();
            _settled.Clear();
            _rain.Clear();
            _sparks.Clear();
            _flashes.Clear();
            _accumulator = 0f;
            _pendingDrop = 0;
            _wavesLeft = 0;
        }

        // Drop what is still in hand, finish what is in the air, and the cascade if that is still
        // coming, or starts as they land. All of it has already been paid for.
        private static void SettleTheRest()
        {
            // Never opened. Without the board there is no way to settle anything, and a closed window
            // has no balls of its own to finish.
            if (_pegs == null) return;

            while (_ballsLeft > 0 && Player.m_localPlayer != null) DropBall();
            // The loop above also stops on a missing player, because DropBall returns without
            // spending a ball when there is no player and would otherwise be called forever. At
            // most six waves go in up front. Any beyond that, and any cascade that starts while
            // settling, are dropped inside the step loop below without the one-second spacing.
            for (int wave = 0; wave < 6 && _wavesLeft > 0; wave++)
            {
                DropWave();
                _wavesLeft--;
            }

            // Settled synchronously, so a ball already in the air still has somewhere to land when
            // the window is gone. The step count is capped.
            for (int step = 0; step < 2400 && Falling; step++)
            {
                PlinkoSim.Step(_balls, _pegs);
                // Each settling step banks what landed in it, so a cascade hit here adds its waves
                // before the next step.
                BankLanded();
                for (; _wavesLeft > 0; _wavesLeft--) DropWave();
            }
        }

        private static void NewRound()
        {
            // Random.Range with int bounds never returns its upper bound, so the seed is any int
            // but int.MaxValue.
            _round = new PlinkoRound(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            _roundStart = Time.realtimeSinceStartup;
        }

        // Kept in step the way the fruit machine keeps to it: a balance that read a few frames late
        // would cost a coin that was never charged, or turn a landing into a second one.
        private static void Refresh()
        {
            var player = Player.m_localPlayer;
            _gold = player == null ? 0 : Payout.CountOf(player, Symbol.Coin);
        }

        // -- The tick -----------------------------------------------------------------------------

        internal static void Tick()
        {
            if (!_open) return;

            var player = Player.m_localPlayer;
            // Any of these ends the session through Close, which settles first.
            if (_npc == null || _npc.gameObject == null || player == null || player.IsDead()) { Close(); return; }
            if (Vector3.Distance(player.transform.position, _npc.transform.position) > CloseDistance) { Close(); return; }
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }

            // This is set on every tick rather than once on open, so the cursor stays free for as
            // long as the window is up.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Buys and drops clicked during the last GUI pass are carried out here.
            if (_pendingBuy) { _pendingBuy = false; Buy(); }
            // Every queued drop is spent while balls remain. The next line throws away the rest,
            // so clicks beyond the balls in hand never carry over into the next stake.
            while (_pendingDrop > 0 && _ballsLeft > 0) { _pendingDrop--; DropBall(); }
            _pendingDrop = 0;

            // The wave goes in before the physics runs, so its balls take their first steps on the
            // tick they appear.
            RunCascade();
            Advance();
            // The balance is recounted only when nothing is in the air, so the shown gold changes
            // once a drop has fully paid.
            if (!Falling) Refresh();
        }

        // The physics runs on a fixed clock of sixty steps a second, at most eight steps a frame.
        private static void Advance()
        {
            // Returning before the accumulator is touched keeps idle time from piling up into a
            // burst of steps when the first ball drops.
            if (_balls.Count == 0) return;

            // One frame adds at most a quarter of a second, which is fifteen steps' worth. With
            // eight steps a frame, a 0.25 s hitch runs eight now and leaves seven in the
            // accumulator for later frames, so the board catches up instead of jumping.
            _accumulator += Mathf.Min(Time.unscaledDeltaTime, 0.25f);
            int spent = 0;
            while (_accumulator >= StepSeconds && spent < 8)
            {
                PlinkoSim.Step(_balls, _pegs);
                _accumulator -= StepSeconds;
                spent++;
                CollectSparks();
            }

            BankLanded();

            // Sparks are expired against the clock rather than the step, so their fade carries on
            // between frames the way the glow under each bucket does.
            float now = Time.realtimeSinceStartup;
            _sparks.RemoveAll(spark => now - spark.At > LifeSeconds);
            _flashes.RemoveAll(flash => now > flash.Until);
        }

        // Turns what this step knocked into sparks to draw. At most two clicks per step, so a
        // cascade of many balls does not turn into a buzz.
        private static void CollectSparks()
        {
            float now = Time.realtimeSinceStartup;
            int clicks = 0;
            foreach (var ball in _balls)
            {
                if (!ball.Knocked) continue;
                _sparks.Add(new Spark { X = ball.KnockX, Y = ball.KnockY, At = now });
                // Only the sound is capped; every knocked ball still leaves a spark.
                if (clicks < 2)
                {
                    Sfx.Tick();
                    clicks++;
                }
            }
        }

        // Banks exactly once per ball. The flag on the ball and the membership in _settled are the
        // same fact kept in both places so that a ball can be found by either one later.
        private static void BankLanded()
        {
            foreach (var ball in _balls)
            {
                if (!ball.Scored || _settled.Contains(ball)) continue;
                _settled.Add(ball);
                Pay(ball);
            }
        }

        private static void Pay(Ball ball)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            var seconds = Time.realtimeSinceStartup - _roundStart;
            // This uses the same round start and turn length as DrawBuckets, so the paid face
            // follows the one on show. At 0.34 seconds a turn, a ball landing 1.0 s into the round
            // takes turn 2.
            int turn = Mathf.FloorToInt(seconds / RerollSeconds);
            // Cascade balls are passed with counts false, so Land is told which balls came from
            // the rain rather than from a stake.
            var face = _round.Land(ball.Bucket, turn, counts: !_rain.Contains(ball));

            // The cascade bucket pays nothing itself: its waves of balls are the payout.
            if (face.Cascade)
            {
                BeginCascade(ball.Bucket);
                return;
            }

            // Gold is paid when the face has any. Its items are paid only on a face with no gold.
            if (face.Gold > 0) Payout.GiveOf(player, Symbol.Coin, face.Gold);
            else if (face.Items > 0) Payout.GiveOf(player, face.Symbol, face.Items);

            _haul.Add(face);
            // RarityInk is indexed by the rarity's integer value, so every rarity must map into 0
            // to 3 in the order of the array.
            _flashes.Add(new Flash { Bucket = ball.Bucket, Until = Time.realtimeSinceStartup + CatchSeconds, Ink = RarityInk[(int)face.Rarity] });

            // Every landing clicks; the better tiers add their own sting and a longer celebration.
            Sfx.ReelStop();
            _celebrateRarity = face.Rarity;
            // The last landing decides the plaque's colour and how long it glows: 2.4 s for Rare
            // and up, 1.1 s below.
            _celebrateUntil = Time.realtimeSinceStartup + (face.Rarity >= Rarity.Rare ? CelebrateSeconds : 1.1f);
            switch (face.Rarity)
            {
                case Rarity.Fabled: Sfx.Jackpot(); break;
                case Rarity.Rare: Sfx.Win(); break;
                case Rarity.Fine: Sfx.SmallWin(); break;
                default: break;
            }
        }

        // -- Buttons ------------------------------------------------------------------------------

        private static void Buy()
        {
            var player = Player.m_localPlayer;
            // A new stake is refused while balls are still in hand or in the air. One stake's
            // round, haul and board are never reset under balls that have yet to pay.
            if (player == null || Falling || _ballsLeft > 0) return;
            // This test uses the balance counted at the last refresh and only chooses the message.
            // TakeOf below decides whether the stake is paid.
            if (_gold < Price)
            {
                _status = "You need " + Price + " gold for five balls.";
                return;
            }
            if (!Payout.TakeOf(player, Symbol.Coin, Price))
            {
                _status = "Could not take the stake. Nothing was spent.";
                return;
            }

            _ballsLeft = BallsPerStake;
            _haul.Clear();
            // ClearBoard runs after the balls are handed out and leaves _ballsLeft alone. It
            // empties the old board and zeroes any drop queued before the purchase.
            ClearBoard();
            // A fresh round restarts the turn clock, so the bucket faces begin from turn 0 for
            // each stake.
            NewRound();
            Refresh();
            Gambling.Raise(Price);
            // Rolled once per stake, not once per ball.
            RareDrop.Roll(player, Price);
            _status = "";
            Sfx.Lever();
        }

        // A ball falls from the chute that is currently chosen.
        private static void DropBall()
        {
            if (Player.m_localPlayer == null || _ballsLeft <= 0) return;
            _balls.Add(PlinkoSim.Spawn(_column, UnityEngine.Random.Range(int.MinValue, int.MaxValue)));
            _ballsLeft--;
            _status = "";
            Sfx.Tick();
        }

        // -- The cascade --------------------------------------------------------------------------

        // Hitting the cascade bucket starts several waves of balls, one ball over every lane each.
        private static void BeginCascade(int bucket)
        {
            // The count is added to rather than set, so a cascade that lands while waves remain
            // extends the rain by five more waves instead of cutting it short.
            _wavesLeft += CascadeWaves;
            _nextWaveAt = Time.realtimeSinceStartup;
            _status = "Cascade! " + CascadeWaves + " waves, every lane.";
            _flashes.Add(new Flash { Bucket = bucket, Until = Time.realtimeSinceStartup + 1.4f, Ink = Theme.BrassHi });
            _celebrateRarity = Rarity.Fabled;
            _celebrateUntil = Time.realtimeSinceStartup + CelebrateSeconds;
            Sfx.Jackpot();
        }

        // One ball over every lane at once.
        private static void DropWave()
        {
            for (int lane = 0; lane < Columns; lane++)
            {
                var ball = PlinkoSim.Spawn(lane, UnityEngine.Random.Range(int.MinValue, int.MaxValue));
                _balls.Add(ball);
                _rain.Add(ball);
            }
            Sfx.Tick();
        }

        // The rain runs itself, one wave a second, without waiting for the user to press anything.
        private static void RunCascade()
        {
            if (_wavesLeft <= 0) return;
            // _nextWaveAt was set to the moment of the cascade, so the first wave falls on the
            // next tick and the rest follow one second apart. Five waves run from 0 to 4 seconds.
            if (Time.realtimeSinceStartup < _nextWaveAt) return;
            DropWave();
            _wavesLeft--;
            _nextWaveAt = Time.realtimeSinceStartup + WaveSeconds;
        }

        // -- The window ---------------------------------------------------------------------------
        // Board units become GUI pixels through the one scale and origin the frame worked out.

        internal static void Draw()
        {
            if (!_open) return;
            try
            {
                Theme.EnsureBuilt();
                Art.EnsureBuilt();
                GUI.color = Color.white;
                GUI.backgroundColor = Color.white;
                // GUI.Window returns the rectangle after any drag, so storing it keeps the window
                // where it was moved.
                _window = GUI.Window(WindowId, _window, DrawWindow, GUIContent.none, Theme.Blank);
            }
            catch (System.Exception ex)
            {
                Safety.Failed("PlinkoPanel.Draw", ex);
                // Close settles the balls before shutting, so a drawing failure does not cost a
                // paid stake.
                Close();
            }
        }

        private static void DrawWindow(int id)
        {
            var whole = new Rect(0, 0, _window.width, _window.height);
            Theme.DrawSlab(whole);

            float pad = 30f;
            var inner = new Rect(pad, pad * 0.5f, whole.width - pad * 2f, whole.height - pad * 1.1f);

            float top = DrawMarquee(inner);

            // From here down the window is arranged upwards: the status footer at the bottom, the
            // buttons above it, and the board and side panel in what is left.
            float land = inner.yMax - FooterHeight;
            float bar = land - ControlsBand;
            var middle = new Rect(inner.x, top, inner.width, bar - top - Gap);
            // The board's width follows its height at the board's 100:140 shape, plus 28 px of
            // frame. It is then held between 320 px and the width that leaves 280 px for the gap
            // and the side panel. A middle 600 px tall gives 576 × 100/140 + 28 ≈ 439 px.
            float boardWidth = Mathf.Clamp((middle.height - 24f) * (BoardWidth / BoardHeight) + 28f, 320f, middle.width - 280f);
            var board = new Rect(middle.x, middle.y, boardWidth, middle.height);
            var side = new Rect(board.xMax + 16f, middle.y, middle.width - boardWidth - 16f, middle.height);

            DrawBoard(board);
            DrawSide(side);
            DrawControls(new Rect(board.x, bar, board.width, ControlsHeight));
            DrawFooter(new Rect(inner.x, land, inner.width, FooterHeight));
            // This is called after everything else in the window, so controls drawn in the top 40
            // px take their clicks before the drag does.
            GUI.DragWindow(new Rect(0, 0, whole.width, 40f));
        }

        // The plaque. It lights up in the rarity of whatever paid last while the celebration runs.
        private static float DrawMarquee(Rect inner)
        {
            var plate = new Rect(inner.center.x - 230f, inner.y + 6f, 460f, 92f);
            bool bright = Time.realtimeSinceStartup < _celebrateUntil;
            // PingPong over time × 5 swings the ink from brass to the rarity colour and back every
            // 0.4 s.
            var ink = bright
                ? Color.Lerp(Theme.Brass, RarityInk[(int)_celebrateRarity], Mathf.PingPong(Time.realtimeSinceStartup * 5f, 1f))
                : Theme.Brass;

            Art.DrawGlow(new Rect(plate.x - 90f, plate.y - 56f, plate.width + 180f, plate.height + 112f),
                new Color(ink.r, ink.g, ink.b, bright ? 0.42f : 0.26f));
            Art.DrawPanel(plate, new Color(Theme.StoneDeep.r, Theme.StoneDeep.g, Theme.StoneDeep.b, 0.96f));
            Art.DrawPanelEdge(plate, ink);

            GUI.Label(new Rect(plate.x, plate.y + 14f, plate.width, 44f), Theme.Spaced("PLINKO"),
                new GUIStyle(Theme.Wordmark) { alignment = TextAnchor.MiddleCenter, fontSize = 32, normal = { textColor = Theme.BrassHi } });

            if (_npc != null)
            {
                Theme.Hairline(new Rect(plate.center.x - 80f, plate.y + 60f, 160f, 1f));
                GUI.Label(new Rect(plate.x, plate.yMax - 28f, plate.width, 22f), _npc.NpcName, new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter });
            }

            return plate.yMax + 14f;
        }

        // -- The board ----------------------------------------------------------------------------

        // The rectangle that board units are drawn into. Everything from here down works in these.
        private static Vector2 On(float x, float y)
            => new Vector2(_origin.x + x * _scale, _origin.y + y * _scale);

        private static void DrawBoard(Rect r)
        {
            Art.DrawSunken(r, new Color(0.035f, 0.04f, 0.05f, 1f));
            Art.DrawPanelEdge(r, Theme.BrassDim);

            var reckon = new Rect(r.x + 14f, r.y + 12f, r.width - 28f, r.height - 24f);
            // Board units fit the rectangle whichever way round it is, so the walls land on it
            // rather than off its edges when the window stretches the board.
            _scale = Mathf.Min(reckon.width / BoardWidth, reckon.height / BoardHeight);
            _origin = new Vector2(reckon.center.x - BoardWidth * _scale * 0.5f,
                                  reckon.center.y - BoardHeight * _scale * 0.5f);

            DrawWalls();
            DrawChutes();
            DrawPegs();
            DrawBuckets();
            DrawBalls();
        }

        private static void DrawWalls()
        {
            var tl = On(0f, 0f);
            var br = On(BoardWidth, BoardHeight);
            // The wall is at least 5 px, so it stays visible at small scales.
            float thick = Mathf.Max(5f, WallThickness * _scale);

            var left = new Rect(tl.x - thick, tl.y, thick, br.y - tl.y);
            var right = new Rect(br.x, tl.y, thick, br.y - tl.y);
            Theme.Fill(new Rect(left.xMax - 2f, left.y, 2f, left.height), Theme.Brass);
            Theme.Fill(new Rect(right.x, right.y, 2f, right.height), Theme.Brass);
            // A second, darker line on the inside of each gives the wall its thickness.
            Theme.Fill(new Rect(left.xMax - 4f, left.y, 2f, left.height), new Color(0f, 0f, 0f, 0.5f));
            Theme.Fill(new Rect(right.x + 2f, right.y, 2f, right.height), new Color(0f, 0f, 0f, 0.5f));

            var floor = new Rect(tl.x - thick, br.y, br.x - tl.x + thick * 2f, thick);
            Theme.Fill(new Rect(floor.x, floor.y, floor.width, 2f), Theme.Brass);
        }

        private static void DrawChutes()
        {
            float slot = PlinkoSim.Pitch * _scale;
            var top = On(0f, 0f);

            for (int c = 0; c < Columns; c++)
            {
                var at = On(PlinkoSim.ColumnX(c), 0f);
                var tag = new Rect(at.x - slot * 0.42f, top.y - 2f, slot * 0.84f, 26f);
                bool chosen = c == _column;

                Art.DrawPanel(tag, chosen ? new Color(Theme.Brass.r * 0.35f, Theme.Brass.g * 0.28f, Theme.Brass.b * 0.12f, 0.95f)
                                          : new Color(Theme.Stone.r, Theme.Stone.g, Theme.Stone.b, 0.55f));
                Art.DrawPanelEdge(tag, chosen ? Theme.BrassHi : Theme.BrassDim);
                if (chosen) Art.DrawGlow(new Rect(tag.x - 10f, tag.y - 10f, tag.width + 20f, tag.height + 20f),
                    new Color(Theme.BrassHi.r, Theme.BrassHi.g, Theme.BrassHi.b, 0.35f));

                GUI.Label(tag, (c + 1).ToString(),
                    new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter, fontSize = 11, normal = { textColor = chosen ? Theme.BrassHi : Theme.Muted } });

                // One click aims, two drop. A second click on the chosen chute within the
                // double-click time queues a drop for the next tick.
                if (GUI.Button(tag, GUIContent.none, Theme.Blank))
                {
                    float now = Time.realtimeSinceStartup;
                    bool second = c == _column && now - _lastChuteClick < DoubleClickSeconds;
                    _column = c;
                    _lastChuteClick = now;
                    // Zeroing the last click time means a third quick click only aims again. A
                    // further drop needs a fresh pair of clicks.
                    if (second && _ballsLeft > 0) { _pendingDrop++; _lastChuteClick = 0f; }
                }
            }
        }

        private static void DrawPegs()
        {
            float r = PegRadius * _scale;
            foreach (var p in _pegs)
            {
                var at = On(p.X, p.Y);
                var rect = new Rect(at.x - r, at.y - r, r * 2f, r * 2f);
                Theme.Fill(new Rect(rect.x, rect.y + 1.5f, rect.width, rect.height), new Color(0f, 0f, 0f, 0.55f));
                Art.DrawBall(rect, new Color(0.62f, 0.63f, 0.68f, 1f));
            }
        }

        private static void DrawBuckets()
        {
            float slot = PlinkoSim.Pitch * _scale;
            var top = On(0f, BoardHeight - BucketBand);
            var bottom = On(0f, BoardHeight);

            // The turn is computed once for all nine buckets, so they read the same turn in this
            // frame.
            int turn = Mathf.FloorToInt((Time.realtimeSinceStartup - _roundStart) / RerollSeconds);

            for (int slotIndex = 0; slotIndex < Columns; slotIndex++)
            {
                var at = On(PlinkoSim.Pitch * (slotIndex + 0.5f), BoardHeight - BucketBand);
                float width = slot * 0.92f;
                var box = new Rect(at.x - width * 0.5f, top.y, width, bottom.y - top.y);

                var face = _round.Showing(slotIndex, turn);
                bool settled = _round.IsFrozen(slotIndex);
                var ink = face.Cascade ? Theme.BrassHi : RarityInk[(int)face.Rarity];
                float catchPulse = Caught(slotIndex);

                // The cascade bucket pulses; rare buckets glow, and settled ones glow a little more.
                float glow = face.Cascade ? 0.45f + 0.25f * Art.Ease.Pulse(3.2f)
                           : face.Rarity >= Rarity.Rare ? (settled ? 0.5f : 0.34f)
                           : settled ? 0.22f : 0f;
                // A paid ball lights its bucket whatever the bucket usually says of itself: a dim
                // common bucket has to visibly take the hit.
                glow = Mathf.Max(glow, catchPulse * 0.75f);
                if (glow > 0f)
                    Art.DrawGlow(new Rect(box.x - 12f, box.y - 12f, box.width + 24f, box.height + 24f), new Color(ink.r, ink.g, ink.b, glow));

                var back = settled ? new Color(ink.r * 0.26f, ink.g * 0.24f, ink.b * 0.22f, 0.98f)
                                   : new Color(Theme.Stone.r, Theme.Stone.g, Theme.Stone.b, 0.75f);
                Art.DrawPanel(box, catchPulse > 0f ? Color.Lerp(back, new Color(ink.r * 0.45f, ink.g * 0.42f, ink.b * 0.38f, 0.98f), catchPulse) : back);
                Art.DrawPanelEdge(box, Color.Lerp(new Color(ink.r, ink.g, ink.b, settled ? 1f : 0.65f), Color.white, catchPulse * 0.5f));

                float iconSize = Mathf.Min(26f, width * 0.5f);
                if (face.Cascade)
                {
                    GUI.Label(new Rect(box.x, box.y + 6f, box.width, iconSize + 16f), "RAIN",
                        new GUIStyle(Theme.Wordmark) { alignment = TextAnchor.MiddleCenter, fontSize = 15, normal = { textColor = Theme.BrassHi } });
                }
                else
                {
                    SlotArt.Draw(new Rect(box.center.x - iconSize * 0.5f, box.y + 6f, iconSize, iconSize), face.Symbol, 1f);
                    GUI.Label(new Rect(box.x, box.y + iconSize + 6f, box.width, 16f),
                        (face.Symbol == Symbol.Coin ? face.Gold : face.Items).ToString(),
                        new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter, fontSize = 12, normal = { textColor = Theme.Text } });
                }
            }

            // The dividers between the buckets.
            for (int c = 1; c < Columns; c++)
            {
                var edge = On(PlinkoSim.Pitch * c, BoardHeight - BucketBand);
                float y = edge.y + 6f;
                // Clamped at zero, so a very short bucket band draws no divider rather than one
                // with a negative height.
                Theme.Fill(new Rect(edge.x - 1f, y, 1f, Mathf.Max(0f, bottom.y - y - 4f)), new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.35f));
            }
        }

        // How brightly a bucket is still lit by the balls that paid into it, from 1 just after a
        // landing down to 0. The strongest flash on the bucket wins.
        private static float Caught(int bucket)
        {
            float now = Time.realtimeSinceStartup;
            float level = 0f;
            foreach (var flash in _flashes)
            {
                if (flash.Bucket != bucket) continue;
                // The level falls linearly from 1 to 0 over CatchSeconds: 0.45 s into a 0.9 s
                // flash gives 0.5. The cascade flash lasts 1.4 s, so it holds at 1 for its first
                // half second.
                float left = Mathf.Clamp01((flash.Until - now) / CatchSeconds);
                if (left > level) level = left;
            }
            return level;
        }

        private static void DrawBalls()
        {
            float r = BallRadius * _scale;

            // Sparks first, so a ball passing over the one it just knocked hides the spark.
            float now = Time.realtimeSinceStartup;
            foreach (var spark in _sparks)
            {
                float life = 1f - Mathf.Clamp01((now - spark.At) / LifeSeconds);
                if (life <= 0f) continue;
                var hit = On(spark.X, spark.Y);
                // Six rays in a ring, so it reads as a puff rather than as the ball's wake.
                for (int ray = 0; ray < 6; ray++)
                {
                    // Offsetting by the spark's board x turns each puff's ring a little, so
                    // neighbouring sparks don't throw rays along the same lines.
                    float angle = ray * Mathf.PI * 2f / 6f + spark.X;
                    // Flies further as it fades, which is what sells it as thrown off rather than
                    // sitting there.
                    float travel = r * (0.9f + (1f - life) * 2.2f);
                    var at = new Vector2(hit.x + Mathf.Cos(angle) * travel, hit.y + Mathf.Sin(angle) * travel);
                    float size = 2f + life * 3.5f;
                    Art.DrawGlow(new Rect(at.x - size, at.y - size, size * 2f, size * 2f), new Color(1f, 0.9f, 0.6f, life * 0.75f));
                }
            }

            foreach (var ball in _balls)
            {
                // The trail is drawn from the snapshots the ball has already left behind, the
                // oldest faintest, so a fast ball reads differently from a slow one. The live
                // position is the head of it; the glow is what makes a ball on a bright board
                // not disappear into it.
                for (int t = 0; t < ball.TrailCount - 1; t++)
                {
                    // gone is a snapshot's age as a share of the trail's capacity. With a full
                    // eight-slot trail, the oldest has gone = 7/8 and alpha about 0.03, and the
                    // newest drawn has 1/8 and about 0.19.
                    float gone = (ball.TrailCount - 1 - t) / (float)ball.Trail.Length;
                    float alpha = (1f - gone) * 0.22f;
                    // Snapshots this faint are skipped rather than drawn invisibly.
                    if (alpha <= 0.01f) continue;
                    var past = On(ball.Trail[t].X, ball.Trail[t].Y);
                    float sized = r * (1f - gone * 0.45f);
                    Art.DrawBall(new Rect(past.x - sized, past.y - sized, sized * 2f, sized * 2f), new Color(Theme.BrassHi.r, Theme.BrassHi.g, Theme.BrassHi.b, alpha));
                }

                var head = On(ball.X, ball.Y);
                // A landed ball dims to brass and its glow drops.
                float glow = ball.Landed ? 0.18f : 0.4f;
                Art.DrawGlow(new Rect(head.x - r * 3f, head.y - r * 3f, r * 6f, r * 6f), new Color(Theme.BrassHi.r, Theme.BrassHi.g, Theme.BrassHi.b, glow));
                Art.DrawBall(new Rect(head.x - r, head.y - r, r * 2f, r * 2f),
                    ball.Landed ? Theme.Brass : Theme.BrassHi);
            }
        }

        // -- The side panel -----------------------------------------------------------------------

        private static void DrawSide(Rect r)
        {
            Art.DrawPanel(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.6f));
            Art.DrawPanelEdge(r, Theme.BrassDim);

            float x = r.x + 16f;
            float w = r.width - 32f;
            float y = r.y + 16f;

            var drop = new Rect(x, y, w, 86f);
            Art.DrawCard(drop, Art.Elevation.Raised);
            GUI.Label(new Rect(drop.x + 14f, drop.y + 10f, w - 28f, 18f), Theme.Spaced("Balls"), new GUIStyle(Theme.Small) { normal = { textColor = Theme.Brass } });
            GUI.Label(new Rect(drop.x + 14f, drop.y + 10f, w - 28f, 18f), _ballsLeft + " of " + BallsPerStake,
                new GUIStyle(Theme.SmallRight) { normal = { textColor = Theme.Text } });
            Art.DrawBar(new Rect(drop.x + 14f, drop.y + 34f, w - 28f, 10f), (float)_ballsLeft / BallsPerStake, Theme.Brass);
            for (int i = 0; i < BallsPerStake; i++)
                Art.DrawBall(new Rect(drop.x + 14f + i * 28f, drop.y + 52f, 20f, 20f), i < _ballsLeft ? Theme.BrassHi : new Color(Theme.Faint.r, Theme.Faint.g, Theme.Faint.b, 0.35f));
            y = drop.yMax + 14f;

            // The rows come from Plinko.RarityBoost but take their colour from RarityInk by the
            // same index, so RarityBoost must not hold more entries than RarityInk's four.
            var table = new Rect(x, y, w, 40f + Plinko.RarityBoost.Length * 26f);
            Art.DrawCard(table, Art.Elevation.Raised);
            GUI.Label(new Rect(table.x + 14f, table.y + 10f, w - 28f, 18f), Theme.Spaced("Bucket Values"), new GUIStyle(Theme.Small) { normal = { textColor = Theme.Brass } });
            float rowY = table.y + 34f;
            for (int i = 0; i < Plinko.RarityBoost.Length; i++)
            {
                var colour = RarityInk[i];
                var swatch = new Rect(table.x + 14f, rowY + 6f, 12f, 12f);
                Theme.Fill(swatch, colour);
                GUI.Label(new Rect(swatch.xMax + 10f, rowY, 120f, 22f), Plinko.Name((Rarity)i), new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleLeft, normal = { textColor = i == 0 ? Theme.Muted : colour } });
                // The last row, the highest rarity, is set in bold.
                GUI.Label(new Rect(table.xMax - 90f, rowY, 76f, 22f),   Plinko.RarityBoost[i] + "x", new GUIStyle(Theme.SmallRight) { fontStyle = i == Plinko.RarityBoost.Length - 1 ? FontStyle.Bold : FontStyle.Normal, normal = { textColor = i == 0 ? Theme.Muted : colour } });
                rowY += 26f;
            }
            y = table.yMax + 14f;

            GUI.Label(new Rect(x, y, w, 18f), Theme.Spaced("Your Haul"), new GUIStyle(Theme.Small) { normal = { textColor = Theme.Brass } });
            // This counts faces that paid. A ball that started a cascade adds none.
            if (_haul.Count > 0)
                GUI.Label(new Rect(x, y, w, 18f), _haul.Count + " balls", new GUIStyle(Theme.SmallRight) { normal = { textColor = Theme.Muted } });
            y += 22f;
            Theme.Hairline(new Rect(x, y, w, 1f));
            y += 12f;

            if (_haul.Count == 0)
            {
                GUI.Label(new Rect(x, y, w, 40f), _ballsLeft > 0 ? "Pick a chute and drop. Double-click to drop into it." : "Buy five balls to play.",
                    new GUIStyle(Theme.Dim) { wordWrap = true });
                return;
            }

            // Counted once per symbol, not held as a list of balls: the amounts add up and the row
            // keeps the best rarity it has seen.
            var tallies = new List<Face>();
            // Faces merge by symbol alone. The first face of a symbol seeds the row, and later
            // ones add their gold and items and can only raise its rarity.
            foreach (var face in _haul)
            {
                int found = -1;
                for (int t = 0; t < tallies.Count; t++)
                    if (tallies[t].Symbol == face.Symbol) { found = t; break; }
                if (found < 0)
                {
                    tallies.Add(face);
                    continue;
                }
                var mine = tallies[found];
                mine.Gold += face.Gold;
                mine.Items += face.Items;
                if (face.Rarity > mine.Rarity) mine.Rarity = face.Rarity;
                // The changed copy is written back, as a list element of a value type cannot be
                // changed in place.
                tallies[found] = mine;
            }
            // The best faces first, so the row that matters is never the one that is cut off.
            tallies.Sort((a, b) => Plinko.Worth(b).CompareTo(Plinko.Worth(a)));

            for (int i = 0; i < tallies.Count; i++)
            {
                // A card is drawn only if its 40 px plus gap fit above a 12 px margin. The worth
                // ordering means the cards left out are the least valuable.
                if (y + 42f > r.yMax - 12f) break;
                var face = tallies[i];
                var card = new Rect(x, y, w, 40f);
                var colour = RarityInk[(int)face.Rarity];
                bool common = face.Rarity == Rarity.Common;
                Art.DrawSurface(card, Art.Elevation.Raised, new Color(Theme.Stone.r, Theme.Stone.g, Theme.Stone.b, 0.7f),
                    new Color(colour.r, colour.g, colour.b, common ? 0.35f : 0.9f));
                if (face.Rarity >= Rarity.Rare) Art.DrawGlow(card, new Color(colour.r, colour.g, colour.b, common ? 0f : 0.22f));
                SlotArt.Draw(new Rect(card.x + 9f, card.y + 9f, 22f, 22f), face.Symbol, 1f);
                GUI.Label(new Rect(card.x + 40f, card.y, card.width - 48f, card.height), Plinko.Describe(face),
                    new GUIStyle(Theme.Body) { alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, fontStyle = common ? FontStyle.Normal : FontStyle.Bold, normal = { textColor = common ? Theme.Text : colour } });
                y += 44f;
            }
        }

        // -- Buttons ------------------------------------------------------------------------------

        private static void DrawControls(Rect r)
        {
            var purse = new Rect(r.x, r.y, r.width, 56f);
            Art.DrawPanel(purse, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.55f));
            Art.DrawPanelEdge(purse, Theme.BrassDim);

            float cy = purse.y + (purse.height - 34f) * 0.5f;
            SlotArt.Draw(new Rect(purse.x + 14f, cy + 3f, 24f, 24f), Symbol.Coin, 1f);
            // The balance turns the warning colour once it is below the price of a stake.
            GUI.Label(new Rect(purse.x + 44f, cy, 140f, 34f), _gold.ToString(), new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleLeft, normal = { textColor = _gold >= Price ? Theme.Text : Theme.Warn } });

            // The drop button keeps its fixed width at the right edge; the buy button takes what is
            // left between the balance and the drop button, within its limits.
            var drop = new Rect(purse.xMax - DropWidth - 14f, cy - 4f, DropWidth, 42f);
            // The buy button starts 140 px in and keeps 16 px clear of the drop button, capped at
            // 250 and never under 150. In a purse 700 px wide, the drop button sits at 494 and the
            // buy button gets its full 250.
            float afterDrop = Mathf.Min(BuyWidthMax, drop.x - (purse.x + 144f) - 16f);
            var buy = new Rect(purse.x + 140f, cy, Mathf.Max(BuyWidthMin, afterDrop), 34f);

            bool canBuy = _ballsLeft == 0 && !Falling && _gold >= Price;
            // canBuy is checked again on the click, so a press is ignored whenever it is false,
            // whatever the widget reports.
            if (Widgets.PlateButton(buy, "Buy " + BallsPerStake + " Balls   " + Price + " Gold", enabled: canBuy))
                if (canBuy) _pendingBuy = true;

            DrawDropButton(drop);
        }

        private static void DrawDropButton(Rect r)
        {
            bool can = _ballsLeft > 0;
            var ink = can ? Theme.BrassHi : Theme.BrassDim;
            if (can) Art.DrawGlow(new Rect(r.x - 16f, r.y - 16f, r.width + 32f, r.height + 32f), new Color(ink.r, ink.g, ink.b, 0.3f));
            Art.DrawPanel(r, can ? new Color(Theme.Brass.r * 0.45f, Theme.Brass.g * 0.34f, Theme.Brass.b * 0.14f, 1f)
                                 : new Color(Theme.Stone.r, Theme.Stone.g, Theme.Stone.b, 0.7f));
            Art.DrawPanelEdge(r, ink);
            GUI.Label(r, "DROP", new GUIStyle(Theme.Wordmark) { alignment = TextAnchor.MiddleCenter, fontSize = 20, normal = { textColor = can ? Theme.BrassHi : Theme.Muted } });
            // Held back and fired from the next tick, like the buy.
            if (GUI.Button(r, GUIContent.none, Theme.Blank) && can) _pendingDrop++;
        }

        // -- Footer -------------------------------------------------------------------------------

        // The status line, shown only while there is something to say. Cleared when the bench opens.
        private static void DrawFooter(Rect r)
        {
            if (string.IsNullOrEmpty(_status)) return;
            Art.DrawPanel(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.45f));
            GUI.Label(r, _status, new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter, fontSize = 14, normal = { textColor = Theme.Warn } });
        }
    }
}
