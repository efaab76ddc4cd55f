/*
 * Lets players in a networked room place tripod stands, mount an unheld video camera on one,
 * change its height and tilt, and start, time or stop recordings on it, with a key-binding menu
 * and on-screen messages drawn through IMGUI. Spawn, delete, mount and adjust actions are raised
 * as Photon events to all players, the sender included, and stand state changes only when OnEvent
 * applies them, so every client builds and edits its stands by the same path. The static stands
 * dictionary, keyed by an id carried in each event, is the state that input handlers, network
 * handlers, LED refresh and timers all read. Update drives the per-frame work in a fixed order:
 * sync request, pending mounts, countdown, auto-stop, LEDs, then key input. Late joiners ask the
 * master client, which answers with one sync event per stand, each followed by its mount.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// IOnEventCallback lets Photon hand every received custom event to OnEvent; the instance registers
/// itself in Awake and unregisters in OnDestroy. Nearly all state is static, so the helpers and the
/// item-mode code share one copy.
/// </summary>
[BepInPlugin("com.example.cwmod", "CWMod", "0.7.1")]
public class TripodPlugin : BaseUnityPlugin, IOnEventCallback
{
    /// <summary>
    /// Static so the static helpers can log; it is assigned in Awake and is null before then.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;

    // --- Key bindings (all remappable in game) ---
    private static ConfigEntry<KeyCode> spawnKey, mountKey, deleteKey, recordKey, timerKey, remoteStopKey;
    private static ConfigEntry<KeyCode> heightUpKey, heightDownKey, tiltUpKey, tiltDownKey, settingsKey;
    /// <summary>
    /// Menu-editable bindings, in the same order as keyLabels: menuIndex indexes both arrays, so an
    /// entry added here needs its label at the same position.
    /// </summary>
    private static ConfigEntry<KeyCode>[] keyEntries;
    private static CWText[] keyLabels;
    // --- Tuning ---
    private static ConfigEntry<float> mountHeight, mountYawOffset, heightStep, tiltStep;
    // --- Timer ---
    private static ConfigEntry<int> timerSeconds, autoStopSeconds;
    // --- General ---
    private static ConfigEntry<string> languageCfg;

    /// <summary>
    /// One custom event code per message kind; OnEvent dispatches on them and checks a separate
    /// payload layout for each. Photon keeps codes from 200 up for its own events, so these stay
    /// below.
    /// </summary>
    private const byte SpawnCode = 190, DeleteCode = 191, MountCode = 192, AdjustCode = 193, RequestCode = 194, SyncCode = 195;

    // --- Stand posture ---
    private const float DefaultHeight = 1.25f;
    /// <summary>
    /// Mast-top height range in meters; BuildGeometry maps it onto leg spread, and every adjust
    /// path clamps to it.
    /// </summary>
    private const float MinHeight = 0.5f, MaxHeight = 2.0f;
    /// <summary>
    /// Tilt limit in degrees, applied in both directions, so tilt stays within -60..60.
    /// </summary>
    private const float MaxTilt = 60f;
    private const float UseRange = 3f;      // reach for using a stand
    private const float OnStandRange = 1.0f;        // camera must be within this of the stand
    private const float MountSearchRange = 2f;   // find a camera near the stand when attaching
    /// <summary>
    /// Expiry of the HUD message and next-run times for key repeat, pending-mount retries and LED
    /// checks, all on Time.unscaledTime.
    /// </summary>
    private static float messageUntil, nextRepeat, nextPendingCheck, nextLedCheck;
    private static bool syncRequested;              // asked the host for the map this session
    private static string timerStandId;             // timer bound to the stand, not a transform, so nothing dangles
    /// <summary>
    /// Countdown end on Time.unscaledTime; 0 means no countdown, which DrawCountdown and TickTimer
    /// both test.
    /// </summary>
    private static float timerEnd;
    private static string autoStopStandId;          // recording that started the auto-stop
    /// <summary>
    /// Auto-stop deadline; 0 means off. Only one auto-stop is tracked, so starting on another stand
    /// replaces the stand it watches.
    /// </summary>
    private static float autoStopAt;
    private static string lastRecStandId;           // the stand we last started recording on

    /// <summary>
    /// Every known stand, keyed by the id created by the placing player and carried in each event,
    /// so all clients use the same key. Entries whose root was destroyed are skipped by every
    /// lookup.
    /// </summary>
    private static readonly Dictionary<string, CWStand> stands = new Dictionary<string, CWStand>();
    /// <summary>
    /// Material cache shared by all stand parts, so parts must not be recolored in place; the LED
    /// gets its own copy.
    /// </summary>
    private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
    /// <summary>
    /// Mount requests whose camera was not found yet, retried by ProcessPending until they succeed
    /// or expire.
    /// </summary>
    private static readonly List<PendingMount> pending = new List<PendingMount>();
    private static string message = "";

    // --- Key binding menu ---
    internal static bool MenuOpen => menuOpen;
    /// <summary>
    /// Falls back to auto when read before Awake has bound the config entry.
    /// </summary>
    internal static string LanguageSetting => languageCfg == null ? "auto" : languageCfg.Value;
    /// <summary>
    /// rebinding only matters while menuOpen: it means the next key press becomes the binding of
    /// the row at menuIndex.
    /// </summary>
    private static bool menuOpen, rebinding;
    private static int menuIndex;
    /// <summary>
    /// Built lazily by EnsureResources; monoTried limits the OS font lookup to a single attempt
    /// even when it yields nothing.
    /// </summary>
    private static Texture2D whiteTex, dotTex;
    private static Font monoFont;
    private static bool monoTried;

    /// <summary>
    /// Binds all config entries before patching and registering for events, so key and tuning
    /// values exist before the first Update or OnEvent reads them.
    /// </summary>
    void Awake()
    {
        Log = Logger;

        spawnKey = Config.Bind("Keys", "SpawnStandKey", KeyCode.Z, "Places a tripod where you are looking");
        mountKey = Config.Bind("Keys", "MountCameraKey", KeyCode.X, "Mounts the nearby camera on the tripod / re-aims it");
        deleteKey = Config.Bind("Keys", "DeleteStandKey", KeyCode.Delete, "Removes the nearby tripod (blocked while a camera is on it)");
        recordKey = Config.Bind("Keys", "ToggleRecordKey", KeyCode.R, "Starts / stops recording on the tripod camera");
        timerKey = Config.Bind("Keys", "TimerKey", KeyCode.Y, "Starts / cancels the recording countdown");
        remoteStopKey = Config.Bind("Keys", "RemoteStopKey", KeyCode.U, "Stops a recording that is running on a tripod, from any distance");
        heightUpKey = Config.Bind("Keys", "HeightUpKey", KeyCode.PageUp, "Raises the tripod");
        heightDownKey = Config.Bind("Keys", "HeightDownKey", KeyCode.PageDown, "Lowers the tripod");
        tiltUpKey = Config.Bind("Keys", "TiltUpKey", KeyCode.Home, "Tilts the camera up");
        tiltDownKey = Config.Bind("Keys", "TiltDownKey", KeyCode.End, "Tilts the camera down");
        settingsKey = Config.Bind("Keys", "SettingsMenuKey", KeyCode.Insert, "Opens the key binding menu");
        mountHeight = Config.Bind("Mount", "MountHeightOffset", 0.16f, "Camera height above the tripod head (raise it if the camera sinks into the plate)");
        mountYawOffset = Config.Bind("Mount", "MountYawOffset", 0f, "Set to 180 if the camera faces backwards");
        heightStep = Config.Bind("Adjust", "HeightStep", 0.05f, "Height adjustment step (meters)");
        tiltStep = Config.Bind("Adjust", "TiltStep", 5f, "Tilt adjustment step (degrees)");
        // BepInEx limits accepted values to 1..60; ToggleTimer still applies Mathf.Max(1, ...)
        // when it reads the value.
        timerSeconds = Config.Bind("Timer", "TimerSeconds", 5, new ConfigDescription("Countdown length in seconds before recording starts", new AcceptableValueRange<int>(1, 60)));
        // 0 disables auto-stop; StartTripodRecording arms it only for values above zero.
        autoStopSeconds = Config.Bind("Timer", "AutoStopSeconds", 0, new ConfigDescription("Stops recordings started from the tripod after this many seconds (0 = off)", new AcceptableValueRange<int>(0, 600)));
        languageCfg = Config.Bind("General", "Language", "auto", "auto, en, tr, fr, it, de, es, ja, ko, pt, ru, zh");
        // Only these five are rebindable in the menu; the other bindings still block conflicting
        // keys in TryAssign.
        keyEntries = new[] { mountKey, recordKey, timerKey, remoteStopKey, settingsKey };
        keyLabels = new[] { CWText.ActMount, CWText.ActRecord, CWText.ActTimer, CWText.ActRemoteStop, CWText.ActMenu };

        // Attribute patches go first; a failure is logged rather than thrown so the tripod
        // features still load.
        var harmony = new Harmony("com.example.cwmod");
        try { harmony.PatchAll(); }
        catch (System.Exception e) { Log.LogWarning("[Patch] PatchAll failed: " + e.Message); }

        // Lock controls while the menu is open: no spawning or adjusting by accident.
        try
        {
            // Looked up by name, so a missing method leaves input unblocked instead of stopping
            // the plugin.
            var canTakeInput = AccessTools.Method(typeof(GlobalInputHandler), "CanTakeInput");
            if (canTakeInput != null)
                harmony.Patch(canTakeInput, postfix: new HarmonyMethod(typeof(TripodPlugin), nameof(BlockInputPostfix)));
        }
        catch (System.Exception e) { Log.LogWarning("[Patch] Input blocking not applied: " + e.Message); }

        // Without this registration OnEvent never runs, and no stand would appear even for the
        // player who placed it, since placement goes through the event.
        PhotonNetwork.AddCallbackTarget(this);
        Log.LogInfo("CWMod 0.7.1 loaded.");
    }

    /// <summary>
    /// Harmony postfix on CanTakeInput: the game computes its result, then this forces false while
    /// the menu is open, so the game's own controls are ignored too. The menu reads Input directly
    /// and is not affected.
    /// </summary>
    internal static void BlockInputPostfix(ref bool __result) { if (menuOpen) __result = false; }
    /// <summary>
    /// Pairs with AddCallbackTarget in Awake so a destroyed plugin stops receiving events.
    /// </summary>
    void OnDestroy() { PhotonNetwork.RemoveCallbackTarget(this); }

    // ---------------- Input ----------------
    void Update()
    {
        // Outside a room nothing else runs; stand objects and the stands dictionary are left as
        // they are.
        if (!PhotonNetwork.InRoom)
        {
            // A reconnect may land in a different room, so the next sync has to happen.
            syncRequested = false;
            // Drop pending timers so nothing fires after leaving the room.
            menuOpen = false;
            timerEnd = 0f;
            autoStopAt = 0f;
            lastRecStandId = null;
            return;
        }
        // Everything below needs the local player and the view camera, from which stand lookups
        // and raycasts start.
        if (Player.localPlayer == null || MainCamera.instance == null) return;

        // Background work runs every frame, even with the menu open; only the key handling below
        // is gated.
        RequestSyncIfNeeded();
        ProcessPending();
        TickTimer();
        TickAutoStop();
        UpdateLeds();
        AnimateLeds();

        // The open menu takes all key input for the frame, so stand controls cannot fire while
        // rebinding.
        if (menuOpen) { UpdateMenu(); return; }
        if (!GlobalInputHandler.CanTakeInput()) return;
        // Opening always starts on the first row and outside rebind mode.
        if (Input.GetKeyDown(settingsKey.Value)) { menuOpen = true; menuIndex = 0; rebinding = false; return; }

        // The spawn key is ignored while the item mode is active.
        if (Input.GetKeyDown(spawnKey.Value) && !TripodItemPlugin.ItemModeActive) TrySpawnStand();
        if (Input.GetKeyDown(mountKey.Value)) TryMountCamera();
        if (Input.GetKeyDown(deleteKey.Value)) TryDeleteStand();
        if (Input.GetKeyDown(recordKey.Value)) ToggleRecording();
        if (Input.GetKeyDown(timerKey.Value)) ToggleTimer();
        if (Input.GetKeyDown(remoteStopKey.Value)) RemoteStop();
        // All four adjust keys share the single nextRepeat deadline used in Repeat.
        if (Repeat(heightUpKey.Value)) Adjust(heightStep.Value, 0f);
        if (Repeat(heightDownKey.Value)) Adjust(-heightStep.Value, 0f);
        if (Repeat(tiltUpKey.Value)) Adjust(0f, tiltStep.Value);
        if (Repeat(tiltDownKey.Value)) Adjust(0f, -tiltStep.Value);
    }

    // Fires on press, then repeats while the key is held.
    private static bool Repeat(KeyCode k)
    {
        // A fresh press fires at once and arms a 0.35 s delay; holding then fires every 0.08 s, so
        // a key held for one second fires about ten times: at 0, 0.35, 0.43 and so on.
        if (Input.GetKeyDown(k)) { nextRepeat = Time.unscaledTime + 0.35f; return true; }
        if (Input.GetKey(k) && Time.unscaledTime >= nextRepeat) { nextRepeat = Time.unscaledTime + 0.08f; return true; }
        return false;
    }

    // ---------------- Key binding menu ----------------
    private static void UpdateMenu()
    {
        // While waiting for a new key, Backspace cancels and any other allowed key is assigned to
        // the selected row.
        if (rebinding)
        {
            if (Input.GetKeyDown(KeyCode.Backspace)) { rebinding = false; return; }
            // Scans every KeyCode because Input offers no call that returns which key went down
            // this frame.
            foreach (KeyCode k in System.Enum.GetValues(typeof(KeyCode)))
            {
                // Escape, Backspace and the two main mouse buttons are excluded, as is every code
                // from JoystickButton0 upward, which covers the joystick buttons.
                if (k == KeyCode.None || k == KeyCode.Escape || k == KeyCode.Backspace
                    || k == KeyCode.Mouse0 || k == KeyCode.Mouse1
                    || k >= KeyCode.JoystickButton0) continue;
                // Rebind mode ends after one attempt even when TryAssign refuses the key, so the
                // user presses Enter again to retry.
                if (Input.GetKeyDown(k)) { TryAssign(menuIndex, k); rebinding = false; break; }
            }
            return;
        }
        // The settings key also closes the menu, and the return skips navigation for that frame.
        if (Input.GetKeyDown(settingsKey.Value)) { menuOpen = false; return; }
        // Adding Length - 1 before the modulo keeps the index non-negative: with five rows, Up
        // from 0 gives 4.
        if (Input.GetKeyDown(KeyCode.UpArrow)) menuIndex = (menuIndex + keyEntries.Length - 1) % keyEntries.Length;
        if (Input.GetKeyDown(KeyCode.DownArrow)) menuIndex = (menuIndex + 1) % keyEntries.Length;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) rebinding = true;
        // Restores the row's default through TryAssign, so a default already held by another
        // binding is refused.
        if (Input.GetKeyDown(KeyCode.Backspace)) TryAssign(menuIndex, (KeyCode)keyEntries[menuIndex].DefaultValue);
    }

    /// <summary>
    /// Refuses a key any other binding holds and names the action that has it; otherwise stores it
    /// in the config entry, which the next Update reads.
    /// </summary>
    private static void TryAssign(int index, KeyCode k)
    {
        // The six bindings outside the menu are checked one by one, since they are not in
        // keyEntries.
        if (k == spawnKey.Value) { Say(string.Format(CWLang.Get(CWText.KeyInUse), CWLang.Get(CWText.ActSpawn))); return; }
        if (k == deleteKey.Value) { Say(string.Format(CWLang.Get(CWText.KeyInUse), CWLang.Get(CWText.ActDelete))); return; }
        if (k == heightUpKey.Value) { Say(string.Format(CWLang.Get(CWText.KeyInUse), CWLang.Get(CWText.ActHeightUp))); return; }
        if (k == heightDownKey.Value) { Say(string.Format(CWLang.Get(CWText.KeyInUse), CWLang.Get(CWText.ActHeightDown))); return; }
        if (k == tiltUpKey.Value) { Say(string.Format(CWLang.Get(CWText.KeyInUse), CWLang.Get(CWText.ActTiltUp))); return; }
        if (k == tiltDownKey.Value) { Say(string.Format(CWLang.Get(CWText.KeyInUse), CWLang.Get(CWText.ActTiltDown))); return; }
        // Skips the row being edited, so giving a row its own current key is accepted.
        for (int i = 0; i < keyEntries.Length; i++)
            if (i != index && keyEntries[i].Value == k) { Say(string.Format(CWLang.Get(CWText.KeyInUse), CWLang.Get(keyLabels[i]))); return; }
        keyEntries[index].Value = k;
    }

    // ---------------- HUD ----------------
    void OnGUI()
    {
        // Drawn in this order so the menu covers the countdown and the message.
        DrawMessage();
        DrawCountdown();
        if (menuOpen) DrawMenu();
    }

    /// <summary>
    /// Creates the drawing textures on first use and again if Unity has destroyed them; each draw
    /// method calls it first.
    /// </summary>
    private static void EnsureResources()
    {
        if (whiteTex == null)
        {
            // A 1x1 white texture that Fill tints through GUI.color to draw solid rectangles.
            whiteTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            whiteTex.SetPixel(0, 0, Color.white); whiteTex.Apply();
            whiteTex.hideFlags = HideFlags.HideAndDontSave;
        }
        if (dotTex == null)
        {
            // A 32x32 disc for Dot, white with alpha falling off at the rim.
            dotTex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Distance from each pixel center to the texture center (16,16); alpha is 16 -
                    // d clamped to 0..1, so pixels within radius 15 are opaque and the edge fades
                    // over one pixel: d = 15.5 gives 0.5, d = 16.2 gives 0.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f));
                    dotTex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(16f - d)));
                }
            dotTex.Apply();
            // HideAndDontSave keeps the texture out of the scene and alive across scene loads.
            dotTex.hideFlags = HideFlags.HideAndDontSave;
        }
        if (!monoTried)
        {
            monoTried = true;
            // Takes the first of these monospace fonts the OS has; on failure monoFont stays null
            // and TextStyle keeps the skin font.
            try { monoFont = Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Courier New", "Lucida Console" }, 20); }
            catch { monoFont = null; }
        }
    }

    /// <summary>
    /// Tints the white texture for this call, then restores the previous GUI.color so later drawing
    /// is unaffected.
    /// </summary>
    private static void Fill(Rect r, Color c) { var p = GUI.color; GUI.color = c; GUI.DrawTexture(r, whiteTex); GUI.color = p; }
    private static void Dot(Rect r, Color c) { var p = GUI.color; GUI.color = c; GUI.DrawTexture(r, dotTex); GUI.color = p; }

    /// <summary>
    /// Draws an L-bracket at each of the four corners: one horizontal and one vertical bar of
    /// length len and thickness th.
    /// </summary>
    private static void Corners(Rect r, float len, float th, Color c)
    {
        Fill(new Rect(r.x, r.y, len, th), c); Fill(new Rect(r.x, r.y, th, len), c);
        Fill(new Rect(r.xMax - len, r.y, len, th), c); Fill(new Rect(r.xMax - th, r.y, th, len), c);
        Fill(new Rect(r.x, r.yMax - th, len, th), c); Fill(new Rect(r.x, r.yMax - len, th, len), c);
        Fill(new Rect(r.xMax - len, r.yMax - th, len, th), c); Fill(new Rect(r.xMax - th, r.yMax - len, th, len), c);
    }

    /// <summary>
    /// Builds a new style from the label skin each call, so callers may change it without touching
    /// GUI.skin; a null font keeps the skin's font.
    /// </summary>
    private static GUIStyle TextStyle(int size, FontStyle fs, TextAnchor anchor, Color col, Font font)
    {
        var st = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = fs, alignment = anchor, wordWrap = false };
        st.normal.textColor = col;
        if (font != null) st.font = font;
        return st;
    }

    private static void DrawMessage()
    {
        // Say shows a message for three seconds; empty or expired means nothing is drawn.
        if (string.IsNullOrEmpty(message) || Time.unscaledTime > messageUntil) return;
        EnsureResources();
        var st = TextStyle(16, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white, null);
        st.wordWrap = true;
        var content = new GUIContent(message);
        // The box is at most 700 px wide, or the screen width minus 80 if smaller; text gets 40 px
        // less, and wraps beyond that. On a 1920 px screen a 300 px message gives textW 304 and a
        // 344 px box starting at x 788.
        float maxW = Mathf.Min(Screen.width - 80f, 700f);
        float textW = Mathf.Min(st.CalcSize(content).x + 4f, maxW - 40f);
        float textH = st.CalcHeight(content, textW);
        var box = new Rect((Screen.width - (textW + 40f)) * 0.5f, Screen.height * 0.16f, textW + 40f, textH + 14f);
        Fill(box, new Color(0.04f, 0.04f, 0.06f, 0.88f));
        Fill(new Rect(box.x, box.y, 4f, box.height), new Color(0.9f, 0.1f, 0.12f, 1f));
        GUI.Label(new Rect(box.x + 18f, box.y + 7f, textW, textH), message, st);
    }

    private static void DrawCountdown()
    {
        if (timerEnd <= 0f) return;
        EnsureResources();
        Color red = new Color(0.9f, 0.1f, 0.12f, 1f), white = new Color(0.95f, 0.95f, 0.95f, 1f);
        // Rounds remaining time up, so 4.2 s left shows 5 and the last second shows 1.
        int sec = Mathf.CeilToInt(Mathf.Max(0f, timerEnd - Time.unscaledTime));
        var box = new Rect((Screen.width - 380f) * 0.5f, Screen.height * 0.28f, 380f, 200f);
        Fill(box, new Color(0.04f, 0.04f, 0.06f, 0.82f));
        Corners(box, 24f, 3f, white);
        // The red dot is lit for 0.6 s of each second.
        if (Time.unscaledTime % 1f < 0.6f) Dot(new Rect(box.x + 24f, box.y + 22f, 14f, 14f), red);
        GUI.Label(new Rect(box.x + 46f, box.y + 12f, box.width - 70f, 34f), CWLang.Get(CWText.TimerLabel), TextStyle(20, FontStyle.Bold, TextAnchor.MiddleLeft, white, null));
        GUI.Label(new Rect(box.x, box.y + 44f, box.width, 140f), sec.ToString(System.Globalization.CultureInfo.InvariantCulture),
            TextStyle(110, FontStyle.Bold, TextAnchor.MiddleCenter, white, monoFont));
    }

    /// <summary>
    /// Draws the full-screen menu from menuIndex and rebinding each GUI pass; it reads that state
    /// and never changes it.
    /// </summary>
    private static void DrawMenu()
    {
        EnsureResources();
        float now = Time.unscaledTime;
        Color red = new Color(0.9f, 0.1f, 0.12f, 1f), white = new Color(0.95f, 0.95f, 0.95f, 1f);
        Color grey = new Color(0.62f, 0.64f, 0.68f, 1f), orange = new Color(1f, 0.85f, 0.3f, 1f);

        Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.55f));

        const float W = 720f, rowH = 38f, headerH = 64f, hintH = 74f, gap = 16f;
        // Total height from its parts: header, one row per rebindable key, a gap, four fixed rows,
        // the hint area and a margin. With five keys that is 64 + 190 + 16 + 152 + 74 + 12 = 508
        // px.
        float H = headerH + keyEntries.Length * rowH + gap + 4 * rowH + hintH + 12f;
        var box = new Rect((Screen.width - W) * 0.5f, (Screen.height - H) * 0.5f, W, H);
        Fill(box, new Color(0.04f, 0.04f, 0.06f, 0.95f));
        // Faint horizontal lines every 4 px across the panel.
        for (float y = box.y; y < box.yMax; y += 4f) Fill(new Rect(box.x, y, box.width, 1f), new Color(0f, 0f, 0f, 0.2f));
        Corners(box, 30f, 3f, white);
        if (now % 1.2f < 0.7f) Dot(new Rect(box.x + 26f, box.y + 24f, 16f, 16f), red);
        GUI.Label(new Rect(box.x + 50f, box.y + 16f, 90f, 32f), "REC", TextStyle(22, FontStyle.Bold, TextAnchor.MiddleLeft, red, monoFont));
        GUI.Label(new Rect(box.x, box.y + 14f, W, 36f), CWLang.Get(CWText.MenuTitle), TextStyle(26, FontStyle.Bold, TextAnchor.MiddleCenter, white, null));
        // Clock text built from seconds since startup, e.g. 3725 s gives 01:02:05.
        int sec = (int)now;
        string tc = string.Format("{0:00}:{1:00}:{2:00}", sec / 3600, (sec / 60) % 60, sec % 60);
        GUI.Label(new Rect(box.xMax - 200f, box.y + 16f, 176f, 32f), tc, TextStyle(18, FontStyle.Normal, TextAnchor.MiddleRight, grey, monoFont));
        Fill(new Rect(box.x + 24f, box.y + headerH - 6f, W - 48f, 2f), new Color(1f, 1f, 1f, 0.25f));

        for (int i = 0; i < keyEntries.Length; i++)
        {
            float y = box.y + headerH + i * rowH;
            bool sel = i == menuIndex;
            var row = new Rect(box.x + 24f, y, W - 48f, rowH - 4f);
            if (sel) { Fill(row, new Color(0.9f, 0.1f, 0.12f, 0.26f)); Fill(new Rect(row.x, row.y, 5f, row.height), red); }
            GUI.Label(new Rect(row.x + 16f, row.y, row.width - 200f, row.height), CWLang.Get(keyLabels[i]),
                TextStyle(20, sel ? FontStyle.Bold : FontStyle.Normal, TextAnchor.MiddleLeft, sel ? white : grey, null));
            bool waiting = sel && rebinding;
            // While waiting for a key, the selected row blinks an ellipsis, shown for 0.5 s of
            // every 0.8 s.
            string key = waiting ? (now % 0.8f < 0.5f ? "..." : "") : keyEntries[i].Value.ToString();
            var kst = TextStyle(18, FontStyle.Bold, TextAnchor.MiddleCenter, waiting ? red : white, monoFont);
            // Key boxes are at least 120 px wide and grow with the key name plus 40 px of padding.
            float kw = Mathf.Max(120f, kst.CalcSize(new GUIContent(key)).x + 40f);
            var keyRect = new Rect(row.xMax - kw - 8f, row.y + 3f, kw, row.height - 6f);
            Fill(keyRect, waiting ? red : (sel ? white : grey));
            Fill(new Rect(keyRect.x + 2f, keyRect.y + 2f, keyRect.width - 4f, keyRect.height - 4f), new Color(0.1f, 0.1f, 0.12f, 1f));
            GUI.Label(keyRect, key, kst);
        }

        // Fixed controls: item modifier + scroll.
        float fixedTop = box.y + headerH + keyEntries.Length * rowH + gap;
        Fill(new Rect(box.x + 24f, fixedTop - gap * 0.5f, W - 48f, 1f), new Color(1f, 1f, 1f, 0.18f));
        // These four rows only describe the item mode's modifier-plus-scroll controls; they cannot
        // be selected or rebound here.
        string hMod = TripodItemPlugin.HeightModName, tMod = TripodItemPlugin.TiltModName;
        string[] labels = { CWLang.Get(CWText.ActHeightUp), CWLang.Get(CWText.ActHeightDown), CWLang.Get(CWText.ActTiltUp), CWLang.Get(CWText.ActTiltDown) };
        string[] keys = { hMod + " + Scroll Up", hMod + " + Scroll Down", tMod + " + Scroll Up", tMod + " + Scroll Down" };
        for (int i = 0; i < 4; i++)
        {
            float y = fixedTop + i * rowH;
            var row = new Rect(box.x + 24f, y, W - 48f, rowH - 4f);
            GUI.Label(new Rect(row.x + 16f, row.y, row.width - 300f, row.height), labels[i],
                TextStyle(20, FontStyle.Normal, TextAnchor.MiddleLeft, grey, null));
            var kst = TextStyle(16, FontStyle.Bold, TextAnchor.MiddleCenter, grey, monoFont);
            float kw = Mathf.Max(120f, kst.CalcSize(new GUIContent(keys[i])).x + 40f);
            var keyRect = new Rect(row.xMax - kw - 8f, row.y + 3f, kw, row.height - 6f);
            Fill(keyRect, new Color(0.35f, 0.36f, 0.4f, 1f));
            Fill(new Rect(keyRect.x + 2f, keyRect.y + 2f, keyRect.width - 4f, keyRect.height - 4f), new Color(0.07f, 0.07f, 0.09f, 1f));
            GUI.Label(keyRect, keys[i], kst);
        }

        var hintBox = new Rect(box.x + 24f, box.yMax - hintH - 4f, W - 48f, hintH - 22f);
        Fill(hintBox, new Color(0f, 0f, 0f, 0.4f));
        // The settings key is formatted into the hint, so the hint follows any rebinding of it.
        string hint = rebinding ? CWLang.Get(CWText.PressKey) : string.Format(CWLang.Get(CWText.MenuHint), settingsKey.Value);
        var hst = TextStyle(16, FontStyle.Normal, TextAnchor.MiddleCenter, rebinding ? orange : grey, null);
        hst.wordWrap = true;
        GUI.Label(new Rect(hintBox.x + 10f, hintBox.y, hintBox.width - 20f, hintBox.height), hint, hst);
        GUI.Label(new Rect(box.xMax - 220f, box.yMax - 24f, 200f, 18f), "TRIPOD v0.7.1",
            TextStyle(12, FontStyle.Normal, TextAnchor.MiddleRight, grey, monoFont));
    }

    /// <summary>
    /// Replaces any message still showing and restarts its three-second display.
    /// </summary>
    private static void Say(string m) { message = m; messageUntil = Time.unscaledTime + 3f; }

    // ---------------- Network ----------------
    private static void Raise(byte code, object content)
    {
        // ReceiverGroup.All delivers the event to the sender too, which is how the acting player's
        // own stands change: actions raise events and OnEvent applies them. Reliable sending keeps
        // events from being dropped.
        PhotonNetwork.RaiseEvent(code, content,
            new RaiseEventOptions { Receivers = ReceiverGroup.All },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    /// <summary>
    /// Applies events from any player, including echoes of this client's own. Each payload is
    /// type-checked and a malformed one is ignored, so a bad event does not throw here.
    /// </summary>
    public void OnEvent(ExitGames.Client.Photon.EventData e)
    {
        if (e.Code == SpawnCode)
        {
            // Spawn payload: id, then x, y, z of the ground point and the stand yaw, each required
            // to be a finite float.
            if (!(e.CustomData is object[] d) || d.Length < 5 || !(d[0] is string spawnId)
                || !IsFinite(d[1]) || !IsFinite(d[2]) || !IsFinite(d[3]) || !IsFinite(d[4])) return;
            // A live stand with this id is not built again, e.g. when a sync already delivered it;
            // an entry whose objects were destroyed is rebuilt.
            if (stands.TryGetValue(spawnId, out var present) && present.root != null) return; // already have it
            var s = new CWStand { id = spawnId, pos = new Vector3((float)d[1], (float)d[2], (float)d[3]), yaw = (float)d[4], height = DefaultHeight };
            BuildGeometry(s);
            stands[s.id] = s;
            Log.LogInfo("[Stand] Tripod created: " + s.pos.ToString());
        }
        else if (e.Code == DeleteCode)
        {
            // A delete for an unknown id does nothing.
            if (e.CustomData is string delId) RemoveStand(delId);
        }
        else if (e.Code == MountCode)
        {
            if (!(e.CustomData is object[] d) || d.Length < 3 || !(d[0] is string standId)
                || !(d[1] is string camGuid) || !IsFinite(d[2])) return;
            float yaw = (float)d[2];
            // The camera may not exist on this client yet, so the mount is retried for up to 10 s
            // by ProcessPending.
            if (!TryMountNow(standId, camGuid, yaw))
                pending.Add(new PendingMount { standId = standId, guid = camGuid, yaw = yaw, until = Time.unscaledTime + 10f });
        }
        else if (e.Code == AdjustCode)
        {
            if (!(e.CustomData is object[] d) || d.Length < 3 || !(d[0] is string adjId)
                || !IsFinite(d[1]) || !IsFinite(d[2])) return;
            // Clamped again on receipt, since the values come from another client.
            ApplyAdjust(adjId, ClampHeight((float)d[1]), ClampTilt((float)d[2]));
        }
        else if (e.Code == RequestCode)
        {
            // A new player asked for the map: hand over the current state (master only).
            if (PhotonNetwork.IsMasterClient) SendStandsTo(e.Sender);
        }
        else if (e.Code == SyncCode)
        {
            // Sync payload: id, position, yaw, height, tilt, mountYaw. mountYaw is only checked to
            // be a float, not finite, because NaN there is the value UpdateHead and CameraPose
            // treat as following the stand yaw.
            if (!(e.CustomData is object[] d) || d.Length < 8 || !(d[0] is string id)
                || !IsFinite(d[1]) || !IsFinite(d[2]) || !IsFinite(d[3]) || !IsFinite(d[4])
                || !IsFinite(d[5]) || !IsFinite(d[6]) || !(d[7] is float)) return;
            // A stand already present keeps its own state; the sync does not overwrite it.
            if (stands.TryGetValue(id, out var exist) && exist.root != null) return; // already have it
            var s = new CWStand { id = id, pos = new Vector3((float)d[1], (float)d[2], (float)d[3]), yaw = (float)d[4], height = ClampHeight((float)d[5]), tilt = ClampTilt((float)d[6]), mountYaw = (float)d[7] };
            BuildGeometry(s);
            stands[id] = s;
            Log.LogInfo("[Sync] Tripod received: " + s.pos.ToString());
        }
    }

    /// <summary>
    /// True only for a boxed float that is a real number; a boxed double or int fails the type
    /// test.
    /// </summary>
    private static bool IsFinite(object o) => o is float f && !float.IsNaN(f) && !float.IsInfinity(f);

    // Asks the host for the current tripods, once per session (kicks in when you are not the host).
    private static void RequestSyncIfNeeded()
    {
        // The master already holds the map; other clients ask once per room, the flag being
        // cleared in Update when they leave.
        if (syncRequested || PhotonNetwork.IsMasterClient) return;
        syncRequested = true;
        // Sent only to the master client, whose OnEvent answers through SendStandsTo.
        PhotonNetwork.RaiseEvent(RequestCode, null,
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
            ExitGames.Client.Photon.SendOptions.SendReliable);
        Log.LogInfo("[Sync] Requested tripods from the host.");
    }

    // Sends a player the whole map: tripods first, then the camera on each one (if any).
    private static void SendStandsTo(int actor)
    {
        // Addressed to the requesting actor alone, so other players receive nothing.
        var opts = new RaiseEventOptions { TargetActors = new[] { actor } };
        foreach (var kv in stands)
        {
            var s = kv.Value;
            if (s.root == null) continue;
            PhotonNetwork.RaiseEvent(SyncCode,
                new object[] { s.id, s.pos.x, s.pos.y, s.pos.z, s.yaw, s.height, s.tilt, s.mountYaw },
                opts, ExitGames.Client.Photon.SendOptions.SendReliable);
            // Each mount event follows its stand's sync event, so the receiver normally has the
            // stand when the mount arrives; TryMountNow drops a mount for an unknown stand instead
            // of queueing it.
            var cam = FindMountedCameraNear(Head(s));
            if (cam != null)
            {
                var data = DataOf(cam);
                if (data != null)
                {
                    // NaN mountYaw means no camera was mounted through this plugin, so the stand's
                    // own yaw is sent instead.
                    float yaw = float.IsNaN(s.mountYaw) ? s.yaw : s.mountYaw;
                    PhotonNetwork.RaiseEvent(MountCode,
                        new object[] { s.id, data.m_guid.ToString(), yaw },
                        opts, ExitGames.Client.Photon.SendOptions.SendReliable);
                }
            }
        }
        Log.LogInfo("[Sync] Tripods sent to player: " + actor);
    }

    // Finds a camera already mounted around a point (used when sending a sync).
    private static VideoCamera FindMountedCameraNear(Vector3 point)
    {
        // Returns the first match, not the nearest: an unheld camera with a MountedCamera within 1
        // m of the point.
        foreach (var c in Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None))
        {
            if (c.isHeld) continue;
            if (c.GetComponent<MountedCamera>() == null) continue;
            if (Vector3.Distance(c.transform.position, point) < OnStandRange) return c;
        }
        return null;
    }

    // Retries camera attachments that could not be found at the start.
    private static void ProcessPending()
    {
        // Runs at most every 0.5 s, and not at all when the queue is empty.
        if (pending.Count == 0 || Time.unscaledTime < nextPendingCheck) return;
        nextPendingCheck = Time.unscaledTime + 0.5f;
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            var p = pending[i];
            // An entry goes when mounted, when its stand is gone (TryMountNow also returns true
            // then), or after its 10 s deadline.
            if (TryMountNow(p.standId, p.guid, p.yaw) || Time.unscaledTime > p.until) pending.RemoveAt(i);
        }
    }

    // ---------------- LED (shows whether the tripod camera is recording) ----------------
    private static void UpdateLeds()
    {
        // Recording state is sampled every 0.25 s; AnimateLeds runs every frame from the stored
        // flag.
        if (Time.unscaledTime < nextLedCheck) return;
        nextLedCheck = Time.unscaledTime + 0.25f;
        if (stands.Count == 0) return;
        // One scan of all cameras serves every stand in this pass.
        var cams = Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None);
        foreach (var kv in stands)
        {
            var s = kv.Value; if (s.root == null) continue;
            Vector3 head = Head(s);
            bool rec = false;
            foreach (var c in cams)
            {
                if (c.isHeld) continue;
                // Any unheld recording camera within 1 m of the head counts, whether or not it was
                // mounted through this plugin.
                if (Vector3.Distance(c.transform.position, head) >= OnStandRange) continue;
                if (c.recording) { rec = true; break; }
            }
            s.recording = rec;
        }
    }

    private static void AnimateLeds()
    {
        foreach (var kv in stands)
        {
            var s = kv.Value;
            if (s.root == null || s.ledMat == null) continue;
            // Lit for 0.8 s of every 1.2 s while recording, dark otherwise.
            bool blink = s.recording && (Time.unscaledTime % 1.2f) < 0.8f;
            // ledApplied holds the last state written; BuildGeometry sets it to null so a new LED
            // material is written at least once.
            if (s.ledApplied == blink) continue;
            s.ledApplied = blink;
            Color col = blink ? new Color(1f, 0.10f, 0.10f) : new Color(0.20f, 0.03f, 0.03f);
            s.ledMat.color = col;
            if (s.ledMat.HasProperty("_BaseColor")) s.ledMat.SetColor("_BaseColor", col);
            // Emission above 1 makes the lit LED brighter than its base color; the dark state
            // turns emission off.
            if (s.ledMat.HasProperty("_EmissionColor")) s.ledMat.SetColor("_EmissionColor", blink ? new Color(4f, 0.2f, 0.2f) : Color.black);
        }
    }

    // ---------------- Timer (recording countdown) ----------------
    private static void ToggleTimer()
    {
        // A second press during a countdown cancels it, whichever stand it was for.
        if (timerEnd > 0f)
        {
            timerEnd = 0f; timerStandId = null;
            Say(CWLang.Get(CWText.TimerCancelled));
            return;
        }
        string id;
        // A countdown starts only at a stand within 3 m of the view, carrying an unheld camera
        // within 1 m of its head that is idle and has film.
        var stand = NearestStand(MainCamera.instance.transform.position, UseRange, out id);
        if (stand == null) return;
        var cam = FindCameraNear(Head(stand), OnStandRange);
        if (cam == null) { Say(CWLang.Get(CWText.NoCameraOn)); return; }
        if (cam.recording) { Say(CWLang.Get(CWText.AlreadyRecording)); return; }
        if (!cam.HasFilmLeft) { Say(CWLang.Get(CWText.NoFilm)); return; }
        timerStandId = id;
        // Stored against the stand id, and at least one second long even if the config holds less.
        timerEnd = Time.unscaledTime + Mathf.Max(1, timerSeconds.Value);
    }

    private static void TickTimer()
    {
        // Fires once: the state is cleared before any check, so a failed start is not retried.
        if (timerEnd <= 0f || Time.unscaledTime < timerEnd) return;
        string id = timerStandId;
        timerEnd = 0f; timerStandId = null;
        // The stand may have been deleted during the countdown.
        if (id == null || !stands.TryGetValue(id, out var s) || s.root == null) return;
        var cam = FindCameraNear(Head(s), OnStandRange);
        if (cam == null) { Say(CWLang.Get(CWText.NoCameraOn)); return; }
        // A recording started by other means in the meantime is left running, with no message.
        if (cam.recording) return;
        if (!cam.HasFilmLeft) { Say(CWLang.Get(CWText.NoFilm)); return; }
        StartTripodRecording(cam, id);
    }

    // Starts a recording through the game's own path and remembers which stand it came from,
    // so the remote stop and the auto-stop know where to look.
    private static void StartTripodRecording(VideoCamera cam, string standId)
    {
        var data = DataOf(cam);
        Log.LogInfo("[Stand] Starting recording.");
        // Starts through the game's RecordingsHandler with the local player's view, at any
        // distance from the stand.
        RetrievableSingleton<RecordingsHandler>.Instance.StartRecording(data, Player.localPlayer.refs.view);
        lastRecStandId = standId;
        // With auto-stop off, any older deadline is cleared so it cannot stop this new recording.
        if (autoStopSeconds.Value > 0) { autoStopStandId = standId; autoStopAt = Time.unscaledTime + autoStopSeconds.Value; }
        else autoStopAt = 0f;
    }

    private static void TickAutoStop()
    {
        // One-shot like the timer: the deadline is cleared before the stand is checked.
        if (autoStopAt <= 0f || Time.unscaledTime < autoStopAt) return;
        autoStopAt = 0f;
        if (autoStopStandId == null || !stands.TryGetValue(autoStopStandId, out var s) || s.root == null) return;
        var cam = FindCameraNear(Head(s), OnStandRange);
        // If the recording has already stopped, nothing happens.
        if (cam != null && cam.recording)
        {
            Log.LogInfo("[Stand] Auto-stop.");
            RetrievableSingleton<RecordingsHandler>.Instance.StopRecording(DataOf(cam));
        }
    }

    /// <summary>
    /// First unheld, recording camera within 1 m of the point; idle cameras are ignored.
    /// </summary>
    private static VideoCamera FindRecordingCameraNear(Vector3 point)
    {
        foreach (var c in Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None))
        {
            if (c.isHeld || !c.recording) continue;
            if (Vector3.Distance(c.transform.position, point) < OnStandRange) return c;
        }
        return null;
    }

    // Stops a tripod recording from here, whatever the distance.
    private static void RemoteStop()
    {
        VideoCamera cam = null;
        // Tries the stand of the last tripod recording first, then the stand nearest the view that
        // has a recording camera, with no distance limit.
        if (lastRecStandId != null && stands.TryGetValue(lastRecStandId, out var last) && last.root != null)
            cam = FindRecordingCameraNear(Head(last));
        if (cam == null)
        {
            Vector3 p = MainCamera.instance.transform.position;
            float best = float.MaxValue;
            foreach (var kv in stands)
            {
                var s = kv.Value; if (s.root == null) continue;
                var c = FindRecordingCameraNear(Head(s)); if (c == null) continue;
                // Distance is measured to the stand's ground point, not its head.
                float d = Vector3.Distance(p, s.root.position);
                if (d < best) { best = d; cam = c; }
            }
        }
        if (cam == null) { Say(CWLang.Get(CWText.NoTripodRecording)); return; }
        Log.LogInfo("[Stand] Remote stop.");
        // Clears the auto-stop so it cannot later stop a recording started by other means on that
        // stand.
        autoStopAt = 0f;
        RetrievableSingleton<RecordingsHandler>.Instance.StopRecording(DataOf(cam));
    }

    // ---------------- Spawn the stand ----------------
    internal static bool TrySpawnStand()
    {
        Transform cam = MainCamera.instance.transform;
        // Accepts any hit within 4 m, with no slope check; PlaceFromItem adds that check.
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 4f)) { Say(CWLang.Get(CWText.LookSurface)); return false; }
        // A fresh GUID string becomes the stand id on every client, since it travels in the event.
        string id = System.Guid.NewGuid().ToString();
        var data = new object[] { id, hit.point.x, hit.point.y, hit.point.z, cam.eulerAngles.y };
        // Nothing is built here; the stand appears when this event comes back through OnEvent.
        Raise(SpawnCode, data);
        return true;
    }

    // ---------------- Build the geometry (network-safe: no custom shaders) ----------------
    private static Material GetMat(Color c, float metallic, float smooth)
    {
        // Key from RGB hex plus both values to two decimals, e.g. white with 0 and 0.15 gives
        // FFFFFF_0.00_0.15; alpha is not part of the key.
        string key = ColorUtility.ToHtmlStringRGB(c) + "_" + metallic.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                     + "_" + smooth.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // A cached material that Unity destroyed compares equal to null and is replaced.
        if (mats.TryGetValue(key, out Material m) && m != null) return m;
        // Prefers the URP lit shader and falls back to the built-in Standard shader; with neither,
        // null is returned and Shape leaves the primitive's default material.
        Shader sh = Shader.Find("Universal Render Pipeline/Lit");
        if (sh == null) sh = Shader.Find("Standard");
        if (sh == null) return null;
        m = new Material(sh);
        m.color = c;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        // Each property is set only if the shader has it: _Smoothness belongs to the URP shader,
        // _Glossiness to Standard.
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
        mats[key] = m;
        return m;
    }

    /// <summary>
    /// Creates a primitive under parent with local position and scale, strips its collider unless
    /// keepCollider, and applies the cached material.
    /// </summary>
    private static GameObject Shape(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Color color, float metallic, float smooth, bool keepCollider)
    {
        var go = GameObject.CreatePrimitive(type);
        // worldPositionStays false makes the following local values relative to the stand.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = localScale;
        if (!keepCollider)
        {
            var c = go.GetComponent<Collider>();
            // Object.Destroy takes effect at the end of the frame, so the collider still exists
            // until then.
            if (c != null) Object.Destroy(c);
        }
        var mat = GetMat(color, metallic, smooth);
        if (mat != null) go.GetComponent<Renderer>().sharedMaterial = mat;
        return go;
    }

    /// <summary>
    /// Uses the cylinder primitive, 2 units tall and 1 wide: y scale len * 0.5 gives length len, x
    /// and z give the diameter. From (0,1,0) to (0,0,0) that is y scale 0.5 centered at (0,0.5,0).
    /// </summary>
    private static void Segment(Transform parent, Vector3 from, Vector3 to, float thickness, Color color, float metallic, float smooth)
    {
        Vector3 dir = to - from;
        float len = dir.magnitude;
        var go = Shape(PrimitiveType.Cylinder, parent, (from + to) * 0.5f, new Vector3(thickness, len * 0.5f, thickness), color, metallic, smooth, false);
        go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
    }

    /// <summary>
    /// A thin disc, 0.04 units thick after scaling, turned so its flat faces lie across the given
    /// axis.
    /// </summary>
    private static void Collar(Transform parent, Vector3 pos, Vector3 axis, float diameter, Color color)
    {
        var go = Shape(PrimitiveType.Cylinder, parent, pos, new Vector3(diameter, 0.02f, diameter), color, 0f, 0.15f, false);
        go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis);
    }

    // Root is the ground contact point (placement, culling). The head pivot sits on top of the mast.
    private static void BuildGeometry(CWStand s)
    {
        // Every part goes under one new root, so destroying the root removes the whole stand; runs
        // on spawn, on sync and on each height change.
        var rootGo = new GameObject("CWMod_Tripod");
        rootGo.transform.SetPositionAndRotation(s.pos, Quaternion.Euler(0f, s.yaw, 0f));
        Transform t = rootGo.transform;
        s.root = t;

        Color metal = new Color(0.62f, 0.64f, 0.67f), rubber = new Color(0.09f, 0.09f, 0.10f);
        Color blackMetal = new Color(0.04f, 0.04f, 0.04f), redM = new Color(0.95f, 0.45f, 0.10f);
        Color green = new Color(0.55f, 0.9f, 0.6f);

        float h = s.height;
        // Normalized height: 0 at 0.5 m, 1 at 2 m. At the default 1.25 m lift is 0.5, spread 0.56
        // m and topY 1.05.
        float lift = Mathf.InverseLerp(MinHeight, MaxHeight, h);
        float spread = Mathf.Lerp(0.42f, 0.70f, lift);           // leg spread grows with the height
        float topY = h - 0.20f;                                    // top knob height

        // --- Three legs, each running from under the knob down to a foot on the ground.
        var tops = new Vector3[3]; var ends = new Vector3[3];
        for (int i = 0; i < 3; i++)
        {
            // Legs at 90, 210 and 330 degrees in the root's plane; the first points along local
            // +Z.
            float a = (90f + i * 120f) * Mathf.Deg2Rad;
            var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            var topP = new Vector3(0f, topY, 0f) + dir * 0.07f;    // under the knob
            var endP = dir * spread + new Vector3(0f, 0.03f, 0f);   // foot on the ground
            tops[i] = topP; ends[i] = endP;
            var legDir = endP - topP;
            // Each leg is split at 36% and 68% of its length into three rods.
            var elbow = Vector3.Lerp(topP, endP, 0.36f);
            var foot = Vector3.Lerp(topP, endP, 0.68f);
            // Three sections that get thinner towards the ground.
            Segment(t, topP, elbow, 0.046f, rubber, 0.30f, 0.4f);   // upper segment
            Segment(t, elbow, foot, 0.036f, metal, 0.85f, 0.65f);       // middle segment
            Segment(t, foot, endP, 0.027f, metal, 0.85f, 0.65f);       // foot, the thinnest
            // Collars at the joints and the foot.
            Collar(t, elbow, legDir, 0.058f, blackMetal);
            Collar(t, foot, legDir, 0.046f, blackMetal);
            // Foot cap and ball sit at the leg end, aligned with the leg.
            Shape(PrimitiveType.Cylinder, t, endP, new Vector3(0.05f, 0.025f, 0.05f), blackMetal, 0f, 0.15f, false).transform.localRotation = Quaternion.FromToRotation(Vector3.up, legDir);
            Shape(PrimitiveType.Sphere, t, endP - legDir.normalized * 0.02f, new Vector3(0.05f, 0.05f, 0.05f), blackMetal, 0f, 0.15f, false);
            // Hinge block at the top of the leg, facing outward.
            Shape(PrimitiveType.Cube, t, topP, new Vector3(0.07f, 0.07f, 0.07f), metal, 0.8f, 0.6f, false).transform.localRotation = Quaternion.Euler(0f, 90f - i * 120f, 0f);
        }
        // Brace triangle between the legs.
        var plates = new Vector3[3];
        // Brace corners at each leg's midpoint; (i + 1) % 3 joins the last corner back to the
        // first.
        for (int i = 0; i < 3; i++) plates[i] = Vector3.Lerp(tops[i], ends[i], 0.5f);
        for (int i = 0; i < 3; i++) Segment(t, plates[i], plates[(i + 1) % 3], 0.016f, rubber, 0.30f, 0.4f);

        // --- Head column with the crank, at the join of the three legs.
        Shape(PrimitiveType.Cylinder, t, new Vector3(0f, topY, 0f), new Vector3(0.20f, 0.03f, 0.20f), rubber, 0.30f, 0.4f, false);
        // Mast from the knob up to 0.11 below h, just under the head pivot at h.
        Segment(t, new Vector3(0f, topY, 0f), new Vector3(0f, h - 0.11f, 0f), 0.055f, metal, 0.85f, 0.65f);
        Shape(PrimitiveType.Cylinder, t, new Vector3(0.13f, topY + 0.01f, 0.02f), new Vector3(0.022f, 0.04f, 0.022f), redM, 0.2f, 0.5f, false).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        Shape(PrimitiveType.Sphere, t, new Vector3(0.18f, topY + 0.01f, 0.02f), new Vector3(0.05f, 0.05f, 0.05f), redM, 0.2f, 0.5f, false);
        Shape(PrimitiveType.Cylinder, t, new Vector3(0f, h - 0.125f, 0f), new Vector3(0.15f, 0.025f, 0.15f), rubber, 0.30f, 0.4f, false);

        // --- Pivot: the head turns and tilts as one transform (see UpdateHead).
        var headGo = new GameObject("Head"); headGo.transform.SetParent(t, false); headGo.transform.localPosition = new Vector3(0f, h, 0f);
        // A child of the root at local height h, so destroying the root removes it too; UpdateHead
        // sets its world rotation.
        Transform head = headGo.transform; s.head = head;

        // --- Pivot head.
        Shape(PrimitiveType.Cylinder, head, new Vector3(0f, -0.06f, 0f), new Vector3(0.12f, 0.04f, 0.12f), rubber, 0.30f, 0.4f, false);
        // The plate is the only head part a player collides with.
        Shape(PrimitiveType.Cube, head, new Vector3(0f, -0.01f, 0f), new Vector3(0.30f, 0.02f, 0.30f), rubber, 0.30f, 0.4f, true);
        // Red edge segments, one box per side.
        Shape(PrimitiveType.Cube, head, new Vector3(0.145f, 0.004f, 0f), new Vector3(0.012f, 0.02f, 0.30f), redM, 0.2f, 0.5f, false);
        Shape(PrimitiveType.Cube, head, new Vector3(-0.145f, 0.004f, 0f), new Vector3(0.012f, 0.02f, 0.30f), redM, 0.2f, 0.5f, false);
        Shape(PrimitiveType.Cube, head, new Vector3(0f, 0.004f, 0.145f), new Vector3(0.30f, 0.02f, 0.012f), redM, 0.2f, 0.5f, false);
        Shape(PrimitiveType.Cube, head, new Vector3(0f, 0.004f, -0.145f), new Vector3(0.30f, 0.02f, 0.012f), redM, 0.2f, 0.5f, false);
        // Small knob on the side of the head.
        Shape(PrimitiveType.Cylinder, head, new Vector3(0.08f, -0.06f, 0f), new Vector3(0.02f, 0.03f, 0.02f), redM, 0.2f, 0.5f, false).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        Shape(PrimitiveType.Sphere, head, new Vector3(0.115f, -0.06f, 0f), new Vector3(0.045f, 0.045f, 0.045f), redM, 0.2f, 0.5f, false);
        // Small green disc next to the LED.
        Shape(PrimitiveType.Cylinder, head, new Vector3(0f, -0.055f, 0.062f), new Vector3(0.03f, 0.006f, 0.03f), green, 0f, 0.8f, false).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        // The one functional LED, recolored at runtime.
        var led = Shape(PrimitiveType.Sphere, head, new Vector3(-0.055f, -0.05f, 0.064f), new Vector3(0.024f, 0.024f, 0.024f), new Color(0.2f, 0.03f, 0.03f), 0f, 0.9f, false).GetComponent<Renderer>();
        if (s.ledMat != null) Object.Destroy(s.ledMat); // the material of the geometry this rebuild replaces
        s.ledMat = null;
        if (led != null && led.sharedMaterial != null)
        {
            // The LED gets its own copy of the cached material, so blinking it does not recolor
            // other parts or stands sharing that entry; _EMISSION is enabled so the emission color
            // set in AnimateLeds shows.
            var m = new Material(led.sharedMaterial);
            m.EnableKeyword("_EMISSION");
            led.sharedMaterial = m;
            s.ledMat = m;
        }
        // null forces AnimateLeds to write a color into the new material on its next pass.
        s.ledApplied = null;
        // Handle coming off the back of the head.
        var armRoot = new Vector3(0.03f, -0.06f, -0.05f);
        var armTip = new Vector3(0.03f, -0.15f, -0.40f);
        Segment(head, armRoot, armTip, 0.018f, rubber, 0.30f, 0.4f);
        Segment(head, Vector3.Lerp(armRoot, armTip, 0.45f), armTip, 0.032f, blackMetal, 0f, 0.15f); // grip
        Shape(PrimitiveType.Sphere, head, armTip, new Vector3(0.04f, 0.04f, 0.04f), blackMetal, 0f, 0.15f, false);

        // Applies the stored tilt and yaw to the new head.
        UpdateHead(s);
    }

    private static void UpdateHead(CWStand s)
    {
        if (s.head == null) return;
        float yaw = float.IsNaN(s.mountYaw) ? s.yaw : s.mountYaw; // before the camera is mounted: matches the stand
        // World rotation, so the root's yaw does not add to it; Unity pitches down for positive X,
        // so -tilt makes positive tilt look upward.
        s.head.rotation = Quaternion.Euler(-s.tilt, yaw, 0f);
    }

    private static void RemoveStand(string id)
    {
        // Unknown ids are ignored, so a repeated delete does nothing.
        if (stands.TryGetValue(id, out var s))
        {
            if (s.root != null) Object.Destroy(s.root.gameObject);
            // The LED material is a separate copy the hierarchy does not destroy, so it is
            // destroyed here; cached shared materials stay.
            if (s.ledMat != null) Object.Destroy(s.ledMat);
            stands.Remove(id);
            Log.LogInfo("[Stand] Tripod removed.");
        }
    }

    /// <summary>
    /// World position of the mast top from root and height, so it does not depend on the head
    /// transform.
    /// </summary>
    private static Vector3 Head(CWStand s) => s.root.TransformPoint(0f, s.height, 0f);

    private static void CameraPose(CWStand s, out Vector3 pos, out Quaternion rot)
    {
        float yaw = float.IsNaN(s.mountYaw) ? s.yaw : s.mountYaw;
        // The camera sits mountHeight along the head's tilted up axis, so with tilt it stays on
        // the plate's normal rather than straight above.
        pos = Head(s) + s.head.up * mountHeight.Value;
        // Same tilt and yaw as the head plus mountYawOffset; tilt 10, yaw 90 and offset 180 give
        // Euler(-10, 270, 0).
        rot = Quaternion.Euler(-s.tilt, yaw + mountYawOffset.Value, 0f);
    }

    // ---------------- Helpers ----------------
    internal static bool IsNearStand(Vector3 p, float range)
    {
        foreach (var kv in stands)
        {
            var s = kv.Value; if (s.root == null) continue;
            // Measured to the head, unlike NearestStand, which measures to the ground point.
            if (Vector3.Distance(p, Head(s)) < range) return true;
        }
        return false;
    }

    private static CWStand NearestStand(Vector3 p, float range, out string id)
    {
        // bd starts at range with a strict test, so a stand exactly at range is not found; with no
        // match both id and the result stay null.
        id = null; CWStand best = null; float bd = range;
        foreach (var kv in stands)
        {
            var s = kv.Value; if (s.root == null) continue;
            float d = Vector3.Distance(p, s.root.position);
            if (d < bd) { bd = d; best = s; id = kv.Key; }
        }
        return best;
    }

    // Nearest camera around a point that nobody is holding.
    private static VideoCamera FindCameraNear(Vector3 point, float range)
    {
        // Nearest unheld camera strictly inside range, or null.
        VideoCamera best = null; float bd = range;
        foreach (var c in Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None))
        {
            if (c.isHeld) continue;
            float d = Vector3.Distance(c.transform.position, point);
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }

    private static ItemInstanceData DataOf(VideoCamera c)
    {
        // Reads the private instance data field by reflection on each call.
        return (ItemInstanceData)AccessTools.Field(typeof(VideoCamera), "m_instanceData").GetValue(c);
    }

    // ---------------- Height and tilt adjust ----------------
    private static void Adjust(float dh, float dt)
    {
        string id;
        var s = NearestStand(MainCamera.instance.transform.position, UseRange, out id);
        if (s == null) return;
        // Clamped locally so a press at a limit changes nothing: at 2.0 m, Height Up gives 2.0
        // again and the return below skips both event and message.
        float nh = Mathf.Clamp(s.height + dh, MinHeight, MaxHeight);
        float nt = Mathf.Clamp(s.tilt + dt, -MaxTilt, MaxTilt);
        if (Mathf.Approximately(nh, s.height) && Mathf.Approximately(nt, s.tilt)) return;
        // The change is applied when this event comes back; the message below appears at once.
        Raise(AdjustCode, new object[] { id, nh, nt });
        Say(CWLang.Get(CWText.Height) + ": " + nh.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            + " m    " + CWLang.Get(CWText.Tilt) + ": " + nt.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "°");
    }

    private static void ApplyAdjust(string id, float h, float t)
    {
        if (!stands.TryGetValue(id, out var s) || s.root == null) return;
        // Taken from the old height before it is overwritten, because mounted cameras still sit at
        // the old head.
        Vector3 head = Head(s);
        bool heightChanged = !Mathf.Approximately(h, s.height);
        s.height = h; s.tilt = t;
        // Attached cameras: found before the rebuild since it deletes the head unit.
        var mounted = new List<MountedCamera>();
        foreach (var c in Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None))
        {
            if (c.isHeld) continue;
            var mc = c.GetComponent<MountedCamera>();
            if (mc == null) continue;
            if (Vector3.Distance(c.transform.position, head) < OnStandRange) mounted.Add(mc);
        }
        // Height changed the leg geometry, so everything is rebuilt.
        // Tilt alone goes through the head's rotation (see UpdateHead).
        if (heightChanged)
        {
            // The old stand is destroyed whole and rebuilt; BuildGeometry also destroys the old
            // LED material.
            Object.Destroy(s.root.gameObject);
            BuildGeometry(s);
        }
        else UpdateHead(s);
        // Every camera found near the old head is moved to the pose of the rebuilt or re-tilted
        // head.
        foreach (var mc in mounted)
        {
            CameraPose(s, out var cp, out var cr);
            mc.Set(cp, cr);
        }
    }

    // ---------------- Attach the camera ----------------
    private static void TryMountCamera()
    {
        Transform cam = MainCamera.instance.transform;
        string id;
        var stand = NearestStand(cam.position, UseRange, out id);
        if (stand == null) { Say(CWLang.Get(CWText.NoStand)); return; }
        // Searches 2 m around the head, wider than the 1 m used once a camera is on the stand.
        var vc = FindCameraNear(Head(stand), MountSearchRange);
        if (vc == null) { Say(CWLang.Get(CWText.NoCameraNear)); return; }
        var data = DataOf(vc);
        // With no instance data the guid is empty, and receivers fall back to the camera nearest
        // the head.
        string guid = data == null ? "" : data.m_guid.ToString();
        // The player's view yaw becomes the mount yaw on every client.
        Raise(MountCode, new object[] { id, guid, cam.eulerAngles.y });
    }

    // Returns false when the camera (or the stand) is not in the scene yet, so the request can be retried.
    private static bool TryMountNow(string standId, string camGuid, float yaw)
    {
        // Returns true so retries stop: a stand that does not exist here cannot be mounted to.
        if (!stands.TryGetValue(standId, out var stand) || stand.root == null) return true; // no stand, no point waiting

        VideoCamera vc = null;
        // Matches by instance guid first, so every client picks the same camera.
        foreach (var c in Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None))
        {
            if (c.isHeld) continue;
            var d = DataOf(c);
            if (d != null && d.m_guid.ToString() == camGuid) { vc = c; break; }
        }
        // If no guid matches, the nearest unheld camera within 2 m of the head is used.
        if (vc == null) vc = FindCameraNear(Head(stand), MountSearchRange); // fallback by position
        if (vc == null) return false;

        stand.mountYaw = yaw;
        UpdateHead(stand);
        CameraPose(stand, out Vector3 pos, out Quaternion rot);

        var mount = vc.GetComponent<MountedCamera>();
        // The component is added once and reused by later mounts and adjusts.
        if (mount == null) mount = vc.gameObject.AddComponent<MountedCamera>();
        mount.Set(pos, rot);
        Log.LogInfo("[Stand] Camera mounted.");
        return true;
    }

    // ---------------- Remove the stand ----------------
    private static void TryDeleteStand()
    {
        string id;
        if (NearestStand(MainCamera.instance.transform.position, UseRange, out id) == null) return;
        // The item is handed back only when the delete event was raised, meaning no camera was on
        // the stand.
        if (CollectStand(id)) TripodItemPlugin.GiveItemBack();
    }

    // ---------------- Recording ----------------
    private static void ToggleRecording()
    {
        string id;
        var stand = NearestStand(MainCamera.instance.transform.position, UseRange, out id);
        if (stand == null) return;
        var cam = FindCameraNear(Head(stand), OnStandRange);
        if (cam == null) { Say(CWLang.Get(CWText.NoCameraOn)); return; }
        var data = DataOf(cam);
        var handler = RetrievableSingleton<RecordingsHandler>.Instance;
        // A recording camera on the nearest stand is stopped and its auto-stop cleared; otherwise
        // recording starts if there is film.
        if (cam.recording)
        {
            Log.LogInfo("[Stand] Stopping recording.");
            autoStopAt = 0f;
            handler.StopRecording(data);
            return;
        }
        if (cam.HasFilmLeft)
        {
            // A manual start cancels any pending countdown so it cannot fire later.
            timerEnd = 0f; timerStandId = null;
            StartTripodRecording(cam, id);
            return;
        }
        Say(CWLang.Get(CWText.NoFilm));
    }

    // ---------------- Access for the item mode ----------------
    internal static bool GetStandPose(string id, out float height, out float tilt)
    {
        height = 0f; tilt = 0f;
        // The outputs stay zero when the stand is unknown or destroyed.
        if (!stands.TryGetValue(id, out var s) || s == null || s.root == null) return false;
        height = s.height;
        tilt = s.tilt;
        return true;
    }

    internal static void SendAdjust(string id, float height, float tilt)
    {
        // Clamped before sending, and again on receipt in OnEvent.
        height = Mathf.Clamp(height, MinHeight, MaxHeight);
        tilt = Mathf.Clamp(tilt, -MaxTilt, MaxTilt);
        Raise(AdjustCode, new object[] { id, height, tilt });
    }

    internal static float ClampHeight(float h) => Mathf.Clamp(h, MinHeight, MaxHeight);

    internal static float ClampTilt(float t) => Mathf.Clamp(t, -MaxTilt, MaxTilt);

    // Nearest surface in view that is not a player or an item; true only when it is flat enough to stand on.
    internal static bool TryGetPlacePoint(out RaycastHit best)
    {
        best = default(RaycastHit);
        if (MainCamera.instance == null) return false;
        Transform cam = MainCamera.instance.transform;
        // Triggers are ignored; the cast reaches 4 m.
        var hits = Physics.RaycastAll(cam.position, cam.forward, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so they are sorted nearest first.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            var col = hit.collider;
            if (col == null) continue;
            // Players and items are looked through; the first other surface decides.
            if (col.GetComponentInParent<Player>() != null) continue;
            if (col.GetComponentInParent<ItemInstance>() != null) continue;
            best = hit;
            // best is filled even when the result is false. normal.y of at least 0.5 accepts
            // slopes up to 60 degrees, since cos 60° = 0.5.
            return hit.normal.y >= 0.5f;
        }
        return false;
    }

    internal static bool PlaceFromItem()
    {
        // Same spawn event as TrySpawnStand, but only onto a surface TryGetPlacePoint finds flat
        // enough.
        if (!TryGetPlacePoint(out RaycastHit hit)) return false;
        Transform cam = MainCamera.instance.transform;
        string id = System.Guid.NewGuid().ToString();
        var data = new object[] { id, hit.point.x, hit.point.y, hit.point.z, cam.eulerAngles.y };
        Raise(SpawnCode, data);
        return true;
    }

    // The stand closest to the view direction, within a distance and angle.
    internal static string FindStandInView(float maxDist, float maxAngle)
    {
        if (MainCamera.instance == null) return null;
        Transform cam = MainCamera.instance.transform;
        // bestAngle starts at maxAngle with a strict test, so only stands inside the cone qualify;
        // the smallest angle wins, not the closest stand.
        string bestId = null; float bestAngle = maxAngle;
        foreach (var kv in stands)
        {
            var s = kv.Value;
            if (s == null || s.root == null) continue;
            // Aims at a point 0.35 below the head; stands farther than maxDist from the view are
            // skipped.
            Vector3 to = Head(s) + Vector3.down * 0.35f - cam.position;
            if (to.magnitude > maxDist) continue;
            float angle = Vector3.Angle(cam.forward, to);
            if (angle < bestAngle) { bestAngle = angle; bestId = kv.Key; }
        }
        return bestId;
    }

    // Removes a stand for everyone, unless a camera is still on it.
    internal static bool CollectStand(string id)
    {
        if (!stands.TryGetValue(id, out var s) || s == null || s.root == null) return false;
        // Refused while any unheld camera is within 1 m of the head.
        if (FindCameraNear(Head(s), OnStandRange) != null) { Say(CWLang.Get(CWText.CameraOnStand)); return false; }
        // Removal happens on every client when the event returns; true only means the event was
        // sent.
        Raise(DeleteCode, id);
        return true;
    }
}
