/*
 * Runs a marble-race betting stall as an immediate-mode GUI window tied to one NPC. Open resets
 * the panel and centres the window; Tick closes it when the player dies, walks beyond
 * CloseDistance or presses Escape, keeps the purse counts current and advances playback; Draw
 * renders everything through DrawWindow. Race takes the stake, has Marbles.Run decide the whole
 * race at once, pays any winnings straight away and keeps the returned replay. From then on Frame,
 * derived from real time since the race began, is the one clock that the course, the running
 * order, the banner and the sounds all read, until the last frame settles the result.
 */
using System;
using BRATAVIK.Shared;
using UnityEngine;
using Theme = BRATAVIK.Shared.Theme;

namespace BRATAVIK.Huskarl;

/// <summary>The marble race board. It scales to whatever screen it finds.</summary>
internal static class MarblesPanel
{
    /// <summary>
    /// The id handed to GUI.Window, which IMGUI uses to tell windows apart, so it must not match
    /// the id of any other window drawn in the same frame.
    /// </summary>
    private const int WindowId = 0x484B4D42;
    /// <summary>How long the celebration runs before the board settles.</summary>
    private const float CelebrationTime = 3.0f;

    /// <summary>The chrome around the race course: title, the results banner and
    /// the board. It does not stretch, so the course is what grows with the
    /// window.</summary>
    private const float MarqueeBlock = 130f;
    /// <summary>
    /// Resolves to 76 pixels: the banner is drawn 52 high at bannerTop and the board starts 76
    /// below it, leaving a 24-pixel gap.
    /// </summary>
    private const float BannerBlock = 204f - 128f;
    /// <summary>
    /// Height reserved for the board when the course height is worked out; DrawBoard itself takes
    /// whatever remains above the footer, never under 120.
    /// </summary>
    private const float BoardBlock = 198f;
    /// <summary>
    /// Adds up to 472: marquee, a 12 gap, banner, board, a 44 footer and 12 more. DrawWindow takes
    /// this from the inner height to size the course, so a 1040-high window gives an inner height
    /// of 1007 and a course 535 high.
    /// </summary>
    private static float ChromeHeight => MarqueeBlock + 12f + BannerBlock + BoardBlock + 44f + 12f;

    private const float ChannelHalf = 15f;
    /// <summary>
    /// Course-space radius of a marble; DrawMarble multiplies it by the scale but draws at least 16
    /// pixels across, so marbles stay visible on a small board.
    /// </summary>
    private const float MarbleRadius = 3.2f;
    /// <summary>How long the pickup burst and its caption stay over a taken charm.</summary>
    private const float PickupSeconds = 1.5f;
    /// <summary>How long a taken charm flares before it leaves the board.</summary>
    private const float FlareSeconds = 0.45f;

    /// <summary>
    /// The stall the panel is open for, cleared by Close; Tick measures the player's distance to
    /// it.
    /// </summary>
    private static HuskarlNpc _npc;
    /// <summary>
    /// Window position and size in screen pixels; Draw stores what GUI.Window returns, so a drag
    /// carries over to the next frame.
    /// </summary>
    private static Rect _window;
    /// <summary>
    /// Index of the picked marble, or -1 before any pick; Race refuses to run while it is negative.
    /// Open leaves it as it was, so a pick survives closing and reopening.
    /// </summary>
    private static int _backed = -1;
    /// <summary>
    /// Time of the last pick, read by the swell in DrawRunners. Negative infinity makes the
    /// computed age clamp straight to 1, so nothing animates before a first pick.
    /// </summary>
    private static float _pickedAt = float.NegativeInfinity;
    private static Symbol _currency = Symbol.Coin;
    /// <summary>
    /// Stake in units of _currency; kept between 1 and MaxStake(_currency) by the stake controls
    /// and clamped again in Race.
    /// </summary>
    private static int _stake = 1;
    /// <summary>
    /// Text in the stake field. Null means rebuild it from _stake on the next draw; while the field
    /// has focus it can hold text that does not parse or exceeds the limit.
    /// </summary>
    private static string _typing;
    /// <summary>
    /// Held count of each Symbol, indexed by its integer value and sized to the enum's count;
    /// RefreshPurse fills it, and the stake cells, race button and footer read it.
    /// </summary>
    private static readonly int[] _purse = new int[Enum.GetValues(typeof(Symbol)).Length];
    /// <summary>
    /// Result of the last race: the backed marble's Place (0 for first), its Payout and its Replay.
    /// Open does not clear it.
    /// </summary>
    private static RaceResult _race;
    // The marble and currency that race was run on: its result is theirs, whatever is picked since.
    private static int _raceBacked;
    private static Symbol _raceCurrency;
    /// <summary>
    /// Replay being shown, null until a race runs and again after Open; Frame and every course
    /// drawing step read it.
    /// </summary>
    private static Replay _replay;
    /// <summary>
    /// Real time at which playback began; Frame counts from here.
    /// </summary>
    private static float _raceStart;
    /// <summary>
    /// Set by Race and cleared by Open and Close; AdvanceRace does nothing while it is false, and
    /// Running needs it too.
    /// </summary>
    private static bool _racing;
    /// <summary>
    /// Whether the result has been announced; set once per race when playback reaches its last
    /// frame, and it gates the result banner.
    /// </summary>
    private static bool _settled;
    private static float _settledAt = float.NegativeInfinity;
    /// <summary>
    /// One flag per finishing place, cleared by each Race, so AdvanceRace plays each crossing's cue
    /// only once.
    /// </summary>
    private static readonly bool[] _crossed = new bool[MarbleSim.Runners];
    /// <summary>
    /// Error line for the banner; set when Race refuses, cleared by a new race or by Open. It
    /// outranks everything but the running notice.
    /// </summary>
    private static string _status;

    internal static bool IsOpen { get; private set; }
    /// <summary>
    /// Distance in world units beyond which Tick closes the panel.
    /// </summary>
    internal static float CloseDistance => 6.0f;

    /// <summary>
    /// One colour per marble, indexed by colour number just as Marbles.Names is; the marquee and
    /// banner also index it by _raceBacked.
    /// </summary>
    private static readonly Color[] Colours =
    {
        new Color(0.85f, 0.18f, 0.18f), new Color(0.93f, 0.55f, 0.13f), new Color(0.95f, 0.84f, 0.25f),
        new Color(0.42f, 0.66f, 0.24f), new Color(0.16f, 0.78f, 0.60f), new Color(0.32f, 0.63f, 0.95f),
        new Color(0.20f, 0.27f, 0.72f), new Color(0.66f, 0.34f, 0.85f), new Color(0.93f, 0.91f, 0.86f),
        new Color(0.38f, 0.40f, 0.45f),
    };

    /// <summary>The ink of each kind of charmstone.</summary>
    private static readonly Color[] CharmInk =
    {
        new Color(0.45f, 0.90f, 1.0f), new Color(0.70f, 1.0f, 0.60f), new Color(1.0f, 0.55f, 0.35f),
    };

    /// <summary>
    /// Refuses without an NPC or local player, leaving the panel closed. Otherwise clears playback,
    /// status and stake but keeps the picked marble, currency and last result, then centres the
    /// window: on a 1920 by 1080 screen that is 1280 by 1040 at (320, 20), and smaller screens keep
    /// 60 pixels of width and 40 of height spare.
    /// </summary>
    internal static void Open(HuskarlNpc npc)
    {
        if (npc == null || Player.m_localPlayer == null) { return; }
        _npc = npc;
        IsOpen = true;
        _racing = false;
        _settled = false;
        _settledAt = float.NegativeInfinity;
        _status = null;
        _replay = null;
        _stake = 1;
        Art.EnsureBuilt();
        float w = Mathf.Min(1280f, Screen.width - 60f);
        float h = Mathf.Min(1040f, Screen.height - 40f);
        _window = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
    }

    /// <summary>
    /// Stops playback and returns the cursor. The stake and any payout were settled inside Race, so
    /// closing mid-race cuts only the animation and sounds, not the outcome.
    /// </summary>
    internal static void Close()
    {
        IsOpen = false;
        _npc = null;
        _racing = false;
        PanelInput.ReturnCursorToGame();
    }

    /// <summary>
    /// Checks run in order: a missing or destroyed NPC, a missing or dead player, distance beyond
    /// CloseDistance, then Escape; any of them closes the panel and skips the rest. AdvanceRace is
    /// reached only from here, so crossing cues and the result announcement depend on Tick being
    /// called while the panel is open.
    /// </summary>
    internal static void Tick()
    {
        if (!IsOpen) { return; }
        Player player = Player.m_localPlayer;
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
        // The cursor is freed on every tick rather than once in Open, so it stays unlocked for as
        // long as the panel is open.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // The purse is recounted only between races. Race has already paid any winnings, so this
        // keeps the payout out of the stake cells and footer until the replay has finished.
        if (!Running) { RefreshPurse(player); }
        AdvanceRace();
    }

    /// <summary>
    /// Watches the race play out, so the board can say it was close before it
    /// has to say who won. A marble that reached its finish has crossed it; when
    /// none of them has any race left, the result is shown.
    /// </summary>
    private static void AdvanceRace()
    {
        if (!_racing || _replay == null) { return; }
        // Elapsed replay time in seconds, taken from the same Frame the course is drawn at, so
        // cues land on the frame where the crossing is seen.
        float now = Frame * _replay.Dt;
        // Finishers lists colours in finishing order; each place fires once, when the replay time
        // reaches that colour's FinishedAt entry. A place not yet reached is skipped rather than
        // ending the loop, so later places are still checked.
        for (int place = 0; place < _replay.Finishers.Length; place++)
        {
            if (_crossed[place]) { continue; }
            int colour = _replay.Finishers[place];
            if (now < _replay.FinishedAt[colour]) { continue; }
            _crossed[place] = true;
            // The winner's crossing calls ReelStop, other paying places (those with a multiplier)
            // call Tick, and the rest stay silent.
            if (place == 0) { Sfx.ReelStop(); }
            else if (place < Marbles.Multipliers.Length) { Sfx.Tick(); }
        }
        // Settling waits for the last frame and happens once per race, since _settled stays true
        // until the next Race.
        if (Running || _settled) { return; }
        _settled = true;
        _settledAt = Time.realtimeSinceStartup;
        // Place is the backed marble's, so a win calls Jackpot, any other payout Win and none
        // NoWin.
        if (_race.Place == 0) { Sfx.Jackpot(); }
        else if (_race.Payout > 0) { Sfx.Win(); }
        else { Sfx.NoWin(); }
    }

    /// <summary>The physics frame on screen right now.</summary>
    private static int Frame =>
        _replay == null || _replay.Frames <= 0 ? 0
            : Mathf.Clamp(Mathf.FloorToInt((Time.realtimeSinceStartup - _raceStart) / _replay.Dt), 0,
                _replay.Frames - 1);

    /// <summary>
    /// True until the last frame is on screen, so a race plays for (Frames - 1) × Dt seconds of
    /// real time. Frame uses Time.realtimeSinceStartup, unaffected by Time.timeScale, and floors
    /// elapsed time by Dt, clamped to the replay: with a Dt of 0.02, 1.5 seconds in shows frame 75.
    /// </summary>
    private static bool Running => _racing && _replay != null && Frame < _replay.Frames - 1;

    /// <summary>
    /// Infinite before a race settles, because _settledAt starts, and is reset, at negative
    /// infinity.
    /// </summary>
    private static float SinceSettled => Time.realtimeSinceStartup - _settledAt;
    /// <summary>
    /// True for CelebrationTime seconds after a race settles; the marquee pulse and banner glow
    /// read it.
    /// </summary>
    private static bool Celebrating => _settled && SinceSettled < CelebrationTime;

    /// <summary>
    /// The most of a currency this stall will take on one race: the configured
    /// gold limit, whatever the currency.
    /// </summary>
    private static int MaxStake(Symbol symbol)
    {
        // The currency's worth in gold; zero or less is treated as 1 so the division below cannot
        // divide by zero.
        int gold = Slots.GoldValue[(int)symbol];
        if (gold <= 0) { gold = 1; }
        // Integer division rounds down and the result is at least 1: with a limit of 100 gold, a
        // currency worth 25 allows 4 and one worth 300 still allows 1.
        return Mathf.Max(1, HuskarlPlugin.MaxBetGold.Value / gold);
    }

    /// <summary>
    /// Places one bet and decides its race. Every refusal (no player, a race running, no marble
    /// picked, too little currency, the stake not taken) leaves the purse untouched; only the last
    /// three set a status message.
    /// </summary>
    private static void Race()
    {
        Player player = Player.m_localPlayer;
        if (player == null || Running) { return; }
        if (_backed < 0) { _status = "Pick a marble first."; return; }
        // Clamped again here because the race uses this value, not the field's text.
        int stake = Mathf.Clamp(_stake, 1, MaxStake(_currency));
        if (_purse[(int)_currency] < stake)
        {
            _status = "You do not have " + stake + " " + Slots.Name(_currency) + ".";
            return;
        }
        // Take the stake before anything is paid out, so whatever happens to the
        // animation, no payout comes without it.
        if (!Payout.TakeOf(player, _currency, stake)) { _status = "Could not take the stake. Nothing was spent."; return; }
        RefreshPurse(player);
        // A fresh System.Random seeded from Unity's generator; everything random in the race comes
        // from this one source inside Marbles.Run.
        System.Random rng = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        // The charms are bought with the bet in gold, so a bigger stake on any
        // currency buys the same blessings as a gold one of the same value.
        int goldStaked = stake * Slots.GoldValue[(int)_currency];
        // The whole race is decided here, before any frame is shown: Run returns the placing,
        // payout and the replay to animate.
        _race = Marbles.Run(_backed, stake, rng, Gambling.WinBonus, Marbles.CharmsFor(goldStaked));
        // Snapshot so the banner and marquee keep describing this race even if the player picks
        // another marble or currency afterwards.
        _raceBacked = _backed;
        _raceCurrency = _currency;
        // Winnings are paid in the staked currency at once; the replay that follows only shows an
        // outcome already settled.
        if (_race.Payout > 0) { Payout.GiveOf(player, _currency, _race.Payout); }
        // Both get the stake's gold value, the same figure as goldStaked.
        Gambling.Raise(stake * Slots.GoldValue[(int)_currency]);
        RareDrop.Roll(player, stake * Slots.GoldValue[(int)_currency]);
        _replay = _race.Replay;
        // Playback starts now: Frame counts from this moment, crossings and settlement are reset,
        // and the status is cleared.
        _raceStart = Time.realtimeSinceStartup;
        _racing = true;
        _settled = false;
        _settledAt = float.NegativeInfinity;
        _status = null;
        for (int c = 0; c < _crossed.Length; c++) { _crossed[c] = false; }
        Sfx.Lever();
    }

    private static void RefreshPurse(Player player)
    {
        // Walks the indices 0 to the enum's count less one, casting each to Symbol, so slot i
        // holds the count for the Symbol whose value is i.
        for (int i = 0; i < _purse.Length; i++) { _purse[i] = Payout.CountOf(player, (Symbol)i); }
    }

    /// <summary>
    /// Renders the panel through GUI.Window. Any exception while drawing is handed to Safety.Failed
    /// and closes the panel, so one failure is not repeated every frame.
    /// </summary>
    internal static void Draw()
    {
        if (!IsOpen) { return; }
        try
        {
            Theme.EnsureBuilt();
            Art.EnsureBuilt();
            // Tint and background reset to white so colours left by earlier GUI code do not carry
            // into the panel.
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            // GUI.Window returns the rect after any drag, and storing it keeps the new position
            // for the next frame.
            _window = GUI.Window(WindowId, _window, DrawWindow, GUIContent.none, Theme.Blank);
        }
        catch (Exception ex)
        {
            Safety.Failed("MarblesPanel.Draw", ex);
            Close();
        }
    }

    // ---------------------------------------------------------------- the window

    private static void DrawWindow(int id)
    {
        // Window-local coordinates: GUI.Window draws its content relative to the window's own
        // corner.
        Rect full = new Rect(0f, 0f, _window.width, _window.height);
        Theme.DrawSlab(full);

        float margin = 30f;
        // Inner area: 30 pixels off each side, 15 at the top, and 33 taken from the height in all.
        Rect inner = new Rect(margin, margin * 0.5f, full.width - margin * 2f, full.height - margin * 1.1f);

        // Title
        float marqueeBottom = DrawMarquee(inner);

        // The course absorbs all the height the chrome does not use, with a floor of 200 pixels.
        float courseHeight = Mathf.Max(200f, inner.height - ChromeHeight);
        // The running order keeps a fixed 236-pixel column on the right with a 14-pixel gap, and
        // the course takes the rest of the width.
        Rect course = new Rect(inner.x, marqueeBottom, inner.width - 236f - 14f, courseHeight);
        Rect standing = new Rect(course.xMax + 14f, marqueeBottom, 236f, courseHeight);

        // DrawCourse rotates GUI.matrix; restoring it in finally keeps a rotation from leaking
        // into the later panels even if drawing throws.
        Matrix4x4 saved = GUI.matrix;
        try { DrawCourse(course); }
        finally { GUI.matrix = saved; }
        // The running order is null until some race has a replay, which makes DrawStanding show
        // its placeholder.
        DrawStanding(standing, _race.Replay != null ? Marbles.StandingAt(_race, Frame) : null);

        float bannerTop = course.yMax + 12f;
        DrawBanner(new Rect(inner.x, bannerTop, inner.width, 52f));

        // The board starts BannerBlock below the banner top, leaving room for the 52-pixel banner
        // and a gap.
        float boardTop = bannerTop + BannerBlock;
        float footerTop = inner.yMax - 44f;
        // The board fills down to 12 pixels above the footer, never under 120 pixels high.
        DrawBoard(new Rect(inner.x, boardTop, inner.width, Mathf.Max(120f, footerTop - boardTop - 12f)));
        DrawFooter(new Rect(inner.x, footerTop, inner.width, 44f));

        // The top 40 pixels of the window act as its drag handle.
        GUI.DragWindow(new Rect(0f, 0f, full.width, 40f));
    }

    private static float DrawMarquee(Rect inner)
    {
        // A 500 by 104 plaque centred across the top, 8 pixels down; with the 18 added in the
        // return below it uses exactly MarqueeBlock's 130 pixels.
        Rect r = new Rect(inner.center.x - 250f, inner.y + 8f, 500f, 104f);
        // During a winning celebration the colour swings between brass and the backed marble's
        // colour; PingPong of time × 4 completes a swing every half second.
        Color lit = Celebrating && _race.Payout > 0
            ? Color.Lerp(Theme.Brass, Colours[_raceBacked], Mathf.PingPong(Time.realtimeSinceStartup * 4f, 1f))
            : Theme.Brass;
        Art.DrawGlow(new Rect(r.x - 90f, r.y - 60f, r.width + 180f, r.height + 120f),
            new Color(lit.r, lit.g, lit.b, 0.28f));
        Art.DrawPanel(r, new Color(Theme.StoneDeep.r, Theme.StoneDeep.g, Theme.StoneDeep.b, 0.96f));
        Art.DrawPanelEdge(r, lit);
        GUI.Label(new Rect(r.x, r.y + 18f, r.width, 46f), Theme.Spaced("MARBLES"),
            new GUIStyle(Theme.Wordmark)
            {
                alignment = TextAnchor.MiddleCenter, fontSize = 34,
                normal = { textColor = Theme.BrassHi },
            });
        // The keeper's name only shows while an NPC is set.
        if (_npc != null)
        {
            Theme.Hairline(new Rect(r.center.x - 90f, r.y + 68f, 180f, 1f), 0.25f);
            GUI.Label(new Rect(r.x, r.yMax - 30f, r.width, 22f), _npc.NpcName,
                new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter });
        }
        // The y where the course begins.
        return r.yMax + 18f;
    }

    // ---------------------------------------------------------------- the course

    private static float _scale;
    /// <summary>
    /// With _scale above, the course-to-screen mapping that DrawCourse sets at the start of each
    /// draw; On and every course helper read both, so they must run after DrawCourse has set them.
    /// </summary>
    private static Vector2 _origin;

    /// <summary>
    /// Layers are painted back to front: finish band, walls, pegs, spinners, charms, marbles, then
    /// pickup captions so they sit above everything.
    /// </summary>
    private static void DrawCourse(Rect r)
    {
        Art.DrawSunken(r, new Color(0.035f, 0.04f, 0.05f, 1f));
        Art.DrawPanelEdge(r, Theme.BrassDim);
        // Before any race, and after Open clears the replay, only a hint is shown.
        if (_replay == null || _replay.Course == null)
        {
            GUI.Label(r, "Back a marble and set them off",
                new GUIStyle(Theme.Dim) { alignment = TextAnchor.MiddleCenter });
            return;
        }

        Course course = _replay.Course;
        // Drawing area inset 8 pixels at the sides and bottom and 26 at the top.
        Rect board = new Rect(r.x + 8f, r.y + 26f, r.width - 16f, r.height - 34f);
        // One scale for both axes keeps shapes in proportion; the tighter axis decides. A 700 by
        // 500 area and a course spanning 200 by 100 give min(3.5, 5) = 3.5.
        _scale = Mathf.Min(board.width / course.SpanX, board.height / course.SpanY);
        // Places the centre of the course's bounds on the centre of the drawing area.
        _origin = new Vector2(
            board.center.x - (course.MinX + course.SpanX * 0.5f) * _scale,
            board.center.y - (course.MinY + course.SpanY * 0.5f) * _scale);

        // Replay time for the spinners, so their blades sit where the physics had them on this
        // frame.
        float time = Frame * _replay.Dt;
        DrawFinishBand(course);
        DrawWalls(course);
        DrawPegs(course);
        DrawSpinners(course, time);
        DrawCharms(course);
        // Reversed standing order: the last marble is drawn first and the leader last, so the
        // leader lies on top where marbles overlap.
        int[] drawOrder = Marbles.StandingAt(_race, Frame);
        for (int i = drawOrder.Length - 1; i >= 0; i--) { DrawMarble(drawOrder[i]); }
        DrawCharmPickups(course);
    }

    /// <summary>
    /// The charm as a marble takes it: a bright blessing soaks up and fades over
    /// the first stretch, to let the charm read as taken but still there.
    /// </summary>
    private static void DrawCharmPickups(Course course)
    {
        // Needs both the course's charms and the replay's take frames; either missing draws
        // nothing, and only indices present in both arrays are shown.
        Charmstone[] charms = course?.Charms;
        if (charms == null) { return; }
        int[] takenAt = _replay?.CharmTakenAt;
        if (takenAt == null) { return; }
        for (int c = 0; c < charms.Length && c < takenAt.Length; c++)
        {
            // A negative take frame means the charm was never taken; a later one means it has not
            // been taken yet on screen.
            if (takenAt[c] < 0 || Frame < takenAt[c]) { continue; }
            float since = (Frame - takenAt[c]) * _replay.Dt;
            if (since > PickupSeconds) { continue; }
            // Progress through the pickup, 0 at the take to 1 at PickupSeconds.
            float p = since / PickupSeconds;
            Charmstone stone = charms[c];
            Color ink = CharmInk[(int)stone.Kind];
            Vector2 at = On(stone.At);
            float reach = MarbleSim.ReachOf(stone.Kind);
            // A charm with a reach grows a ring out to that reach in course units; one without
            // swells from twice its radius to eleven times it.
            float r = reach > 0f ? reach * _scale * Art.Ease.OutQuad(p) : stone.R * _scale * (2f + 9f * Art.Ease.OutQuad(p));
            // Quadratic fade: halfway through, the glow is at a quarter strength.
            float fade = (1f - p) * (1f - p);
            Art.DrawGlow(new Rect(at.x - r, at.y - r, r * 2f, r * 2f),
                new Color(ink.r, ink.g, ink.b, (reach > 0f ? 0.8f : 0.55f) * fade));
            // The ring outline is drawn only for charms with a reach, fading out over the first 55
            // percent.
            if (reach > 0f && p < 0.55f)
            {
                Theme.Outline(new Rect(at.x - r, at.y - r, r * 2f, r * 2f),
                    new Color(1f, 1f, 1f, 0.55f * (1f - p / 0.55f)), 2f);
            }
            // A caption that rises and fades where the stone was taken, naming the
            // charm and what it does.
            float rise = 16f + 42f * Art.Ease.OutQuad(p);
            // The caption holds full strength to 65 percent, then fades linearly: at 80 percent it
            // is at 1 − 0.15 / 0.35 ≈ 0.57.
            float life = p < 0.65f ? 1f : 1f - (p - 0.65f) / 0.35f;
            // 280 pixels wide and centred on the stone, whatever the stone's own size.
            Rect badge = new Rect(at.x - 140f, at.y - rise, 280f, 20f);
            Label(badge, MarbleSim.NameOf(stone.Kind), 15, FontStyle.Bold,
                new Color(ink.r, ink.g, ink.b, life));
            Label(new Rect(badge.x, badge.yMax - 2f, badge.width, 18f),
                MarbleSim.EffectOf(stone.Kind), 12, FontStyle.Normal,
                new Color(Theme.TextHi.r, Theme.TextHi.g, Theme.TextHi.b, life * 0.9f));
        }
    }

    /// <summary>A centred label with a one-pixel shadow.</summary>
    private static void Label(Rect r, string text, int size, FontStyle weight, Color ink)
    {
        // The shadow's alpha follows the ink's, so a fading caption loses its shadow at the same
        // rate.
        GUIStyle s = new GUIStyle(Theme.Small)
        {
            alignment = TextAnchor.MiddleCenter, fontSize = size, fontStyle = weight,
            normal = { textColor = new Color(0f, 0f, 0f, ink.a * 0.85f) },
        };
        // Shadow one pixel down and right, then the same style recoloured draws the text over it.
        GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, s);
        s.normal.textColor = ink;
        GUI.Label(r, text, s);
    }

    /// <summary>
    /// Course units to screen pixels: with origin (100, 50) and scale 3.5, the point (10, 20) lands
    /// at (135, 120).
    /// </summary>
    private static Vector2 On(Vec v) => new Vector2(_origin.x + v.X * _scale, _origin.y + v.Y * _scale);

    private static void DrawWalls(Course course)
    {
        Matrix4x4 saved = GUI.matrix;
        // Walls thicken with the scale but never drop below 5 pixels.
        float thickness = Mathf.Max(5f, 2.6f * _scale);
        // Only the first DrawableWalls walls are drawn, and never past the array's end.
        for (int i = 0; i < course.DrawableWalls && i < course.Walls.Length; i++)
        {
            Seg w = course.Walls[i];
            Vector2 a = On(w.A);
            Vector2 b = On(w.B);
            Vector2 mid = (a + b) * 0.5f;
            float length = Vector2.Distance(a, b);
            float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            // RotateAroundPivot composes with the current matrix, so each wall starts from the
            // saved matrix before turning about its own midpoint.
            GUI.matrix = saved;
            GUIUtility.RotateAroundPivot(angle, mid);
            // A horizontal bar of the wall's length centred on the midpoint, which the rotation
            // lays along the wall.
            Rect r = new Rect(mid.x - length * 0.5f, mid.y - thickness * 0.5f, length, thickness);
            // Drop shadow 2 pixels lower, then the dark body, then a 2-pixel brass top edge.
            Theme.Fill(new Rect(r.x, r.y + 2f, r.width, r.height), new Color(0f, 0f, 0f, 0.55f));
            Theme.Fill(r, new Color(0.20f, 0.19f, 0.22f, 1f));
            Theme.Fill(new Rect(r.x, r.y, r.width, 2f), Theme.Brass);
        }
        GUI.matrix = saved;
    }

    /// <summary>
    /// A charm is still there after a marble takes it, so the board can show it
    /// flaring as its moment passes rather than blinking out. A charm with no
    /// recorded take time keeps its resting face.
    /// </summary>
    private static void DrawCharms(Course course)
    {
        if (course.Charms == null || course.Charms.Length == 0) { return; }
        int[] takenAt = _replay?.CharmTakenAt;
        for (int i = 0; i < course.Charms.Length; i++)
        {
            Charmstone charm = course.Charms[i];
            // An untaken charm gets int.MaxValue, so the Frame comparison below never counts it as
            // taken.
            int at = takenAt != null && i < takenAt.Length && takenAt[i] >= 0 ? takenAt[i] : int.MaxValue;
            bool taken = Frame >= at;
            float since = taken ? (Frame - at) * _replay.Dt : 0f;
            // Once the flare has played out, the board goes back to showing the
            // course rather than a memory of it.
            if (taken && since > FlareSeconds) { continue; }
            Vector2 c = On(charm.At);
            float d = charm.R * 2f * _scale;
            Color ink = CharmInk[(int)charm.Kind];
            // The flare runs from 1 at the take down to 0 at FlareSeconds, and the face swells to
            // 1 + 1.6 × flare: 0.09 seconds after the take that is 0.8 and 2.28 times the size.
            float flare = taken ? 1f - since / FlareSeconds : 0f;
            float swell = 1f + flare * 1.6f;
            Rect face = new Rect(c.x - d * 0.5f * swell, c.y - d * 0.5f * swell, d * swell, d * swell);

            // A face the marble has not spent yet is what the board is telling
            // people about, so it keeps breathing even over a flare.
            float breathe = taken ? 1f : 0.55f + FlareSeconds * Art.Ease.Pulse(2.4f);
            Art.DrawGlow(new Rect(face.x - d * 0.6f, face.y - d * 0.6f,
                face.width + d * 1.2f, face.height + d * 1.2f),
                new Color(ink.r, ink.g, ink.b, (taken ? 0.6f * flare : 0.34f) * breathe));
            // A taken face fades with the flare; an untaken one stays at 0.75 plus a quarter of
            // breathe.
            float alpha = taken ? flare : 0.75f + 0.25f * breathe;
            DrawCharmMark(face, charm.Kind, new Color(ink.r, ink.g, ink.b, alpha));
        }
    }

    /// <summary>
    /// The strongest charm still acting on the race at the given frame, with its
    /// ink and how much of its strength is left.
    /// </summary>
    private static bool ActiveCharm(int frame, out Color ink, out float strength)
    {
        // Defaults for when nothing is active: white ink, no strength, and false returned.
        ink = Color.white;
        strength = 0f;
        Course course = _replay?.Course;
        int[] takenAt = _replay?.CharmTakenAt;
        if (course?.Charms == null || takenAt == null) { return false; }
        float best = 0f;
        // Among charms taken at or before frame and still within their SecondsOf span, the highest
        // BoostOf wins; a later charm with an equal boost does not replace an earlier one.
        for (int c = 0; c < course.Charms.Length && c < takenAt.Length; c++)
        {
            if (takenAt[c] < 0 || frame < takenAt[c]) { continue; }
            Charm kind = course.Charms[c].Kind;
            float since = (frame - takenAt[c]) * _replay.Dt;
            float span = MarbleSim.SecondsOf(kind);
            if (since > span) { continue; }
            float boost = MarbleSim.BoostOf(kind);
            if (boost <= best) { continue; }
            best = boost;
            ink = CharmInk[(int)kind];
            // Full strength for the opening beat, then a long fade.
            float left = 1f - since / span;
            // Example: a 3-second span, 2.5 seconds in, leaves 0.167 and a strength of about 0.5.
            strength = left > 0.33f ? 1f : left / 0.33f;
        }
        // False when no active charm has a positive boost.
        return best > 0f;
    }

    /// <summary>
    /// The face on a charm, which says what taking it means: chevrons for a
    /// quicker marble, an upward arrow for a lighter one, a tilted mark for the
    /// rest.
    /// </summary>
    private static void DrawCharmMark(Rect box, Charm kind, Color ink)
    {
        float w = box.width, h = box.height;
        // Stroke is 15 percent of the box height, at least 2 pixels.
        float stroke = Mathf.Max(2f, h * 0.15f);
        switch (kind)
        {
            case Charm.Slipstream:
                // Two chevrons side by side, 16 percent of the width either side of centre, the
                // rear one at 60 percent alpha.
                for (int i = 0; i < 2; i++)
                {
                    Chevron(new Vector2(box.center.x + w * (i == 0 ? -0.16f : 0.16f), box.center.y),
                        w * 0.34f, stroke, 0f, new Color(ink.r, ink.g, ink.b, ink.a * (i == 0 ? 0.6f : 1f)));
                }
                break;
            case Charm.Featherweight:
                // An upturned chevron above centre with a stem below it.
                Chevron(new Vector2(box.center.x, box.y + h * 0.36f), w * 0.4f, stroke, -90f, ink);
                Theme.Fill(new Rect(box.center.x - stroke * 0.5f, box.center.y, stroke, h * 0.34f),
                    new Color(ink.r, ink.g, ink.b, ink.a * 0.8f));
                break;
            default:
                // Other kinds get a bar over a stem, turned 32 degrees back about the centre; the
                // matrix is restored so the rotation goes no further.
                Matrix4x4 saved = GUI.matrix;
                GUIUtility.RotateAroundPivot(-32f, box.center);
                Theme.Fill(new Rect(box.center.x - w * 0.34f, box.y + h * 0.16f, w * 0.68f, h * 0.26f), ink);
                Theme.Fill(new Rect(box.center.x - stroke * 0.45f, box.y + h * 0.4f, stroke * 0.9f, h * 0.44f),
                    new Color(ink.r, ink.g, ink.b, ink.a * 0.85f));
                GUI.matrix = saved;
                break;
        }
    }

    /// <summary>
    /// Two bars end at the given point, each rotated 45 degrees either way plus turn, meeting in a
    /// tip: with turn 0 the bars trail off to the left and the tip points right, and −90 turns it
    /// up.
    /// </summary>
    private static void Chevron(Vector2 at, float size, float thickness, float turn, Color ink)
    {
        Matrix4x4 saved = GUI.matrix;
        for (int side = 0; side < 2; side++)
        {
            GUI.matrix = saved;
            GUIUtility.RotateAroundPivot(turn + (side == 0 ? 45f : -45f), at);
            float len = size * 0.72f;
            Theme.Fill(new Rect(at.x - len, at.y - thickness * 0.5f, len, thickness), ink);
        }
        GUI.matrix = saved;
    }

    private static void DrawPegs(Course course)
    {
        // Each peg is drawn as a square d pixels wide: a dark 2-pixel surround, the body, a light
        // top edge, a dark bottom edge and a dark slot across the middle.
        foreach (Peg peg in course.Pegs)
        {
            Vector2 c = On(peg.At);
            float d = peg.R * 2f * _scale;
            Rect r = new Rect(c.x - d * 0.5f, c.y - d * 0.5f, d, d);
            Theme.Fill(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), new Color(0f, 0f, 0f, 0.6f));
            Theme.Fill(r, new Color(0.30f, 0.31f, 0.35f, 1f));
            Theme.Fill(new Rect(r.x, r.y, r.width, 2f), new Color(0.62f, 0.64f, 0.70f, 1f));
            Theme.Fill(new Rect(r.x, r.yMax - 2f, r.width, 2f), new Color(0.12f, 0.12f, 0.14f, 1f));
            Theme.Fill(new Rect(r.center.x - d * 0.28f, r.center.y - 1f, d * 0.56f, 2f),
                new Color(0.14f, 0.14f, 0.16f, 1f));
        }
    }

    private static void DrawSpinners(Course course, float time)
    {
        Matrix4x4 saved = GUI.matrix;
        foreach (Spinner spinner in course.Spinners)
        {
            Vector2 c = On(spinner.At);
            float radius = spinner.R * _scale;
            // The spinner's angle at the replay time, so drawn blades match the simulated ones.
            float angle = MarbleSim.AngleOf(spinner, time) * Mathf.Rad2Deg;
            Art.DrawGlow(new Rect(c.x - radius * 1.3f, c.y - radius * 1.3f, radius * 2.6f, radius * 2.6f),
                new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.16f));
            // Blades are spread evenly: three blades sit 120 degrees apart.
            float step = 360f / spinner.Blades;
            // Three trailing ghosts carry the blades' direction and speed, without
            // moving any of the blades' bearing bars.
            float trail = Mathf.Sign(spinner.Speed);
            // Ghosts are drawn farthest first, each 7 degrees further behind the blade against the
            // spin, at alpha 0.10, 0.05 and about 0.033.
            for (int ghost = 3; ghost >= 1; ghost--)
            {
                for (int i = 0; i < spinner.Blades; i++)
                {
                    // Every blade starts from the saved matrix so rotations do not stack.
                    GUI.matrix = saved;
                    GUIUtility.RotateAroundPivot(angle + i * step - trail * ghost * 7f, c);
                    // A 4-pixel bar from the hub out to the radius; the rotation points it along
                    // the blade.
                    Theme.Fill(new Rect(c.x - 2f, c.y - radius, 4f, radius),
                        new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.10f / ghost));
                }
            }
            for (int i = 0; i < spinner.Blades; i++)
            {
                GUI.matrix = saved;
                GUIUtility.RotateAroundPivot(angle + i * step, c);
                // Blade width grows with the radius but stays at least 6 pixels.
                float w = Mathf.Max(6f, radius * 0.26f);
                // An outline around the bar and a top lighter than the foot,
                // to read as a lit metal rod that rolls with the spinner.
                Theme.Fill(new Rect(c.x - w * 0.5f - 2f, c.y - radius - 2f, w + 4f, radius + 4f),
                    new Color(0.06f, 0.06f, 0.07f, 1f));
                Art.DrawMetal(new Rect(c.x - w * 0.5f, c.y - radius, w, radius),
                    new Color(0.88f, 0.74f, 0.42f, 1f));
                // The leading edge a touch brighter, so the direction reads.
                Theme.Fill(new Rect(spinner.Speed > 0f ? c.x + w * 0.5f - 3f : c.x - w * 0.5f,
                    c.y - radius, 3f, radius), Theme.BrassHi);
            }
            // The hub is drawn unrotated, on top of the blades, at least 8 pixels across.
            GUI.matrix = saved;
            float hubSize = Mathf.Max(8f, radius * 0.34f);
            Theme.Fill(new Rect(c.x - hubSize * 0.5f - 2f, c.y - hubSize * 0.5f - 2f,
                hubSize + 4f, hubSize + 4f), new Color(0.06f, 0.06f, 0.07f, 1f));
            Art.DrawBall(new Rect(c.x - hubSize * 0.5f, c.y - hubSize * 0.5f, hubSize, hubSize), Theme.BrassHi);
        }
        GUI.matrix = saved;
    }

    /// <summary>A chequered band across the last stretch, marking the line.</summary>
    private static void DrawFinishBand(Course course)
    {
        // Needs at least two points on the line; otherwise no band.
        if (course.Line == null || course.Line.Length < 2) { return; }
        // The closing wall of the runway, so the line is obvious to a person.
        int i = course.Line.Length - 2;
        Vector2 a = On(course.Line[i]);
        Vector2 b = On(course.Line[i + 1]);
        Vector2 along = (b - a).normalized;
        float angle = Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg;
        // The band is 30 course units long and at least 8 pixels thick; the rect is long along y
        // before the rotation, so once turned to the segment's angle its long side crosses the
        // segment at point a.
        float length = 30f * _scale;
        float band = Mathf.Max(8f, 4f * _scale);
        Matrix4x4 saved = GUI.matrix;
        GUIUtility.RotateAroundPivot(angle, a);
        Rect r = new Rect(a.x - band * 0.5f, a.y - length * 0.5f, band, length);
        // At least four rows, otherwise as many as fit: at scale 3 the band is 90 long and 12
        // thick, giving 7 rows of about 12.9 pixels.
        int rows = Mathf.Max(4, Mathf.FloorToInt(length / band));
        float rowHeight = length / rows;
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < 2; col++)
            {
                // The two columns alternate light and dark like a chessboard.
                bool light = (row + col) % 2 == 0;
                Theme.Fill(new Rect(r.x + col * band * 0.5f, r.y + row * rowHeight, band * 0.5f, rowHeight),
                    light ? Theme.TextHi : Theme.StoneDeep);
            }
        }
        GUI.matrix = saved;
    }

    private static void DrawMarble(int colour)
    {
        // The replay is indexed by simulation slot, so the colour is mapped to its slot first.
        int slot = _race.SlotOf[colour];
        int frame = Frame;
        Vector2 c = On(_replay.PositionOf(slot, frame));
        float d = Mathf.Max(16f, MarbleRadius * 2f * _scale);
        Rect r = new Rect(c.x - d * 0.5f, c.y - d * 0.5f, d, d);
        Color ink = Colours[colour];
        // A charm is called out where it is acting, not only where it is taken:
        // a marble skimming a Slipstream reads as faster while it catches up.
        Color boostInk = Color.white;
        float boostStrength = 0f;
        // Only the backed marble shows a charm's effect.
        bool boosted = colour == _backed && ActiveCharm(frame, out boostInk, out boostStrength);
        int trail = boosted ? 9 : 4;
        // The trail samples the position every second frame back: four samples normally, nine when
        // boosted. Alpha falls as 1/i, and size shrinks 10 percent a step (5 percent when
        // boosted), so the fourth ordinary sample is 0.6 of the marble.
        for (int i = 1; i <= trail; i++)
        {
            Vector2 t = On(_replay.PositionOf(slot, frame - i * 2));
            float a = (boosted ? 0.42f : 0.24f) / i;
            float size = d * (1f - i * (boosted ? 0.05f : 0.1f));
            Color tint = boosted ? Color.Lerp(ink, boostInk, 0.75f) : ink;
            Art.DrawGlow(new Rect(t.x - size * 0.6f, t.y - size * 0.6f, size * 1.2f, size * 1.2f),
                new Color(tint.r, tint.g, tint.b, a * (boosted ? boostStrength : 1f)));
        }
        if (boosted)
        {
            float halo = d * (1.5f + 0.5f * Art.Ease.Pulse(6f));
            Art.DrawGlow(new Rect(c.x - halo * 0.5f, c.y - halo * 0.5f, halo, halo),
                new Color(boostInk.r, boostInk.g, boostInk.b, 0.55f * boostStrength));
        }
        // Shadow ball offset 2 right and 3 down.
        Art.DrawBall(new Rect(r.x + 2f, r.y + 3f, r.width, r.height), new Color(0f, 0f, 0f, 0.5f));
        if (colour == _backed)
        {
            // The backed marble's gold halo alpha swings between 0.35 and 0.6.
            float halo = 0.35f + 0.25f * Mathf.PingPong(Time.realtimeSinceStartup * 3f, 1f);
            Art.DrawGlow(new Rect(r.x - 16f, r.y - 16f, r.width + 32f, r.height + 32f),
                new Color(Theme.BrassHi.r, Theme.BrassHi.g, Theme.BrassHi.b, halo));
        }
        Art.DrawBall(r, ink);
        // Two race stripes roll round the marble with its spin, so the motion is
        // readable without any asset.
        float spin = _replay.SpinOf(slot, frame) * Mathf.Rad2Deg;
        Matrix4x4 saved = GUI.matrix;
        for (int stripe = 0; stripe < 2; stripe++)
        {
            GUI.matrix = saved;
            // Two stripes half a turn apart, rotated by the spin around the marble's centre.
            GUIUtility.RotateAroundPivot(spin + stripe * 180f, c);
            float band = d * 0.17f;
            Theme.Fill(new Rect(c.x - band * 0.5f, c.y - d * 0.34f, band, d * 0.24f),
                new Color(ink.r * 0.35f, ink.g * 0.35f, ink.b * 0.35f, 0.85f));
        }
        GUI.matrix = saved;

        // A hit flare: a warm glow and a few sparks for a moment after a crash.
        float impact = _replay.ImpactOf(slot, frame);
        // Impacts of 6 or less show nothing, and the flare reaches full at 55. An impact of 30
        // gives a flare of 0.55 and six sparks (3 + round(2.73)) of about 5.2 pixels.
        if (impact > 6f)
        {
            float flare = Mathf.Clamp01(impact / 55f);
            Art.DrawGlow(new Rect(r.x - d * 0.9f, r.y - d * 0.9f, r.width + d * 1.8f, r.height + d * 1.8f),
                new Color(1f, 0.95f, 0.72f, flare * 0.75f));
            int sparks = 3 + Mathf.RoundToInt(flare * 5f);
            for (int k = 0; k < sparks; k++)
            {
                // Sparks are spaced evenly round a circle, and the ring turns a little with the
                // marble's spin.
                float a = k * Mathf.PI * 2f / sparks + spin * 0.02f;
                float reach = d * (0.7f + flare * 0.9f);
                Vector2 s = new Vector2(c.x + Mathf.Cos(a) * reach, c.y + Mathf.Sin(a) * reach);
                float size = 3f + flare * 4f;
                Art.DrawGlow(new Rect(s.x - size, s.y - size, size * 2f, size * 2f),
                    new Color(1f, 0.92f, 0.65f, flare * 0.8f));
            }
        }
    }

    // ------------------------------------------------------------- the standing

    /// <summary>The running order beside the course, with what each paying
    /// place is worth.</summary>
    private static void DrawStanding(Rect r, int[] standing)
    {
        Art.DrawPanel(r, new Color(0.045f, 0.05f, 0.06f, 0.92f));
        Art.DrawPanelEdge(r, Theme.BrassDim);
        // Before any race with a replay there is only a placeholder.
        if (standing == null)
        {
            GUI.Label(new Rect(r.x + 16f, r.y + 16f, r.width - 32f, 40f),
                "The running order appears here once they are off.",
                new GUIStyle(Theme.Dim) { wordWrap = true });
            return;
        }

        float y = r.y + 12f;
        GUI.Label(new Rect(r.x, y, r.width, 18f), Theme.Spaced("Running Order"),
            new GUIStyle(Theme.Heading) { alignment = TextAnchor.MiddleCenter, fontSize = 11 });
        y += 22f;
        Theme.Hairline(new Rect(r.x + 12f, y, r.width - 24f, 1f), 0.4f);
        y += 8f;

        if (Running)
        {
            // Seconds left, from Marbles.TimeLimit less elapsed replay time; under 8 seconds the
            // figure turns to the warning colour.
            float left = Marbles.TimeLimit - Frame * _replay.Dt;
            GUI.Label(new Rect(r.x, y, r.width, 16f), left.ToString("0") + "s left",
                new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = left < 8f ? Theme.Warn : Theme.Muted } });
            y += 20f;
        }

        // Rows are at most 30 pixels and shrink to fit: 288 pixels left for ten marbles gives 28.8
        // each.
        float rowH = Mathf.Min(30f, (r.yMax - y - 12f) / standing.Length);
        for (int place = 0; place < standing.Length; place++)
        {
            int colour = standing[place];
            // Precedence makes this (a replay exists and the marble's finish time is not negative)
            // or Running: during a race every row is treated as finished, and afterwards a marble
            // with a negative finish time shows a dash and a faded ball.
            bool finished = _race.Replay != null && _race.Replay.FinishedAt[_race.SlotOf[colour]] >= 0f || Running;
            bool ours = colour == _backed;
            Rect row = new Rect(r.x + 8f, y, r.width - 16f, rowH);
            if (ours)
            {
                // A backed row carries a bloom of its own colour, so the eye can
                // find it coming down the order as the field crosses.
                Art.DrawGlow(row, new Color(Colours[colour].r, Colours[colour].g, Colours[colour].b, 0.28f));
            }
            Color ink = ours ? Theme.BrassHi
                : finished ? Theme.Text : new Color(Theme.Muted.r, Theme.Muted.g, Theme.Muted.b, 0.45f);
            GUI.Label(new Rect(row.x + 2f, row.y, 22f, rowH), finished ? (place + 1) + "." : "-",
                new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleRight,
                    normal = { textColor = place < Marbles.Multipliers.Length ? Theme.Brass : ink } });
            float ball = Mathf.Min(16f, rowH - 8f);
            Art.DrawBall(new Rect(row.x + 24f, row.center.y - ball * 0.5f, ball, ball),
                finished ? Colours[colour] : new Color(Colours[colour].r, Colours[colour].g, Colours[colour].b, 0.4f));
            // The name leaves 46 pixels on the right for the multiplier and clips longer names.
            GUI.Label(new Rect(row.x + 26f + ball, row.y, row.width - 30f - ball - 46f, rowH),
                Marbles.Names[colour],
                new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
                    fontStyle = ours ? FontStyle.Bold : FontStyle.Normal, normal = { textColor = ink } });
            if (place < Marbles.Multipliers.Length)
            {
                GUI.Label(new Rect(row.xMax - 46f, row.y, 42f, rowH),
                    Marbles.Multipliers[place] + "x",
                    new GUIStyle(Theme.SmallRight) { normal = { textColor = Theme.Brass } });
            }
            y += rowH;
        }
    }

    // ---------------------------------------------------------------- the banner

    private static void DrawBanner(Rect r)
    {
        // Banner priority: running notice, then any status message, then the waiting notice until
        // a race settles, then the result.
        if (Running)
        {
            Art.DrawPanel(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.5f));
            GUI.Label(r, "Running", new GUIStyle(Theme.BodyHi) { alignment = TextAnchor.MiddleCenter });
            return;
        }
        if (!string.IsNullOrEmpty(_status))
        {
            Art.DrawPanel(r, new Color(Theme.Bad.r * 0.3f, Theme.Bad.g * 0.2f, Theme.Bad.b * 0.2f, 0.7f));
            Art.DrawPanelEdge(r, Theme.Bad);
            GUI.Label(r, _status, new GUIStyle(Theme.BodyHi)
                { alignment = TextAnchor.MiddleCenter, normal = { textColor = Theme.Warn } });
            return;
        }
        if (!_settled)
        {
            Art.DrawPanel(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.5f));
            // Brightness swings between 0.55 and 1.
            float seen = 0.55f + 0.45f * Mathf.PingPong(Time.realtimeSinceStartup * 0.7f, 1f);
            Art.DrawGlow(new Rect(r.x, r.y - 14f, r.width, r.height + 28f),
                new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.1f * seen));
            GUI.Label(r, Theme.Spaced("RACE STARTING SOON"), new GUIStyle(Theme.Wordmark)
                {
                    alignment = TextAnchor.MiddleCenter, fontSize = 22,
                    normal = { textColor = Color.Lerp(Theme.Brass, Theme.BrassHi, seen) },
                });
            return;
        }
        bool won = _race.Payout > 0;
        // First place shows in bright brass, other paying places in the backed marble's colour, no
        // payout in muted grey.
        Color tone = _race.Place == 0 ? Theme.BrassHi : won ? Colours[_raceBacked] : Theme.Muted;
        if (won && Celebrating)
        {
            Art.DrawGlow(new Rect(r.x, r.y - 20f, r.width, r.height + 40f),
                new Color(tone.r, tone.g, tone.b, 0.3f * (1f - SinceSettled / CelebrationTime)));
        }
        Art.DrawPanel(r, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.75f));
        Art.DrawPanelEdge(r, new Color(tone.r, tone.g, tone.b, won ? 0.9f : 0.3f));

        // With Place 1 the line reads the marble's name followed by "came second".
        string line = Marbles.Names[_raceBacked] + " came " + Ordinal(_race.Place + 1);
        if (_race.Payout > 0) { line += "    " + _race.Payout + " " + Slots.Name(_raceCurrency); }
        GUIStyle lineStyle = new GUIStyle(Theme.Wordmark)
            { alignment = TextAnchor.MiddleCenter, fontSize = _race.Place == 0 ? 26 : 20,
              normal = { textColor = tone } };

        // The coin beside the line is the same one the marble was paid in, so the
        // eye can tell a gold win from any other at a glance.
        float icon = r.height * 0.6f;
        // The text is measured so the coin and the text centre together as one group, 14 pixels
        // apart.
        float width = lineStyle.CalcSize(new GUIContent(line)).x;
        float total = width + icon + 14f;
        float left = r.center.x - total * 0.5f;
        if (_race.Payout > 0)
        {
            SlotArt.Draw(new Rect(left, r.center.y - icon * 0.5f, icon, icon), _raceCurrency, 1f);
            GUI.Label(new Rect(left + icon + 14f, r.y, width, r.height), line, lineStyle);
            return;
        }
        // Without a payout there is no coin, and the line is centred on its own.
        GUI.Label(r, line, lineStyle);
    }

    private static string Ordinal(int place)
    {
        // Places past third use the number plus "th", so 4 gives "4th".
        return place switch { 1 => "first", 2 => "second", 3 => "third", _ => place + "th" };
    }

    // ------------------------------------------------------------------- board

    private static void DrawBoard(Rect r)
    {
        // The backed-marble column expands to fit the wider window.
        float runW = (r.width - 24f) * 0.52f;
        DrawRunners(new Rect(r.x, r.y, runW, r.height));
        DrawStake(new Rect(r.x + runW + 24f, r.y, r.width - runW - 24f, r.height));
    }

    private static void DrawRunners(Rect r)
    {
        float y = Widgets.SectionHead(r, r.y, "Your Marble");
        // Five cells a row with 4-pixel gaps; rows are 64 apart and 58 high, so marble 7 sits in
        // row 1, column 2.
        float cell = (r.width - 4f * 4f) / 5f;
        for (int i = 0; i < MarbleSim.Runners; i++)
        {
            int row = i / 5;
            int col = i % 5;
            Rect cr = new Rect(r.x + col * (cell + 4f), y + row * 64f, cell, 58f);
            bool picked = i == _backed;
            bool hot = cr.Contains(Event.current.mousePosition);
            if (picked)
            {
                Art.DrawGlow(new Rect(cr.x - 12f, cr.y - 12f, cr.width + 24f, cr.height + 24f),
                    new Color(Colours[i].r, Colours[i].g, Colours[i].b, 0.45f));
            }
            Art.DrawSurface(cr, picked ? Art.Elevation.Floating : hot ? Art.Elevation.Raised : Art.Elevation.Flat,
                picked ? new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 1f)
                    : new Color(Theme.Stone.r, Theme.Stone.g, Theme.Stone.b, hot ? 1f : 0.8f),
                picked ? Colours[i] : Theme.BrassDim);

            // The one that has just been picked swells into place, rather than
            // snapping; it eases the rest of the way over 160ms.
            float age = Mathf.Clamp01((Time.realtimeSinceStartup - _pickedAt) * 6f);
            float pop = picked ? 1f + 0.18f * Art.Ease.OutQuad(age) : 1f;
            float ball = 28f * pop;
            // Shifting by half the growth keeps the ball centred as it swells.
            Art.DrawBall(new Rect(cr.center.x - ball * 0.5f, cr.y + 6f + (28f - ball) * 0.5f, ball, ball), Colours[i]);
            GUI.Label(new Rect(cr.x, cr.yMax - 22f, cr.width, 18f), Marbles.Names[i],
                new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = picked ? Theme.TextHi : Theme.Muted } });
            // An invisible button over the whole cell, drawn after its visuals; a click changes
            // the pick only between races and only to a different marble, restarting the swell.
            if (GUI.Button(cr, GUIContent.none, Theme.Blank) && !Running && _backed != i)
            {
                _backed = i;
                _pickedAt = Time.realtimeSinceStartup;
            }
        }
    }

    private static void DrawStake(Rect r)
    {
        float y = Widgets.SectionHead(r, r.y, "Stake");
        // Seven cells for Symbol values 0 to 6, with 4-pixel gaps.
        float cell = (r.width - 6f * 4f) / 7f;
        for (int i = 0; i < 7; i++)
        {
            Symbol symbol = (Symbol)i;
            Rect cr = new Rect(r.x + i * (cell + 4f), y, cell, 46f);
            bool chosen = symbol == _currency;
            // Currencies not held draw their icon at 35 percent.
            bool held = _purse[i] > 0;
            Art.DrawPanel(cr, chosen
                ? new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 1f)
                : new Color(Theme.Stone.r, Theme.Stone.g, Theme.Stone.b, 0.8f));
            Art.DrawPanelEdge(cr, chosen ? SlotArt.Colour(symbol) : Theme.BrassDim);
            SlotArt.Draw(new Rect(cr.center.x - 13f, cr.y + 3f, 26f, 26f), symbol, held ? 1f : 0.35f);
            GUI.Label(new Rect(cr.x, cr.yMax - 18f, cr.width, 16f), _purse[i].ToString(),
                new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = held ? Theme.Text : Theme.Faint } });
            // Switching currency pulls the stake into the new currency's limit.
            if (GUI.Button(cr, GUIContent.none, Theme.Blank) && !Running)
            {
                _currency = symbol;
                _stake = Mathf.Clamp(_stake, 1, MaxStake(symbol));
            }
        }
        y += 58f;

        int maxStake = MaxStake(_currency);
        // Clamped on every draw too, so a changed limit takes effect even without a click.
        _stake = Mathf.Clamp(_stake, 1, maxStake);
        float buttonW = 46f;
        if (Widgets.PlateButton(new Rect(r.x, y, buttonW, 34f), "-") && !Running)
        { _stake = Mathf.Max(1, _stake - 1); _typing = _stake.ToString(); }
        Rect field = new Rect(r.x + buttonW + 8f, y, 110f, 34f);
        Art.DrawPanel(field, Theme.Carve);
        Art.DrawPanelEdge(field, Theme.BrassDim);
        GUIStyle box = new GUIStyle(Theme.Field)
        {
            fontSize = 20, fixedHeight = 0f,
            normal = { background = null, textColor = Theme.TextHi },
            focused = { background = null, textColor = Theme.TextHi },
            hover = { background = null, textColor = Theme.TextHi },
            active = { background = null, textColor = Theme.TextHi },
        };
        if (_typing == null) { _typing = _stake.ToString(); }
        // Naming the field lets the focus check below tell whether the player is still typing.
        GUI.SetNextControlName("huskarl.stake");
        string typed = GUI.TextField(new Rect(field.x + 10f, field.y, field.width - 20f, field.height), _typing, box);
        if (!Running && typed != _typing)
        {
            _typing = typed;
            // A number is clamped into range, an empty field means 1, and anything else leaves the
            // stake as it was. Typing 250 against a limit of 100 sets the stake to 100 while the
            // field still shows 250.
            if (int.TryParse(typed, out int staked)) { _stake = Mathf.Clamp(staked, 1, maxStake); }
            else if (typed.Length == 0) { _stake = 1; }
        }
        // Once focus leaves the field its text is rebuilt from the clamped stake, so the 250 above
        // becomes 100.
        if (GUI.GetNameOfFocusedControl() != "huskarl.stake") { _typing = _stake.ToString(); }
        if (Widgets.PlateButton(new Rect(field.xMax + 8f, y, buttonW, 34f), "+") && !Running)
        { _stake = Mathf.Min(maxStake, _stake + 1); _typing = _stake.ToString(); }
        Rect max = new Rect(field.xMax + buttonW + 16f, y, 70f, 34f);
        if (Widgets.PlateButton(max, "Max") && !Running) { _stake = maxStake; _typing = _stake.ToString(); }

        DrawRaceButton(new Rect(max.xMax + 20f, y - 4f, 190f, 42f));
        y += 54f;

        // What each finishing place pays, and the charms the stake buys.
        Rect payouts = new Rect(r.x, y, r.width, 24f);
        string[] places = { "1st", "2nd", "3rd" };
        // Third place returns the stake; the first two multipliers come from Marbles.Multipliers.
        string[] multipliers = { Marbles.Multipliers[0] + "x stake", Marbles.Multipliers[1] + "x stake", "Stake back" };
        float cellW = payouts.width / places.Length;
        for (int i = 0; i < places.Length; i++)
        {
            Rect c = new Rect(payouts.x + i * cellW, payouts.y, cellW, payouts.height);
            if (i > 0) { Theme.Hairline(new Rect(c.x - 8f, c.y + 4f, 1f, c.height - 8f), 0.3f); }
            GUI.Label(new Rect(c.x, c.y, 32f, c.height), places[i],
                new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = Theme.BrassHi } });
            GUI.Label(new Rect(c.x + 34f, c.y, c.width - 42f, c.height), multipliers[i],
                new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
                    normal = { textColor = Theme.Text } });
        }

        // Gold value of the clamped stake, which sets the charms described: 3 of a currency worth
        // 10 gold reads as 30 gold.
        int gold = Mathf.Clamp(_stake, 1, MaxStake(_currency)) * Slots.GoldValue[(int)_currency];
        GUI.Label(new Rect(payouts.x, payouts.yMax + 2f, payouts.width, 20f),
            Marbles.CharmBlurb(gold) + "  (" + gold + " gold)",
            new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
                normal = { textColor = Theme.BrassHi } });
    }

    private static void DrawRaceButton(Rect r)
    {
        bool running = Running;
        // Ready needs a picked marble and enough of the chosen currency; when not ready the edge
        // turns to the Bad colour, but a click still reaches Race, which sets the status saying
        // why.
        bool ready = _backed >= 0 && _purse[(int)_currency] >= _stake;
        Color ink = running ? Theme.BrassDim : ready ? Theme.BrassHi : Theme.Bad;
        if (!running)
        {
            // The idle glow's alpha swings between 0.18 and 0.28.
            float seen = 0.18f + 0.1f * Mathf.PingPong(Time.realtimeSinceStartup * 0.8f, 1f);
            Art.DrawGlow(new Rect(r.x - 20f, r.y - 20f, r.width + 40f, r.height + 40f),
                new Color(ink.r, ink.g, ink.b, seen));
        }
        Art.DrawPanel(r, running
            ? new Color(Theme.Stone.r, Theme.Stone.g, Theme.Stone.b, 0.8f)
            : new Color(Theme.Brass.r * 0.55f, Theme.Brass.g * 0.42f, Theme.Brass.b * 0.20f, 1f));
        Art.DrawPanelEdge(r, ink);
        Art.DrawFade(new Rect(r.x + 4f, r.y + 3f, r.width - 8f, r.height * 0.5f), new Color(1f, 1f, 1f, 0.1f), true);
        GUI.Label(r, running ? "RUNNING" : "RACE",
            new GUIStyle(Theme.Wordmark)
            {
                alignment = TextAnchor.MiddleCenter, fontSize = 24,
                normal = { textColor = running ? Theme.Muted : Theme.TextHi },
            });
        // Clicks while running are ignored here as well as in Race.
        if (GUI.Button(r, GUIContent.none, Theme.Blank) && !running) { Race(); }
    }

    private static void DrawFooter(Rect r)
    {
        Theme.Hairline(new Rect(r.x, r.y, r.width, 1f), 0.28f);
        float y = r.y + 8f;
        // The footer shows only the Coin count, labelled as gold, beside the Leave button.
        SlotArt.Draw(new Rect(r.x, y + 5f, 24f, 24f), Symbol.Coin, 1f);
        GUI.Label(new Rect(r.x + 32f, y, 220f, 34f), _purse[(int)Symbol.Coin] + " gold",
            new GUIStyle(Theme.BodyHi)
            {
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = SlotArt.Colour(Symbol.Coin) },
            });
        // Leave closes the panel just as walking away or Escape does.
        if (Widgets.PlateButton(new Rect(r.xMax - 120f, y, 110f, 34f), "Leave")) { Close(); }
    }
}
