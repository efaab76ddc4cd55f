/*
 * Adds placeable tripods to a networked Photon room. Players spawn a stand where they look, set a
 * nearby loose video camera on it, change its height and tilt, start or stop recording, and delete
 * it. Spawn, mount, adjust and delete are sent as Photon events to every client, the sender
 * included, and only OnEvent applies them, so each client builds its stands dictionary from the
 * same payloads. A non-master client asks the master once per room for the existing stands, and
 * mounts whose camera has not appeared yet wait in a retry list. Key bindings are edited in an
 * IMGUI menu, and a Harmony postfix blocks the game's input while that menu is open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// All stand, menu and message state is held in static fields. The instance callbacks (Update,
/// OnGUI, OnEvent) and the static helpers share it.
/// </summary>
[BepInPlugin("com.example.cwmod", "CWMod", "0.6.1")]
public class Plugin : BaseUnityPlugin, IOnEventCallback
{
    internal static BepInEx.Logging.ManualLogSource Log;

    private static ConfigEntry<KeyCode> spawnKey;
    private static ConfigEntry<KeyCode> mountKey;
    private static ConfigEntry<KeyCode> deleteKey;
    private static ConfigEntry<KeyCode> recordKey;
    private static ConfigEntry<KeyCode> heightUpKey;
    private static ConfigEntry<KeyCode> heightDownKey;
    private static ConfigEntry<KeyCode> tiltUpKey;
    private static ConfigEntry<KeyCode> tiltDownKey;
    private static ConfigEntry<KeyCode> settingsKey;
    /// <summary>
    /// keyEntries and keyLabels are parallel arrays: index i in each refers to the same action. The
    /// menu rows, menuIndex and the conflict message in TryAssign all depend on the two arrays
    /// keeping the same order and length.
    /// </summary>
    private static ConfigEntry<KeyCode>[] keyEntries;
    private static CWText[] keyLabels;
    private static ConfigEntry<float> mountHeight;
    private static ConfigEntry<float> mountYawOffset;
    private static ConfigEntry<float> heightStep;
    private static ConfigEntry<float> tiltStep;
    private static ConfigEntry<string> languageCfg;

    /// <summary>
    /// Photon event codes for this plugin. Each payload's shape is checked in OnEvent with
    /// ReadPayload, and the sender and receiver must agree on the order of entries.
    /// </summary>
    private const byte SpawnCode = 190;
    private const byte DeleteCode = 191;
    private const byte MountCode = 192;
    private const byte AdjustCode = 193;
    private const byte RequestCode = 194;
    private const byte SyncCode = 195;

    /// <summary>
    /// Height is in metres from the stand's foot to the head and is clamped to [MinHeight,
    /// MaxHeight]. Tilt is in degrees, clamped to ±MaxTilt.
    /// </summary>
    private const float DefaultHeight = 1.25f;
    private const float MinHeight = 0.5f;
    const float MaxHeight = 2.0f;
    const float MaxTilt = 60f;
    /// <summary>
    /// UseRange is measured from the player to a stand's root. OnStandRange and MountSearchRange
    /// are measured from a stand's head to a camera. Every comparison is strict (&lt;).
    /// </summary>
    const float UseRange = 3f;
    const float OnStandRange = 1f;
    const float MountSearchRange = 2f;

    /// <summary>
    /// Keyed by the GUID string made in TrySpawnStand. An entry whose root has been destroyed is
    /// skipped by every lookup.
    /// </summary>
    static readonly Dictionary<string, CWStand> stands = new Dictionary<string, CWStand>();
    static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
    /// <summary>
    /// Mount events whose camera could not be found yet. ProcessPending retries them until they
    /// succeed or their deadline passes.
    /// </summary>
    static readonly List<PendingMount> pending = new List<PendingMount>();

    static string message = string.Empty;
    static float messageUntil;
    static float nextRepeat;
    static float nextPendingCheck;
    /// <summary>
    /// Stays true for the rest of the room session once the sync request is sent. Update clears it
    /// when the client is not in a room, so rejoining asks again.
    /// </summary>
    static bool syncRequested;

    static bool menuOpen;
    static int menuIndex;
    /// <summary>
    /// While true, UpdateMenu captures the next key press for the row at menuIndex instead of
    /// moving the selection.
    /// </summary>
    static bool rebinding;

    static Texture2D whiteTex;
    static Texture2D dotTex;
    static Font monoFont;
    /// <summary>
    /// Makes the OS font lookup run only once, even when it fails and monoFont stays null.
    /// </summary>
    static bool monoTried;

    internal static bool MenuOpen { get { return menuOpen; } }

    internal static string LanguageSetting
    {
        // Falls back to "auto" when the value is read before Awake has bound the config entry.
        get { return languageCfg != null ? languageCfg.Value : "auto"; }
    }

    void Awake()
    {
        Log = Logger;

        spawnKey = Config.Bind("Keys", "SpawnStandKey", KeyCode.Z, "Baktigin yere tripod koyar");
        mountKey = Config.Bind("Keys", "MountCameraKey", KeyCode.X, "Yakindaki kamerayi tripoda oturtur / yonunu ayarlar");
        deleteKey = Config.Bind("Keys", "DeleteStandKey", KeyCode.Delete, "Yakindaki tripodu siler");
        recordKey = Config.Bind("Keys", "ToggleRecordKey", KeyCode.R, "Tripoddaki kamerayi baslatir/durdurur");
        heightUpKey = Config.Bind("Keys", "HeightUpKey", KeyCode.PageUp, "Tripod boyunu arttirir");
        heightDownKey = Config.Bind("Keys", "HeightDownKey", KeyCode.PageDown, "Tripod boyunu azaltir");
        tiltUpKey = Config.Bind("Keys", "TiltUpKey", KeyCode.Home, "Kamerayi yukari egar");
        tiltDownKey = Config.Bind("Keys", "TiltDownKey", KeyCode.End, "Kamerayi asagi egar");
        settingsKey = Config.Bind("Keys", "SettingsMenuKey", KeyCode.Insert, "Tus ayar menusunu acar");

        mountHeight = Config.Bind("Mount", "MountHeightOffset", 0.12f, "Kameranin tripod basindan yuksekligi");
        mountYawOffset = Config.Bind("Mount", "MountYawOffset", 0f, "Kamera arkaya bakiyorsa 180 yap");
        heightStep = Config.Bind("Adjust", "HeightStep", 0.05f, "Boy ayar adimi (metre)");
        tiltStep = Config.Bind("Adjust", "TiltStep", 5f, "Egim ayar adimi (derece)");

        languageCfg = Config.Bind("General", "Language", "auto", "auto, en, tr, fr, it, de, es, ja, ko, pt, ru, zh");

        // Built after binding so that the menu can iterate over the actions and rebind them
        // through their ConfigEntry.Value.
        keyEntries = new[] { spawnKey, mountKey, deleteKey, recordKey, heightUpKey, heightDownKey, tiltUpKey, tiltDownKey, settingsKey };
        keyLabels = new[]
        {
            CWText.ActSpawn, CWText.ActMount, CWText.ActDelete, CWText.ActRecord,
            CWText.ActHeightUp, CWText.ActHeightDown, CWText.ActTiltUp, CWText.ActTiltDown, CWText.ActMenu
        };

        // A PatchAll failure is only logged, so the plugin still loads and the manual patch below
        // is still tried.
        Harmony harmony = new Harmony("com.example.cwmod");
        try { harmony.PatchAll(); }
        catch (Exception e) { Log.LogWarning("[Patch] PatchAll hatasi: " + e.Message); }

        try
        {
            // The method is looked up by name at runtime. When it is not found the patch is
            // skipped, and the menu then opens without blocking game input.
            MethodInfo m = AccessTools.Method(typeof(GlobalInputHandler), "CanTakeInput");
            if (m != null)
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(Plugin), "BlockInputPostfix"));
        }
        catch (Exception e) { Log.LogWarning("[Patch] Girdi engelleme uygulanamadi: " + e.Message); }

        // Registers this instance to receive OnEvent. OnDestroy unregisters it.
        PhotonNetwork.AddCallbackTarget(this);
        Log.LogInfo("CWMod 0.6.1 yuklendi.");
    }

    /// <summary>
    /// Harmony postfix on GlobalInputHandler.CanTakeInput. It only ever forces the result to false,
    /// and only while the menu is open.
    /// </summary>
    internal static void BlockInputPostfix(ref bool __result)
    {
        if (menuOpen) __result = false;
    }

    void OnDestroy()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    void Update()
    {
        // Outside a room the menu is closed and the sync flag is reset. This also stops
        // BlockInputPostfix from holding game input after leaving.
        if (!PhotonNetwork.InRoom)
        {
            syncRequested = false;
            menuOpen = false;
            return;
        }
        if (Player.localPlayer == null || MainCamera.instance == null) return;

        // Runs before the menu check, so syncing and pending mounts keep working while the menu is
        // open.
        RequestSyncIfNeeded();
        ProcessPending();

        if (menuOpen)
        {
            UpdateMenu();
            return;
        }

        // Reached only when the menu is closed. The postfix therefore cannot stop the settings key
        // from opening the menu, and it is the game's own input state that gates these keys.
        if (!GlobalInputHandler.CanTakeInput()) return;

        if (Input.GetKeyDown(settingsKey.Value))
        {
            // Returning here means the same key press is not seen again by UpdateMenu. GetKeyDown
            // is true only on the frame the key goes down, so the menu does not close again on the
            // next frame.
            menuOpen = true;
            menuIndex = 0;
            rebinding = false;
            return;
        }

        if (Input.GetKeyDown(spawnKey.Value)) TrySpawnStand();
        if (Input.GetKeyDown(mountKey.Value)) TryMountCamera();
        if (Input.GetKeyDown(deleteKey.Value)) TryDeleteStand();
        if (Input.GetKeyDown(recordKey.Value)) ToggleRecording();

        if (Repeat(heightUpKey.Value)) Adjust(heightStep.Value, 0f);
        if (Repeat(heightDownKey.Value)) Adjust(-heightStep.Value, 0f);
        if (Repeat(tiltUpKey.Value)) Adjust(0f, tiltStep.Value);
        if (Repeat(tiltDownKey.Value)) Adjust(0f, -tiltStep.Value);
    }

    /// <summary>
    /// Auto-repeat for held keys. The first frame fires, then it fires again after 0.35 s and every
    /// 0.08 s after that. Example: a key pressed at t=10 fires at 10, 10.35, 10.43, 10.51.
    /// nextRepeat is one timer shared by all four adjust keys.
    /// </summary>
    static bool Repeat(KeyCode k)
    {
        if (Input.GetKeyDown(k))
        {
            nextRepeat = Time.unscaledTime + 0.35f;
            return true;
        }
        if (Input.GetKey(k) && Time.unscaledTime >= nextRepeat)
        {
            nextRepeat = Time.unscaledTime + 0.08f;
            return true;
        }
        return false;
    }

    static void UpdateMenu()
    {
        if (rebinding)
        {
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                rebinding = false;
                return;
            }
            // Scans every KeyCode for a key that went down this frame. Escape, None and the left
            // and right mouse buttons are skipped, as is Backspace, which cancels. Every value
            // from JoystickButton0 upward is also skipped, which leaves the keyboard and the other
            // mouse buttons bindable.
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                switch (k)
                {
                    case KeyCode.Escape:
                    case KeyCode.Backspace:
                    case KeyCode.None:
                    case KeyCode.Mouse0:
                    case KeyCode.Mouse1:
                        continue;
                }
                if (k >= KeyCode.JoystickButton0) continue;
                if (Input.GetKeyDown(k))
                {
                    // If TryAssign rejects the key because of a conflict, rebinding still ends,
                    // and the row keeps its old key.
                    TryAssign(menuIndex, k);
                    rebinding = false;
                    return;
                }
            }
            return;
        }

        if (Input.GetKeyDown(settingsKey.Value))
        {
            menuOpen = false;
            return;
        }
        // Adding Length before subtracting keeps the result non-negative. With nine entries, Up at
        // index 0 gives (0+9-1)%9 = 8, which wraps to the last row.
        if (Input.GetKeyDown(KeyCode.UpArrow)) menuIndex = (menuIndex + keyEntries.Length - 1) % keyEntries.Length;
        if (Input.GetKeyDown(KeyCode.DownArrow)) menuIndex = (menuIndex + 1) % keyEntries.Length;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) rebinding = true;
        // Backspace restores the entry's default key, but it still goes through the conflict
        // check. A default already taken by another action is refused.
        if (Input.GetKeyDown(KeyCode.Backspace))
            TryAssign(menuIndex, (KeyCode)keyEntries[menuIndex].DefaultValue);
    }

    /// <summary>
    /// Refuses a key that any other action already uses and names that action in the message.
    /// Assigning an action its own current key is allowed.
    /// </summary>
    static void TryAssign(int index, KeyCode k)
    {
        for (int i = 0; i < keyEntries.Length; i++)
        {
            if (i == index) continue;
            if (keyEntries[i].Value == k)
            {
                Say(string.Format(CWLang.Get(CWText.KeyInUse), CWLang.Get(keyLabels[i])));
                return;
            }
        }
        keyEntries[index].Value = k;
    }

    void OnGUI()
    {
        // The message toast is drawn even when the menu is closed, so conflict and status messages
        // show during play.
        DrawMessage();
        if (menuOpen) DrawMenu();
    }

    /// <summary>
    /// Creates the IMGUI textures and font on first use. HideAndDontSave keeps Unity from saving
    /// them with a scene or unloading them on scene change.
    /// </summary>
    static void EnsureResources()
    {
        if (whiteTex == null)
        {
            whiteTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            whiteTex.SetPixel(0, 0, Color.white);
            whiteTex.Apply();
            whiteTex.hideFlags = HideFlags.HideAndDontSave;
        }
        if (dotTex == null)
        {
            dotTex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Alpha is 16 minus the distance from the pixel centre to the texture centre,
                    // clamped to [0,1]. This gives a solid disc about 15 px in radius with a
                    // one-pixel soft edge. The corner pixel at (0.5, 0.5) is about 21.9 from the
                    // centre, so its alpha is 0.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16, 16));
                    dotTex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(16f - d)));
                }
            dotTex.Apply();
            dotTex.hideFlags = HideFlags.HideAndDontSave;
        }
        if (!monoTried)
        {
            monoTried = true;
            // When none of these fonts can be created, monoFont stays null and TextStyle keeps the
            // skin's default font.
            try { monoFont = Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Courier New", "Lucida Console" }, 20); }
            catch { monoFont = null; }
        }
    }

    /// <summary>
    /// Draws the 1×1 white texture tinted by GUI.color, then restores the previous colour so later
    /// GUI calls are not tinted.
    /// </summary>
    static void Fill(Rect r, Color c)
    {
        Color prev = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, whiteTex);
        GUI.color = prev;
    }

    static void Dot(Rect r, Color c)
    {
        Color prev = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, dotTex);
        GUI.color = prev;
    }

    /// <summary>
    /// Draws L-shaped brackets at the four corners, two bars each: one horizontal bar len wide and
    /// th high, and one vertical bar th wide and len high.
    /// </summary>
    static void Corners(Rect r, float len, float th, Color c)
    {
        Fill(new Rect(r.x, r.y, len, th), c);
        Fill(new Rect(r.x, r.y, th, len), c);
        Fill(new Rect(r.xMax - len, r.y, len, th), c);
        Fill(new Rect(r.xMax - th, r.y, th, len), c);
        Fill(new Rect(r.x, r.yMax - th, len, th), c);
        Fill(new Rect(r.x, r.yMax - len, th, len), c);
        Fill(new Rect(r.xMax - len, r.yMax - th, len, th), c);
        Fill(new Rect(r.xMax - th, r.yMax - len, th, len), c);
    }

    /// <summary>
    /// Makes a new GUIStyle copied from the skin's label on each call, so callers can change the
    /// result without touching the shared skin.
    /// </summary>
    static GUIStyle TextStyle(int size, FontStyle fs, TextAnchor anchor, Color col, Font font)
    {
        GUIStyle s = new GUIStyle(GUI.skin.label);
        s.fontSize = size;
        s.fontStyle = fs;
        s.alignment = anchor;
        s.wordWrap = false;
        s.normal.textColor = col;
        if (font != null) s.font = font;
        return s;
    }

    static void DrawMessage()
    {
        if (string.IsNullOrEmpty(message) || Time.unscaledTime > messageUntil) return;
        EnsureResources();
        GUIStyle s = TextStyle(22, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white, null);
        s.wordWrap = true;
        GUIContent content = new GUIContent(message);
        // The box is sized to the text, with a cap. Text width is limited to maxW − 56, and the
        // box adds 56 for padding and the red bar. On a 1920-wide screen, maxW is 900, so long
        // text wraps at 844 px inside a 900 px box.
        float maxW = Mathf.Min(Screen.width - 80f, 900f);
        float w = Mathf.Min(s.CalcSize(content).x + 4f, maxW - 56f);
        float h = s.CalcHeight(content, w);
        Rect r = new Rect((Screen.width - (w + 56f)) * 0.5f, Screen.height * 0.16f, w + 56f, h + 20f);
        Fill(r, new Color(0.04f, 0.04f, 0.06f, 0.88f));
        Fill(new Rect(r.x, r.y, 5f, r.height), new Color(0.9f, 0.1f, 0.12f, 1f));
        GUI.Label(new Rect(r.x + 24f, r.y + 10f, w, h), message, s);
    }

    static void DrawMenu()
    {
        EnsureResources();
        float now = Time.unscaledTime;

        Color red = new Color(0.9f, 0.1f, 0.12f, 1f);
        Color white = new Color(0.95f, 0.95f, 0.95f, 1f);
        Color dim = new Color(0.62f, 0.64f, 0.68f, 1f);
        Color gold = new Color(1f, 0.85f, 0.3f, 1f);

        Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.55f));

        float w = 720f, rowH = 38f, headH = 64f, footH = 74f;
        // The panel grows with the number of actions. With nine entries it is 64 + 9·38 + 74 + 12
        // = 492 px high.
        float h = headH + keyEntries.Length * rowH + footH + 12f;
        Rect panel = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
        Fill(panel, new Color(0.04f, 0.04f, 0.06f, 0.95f));

        // Draws faint one-pixel lines every 4 px down the panel.
        for (float y = panel.y; y < panel.yMax; y += 4f)
            Fill(new Rect(panel.x, y, panel.width, 1f), new Color(0f, 0f, 0f, 0.2f));

        Corners(panel, 30f, 3f, white);

        // The dot is shown for 0.7 s out of every 1.2 s.
        if (now % 1.2f < 0.7f) Dot(new Rect(panel.x + 26f, panel.y + 24f, 16f, 16f), red);
        GUI.Label(new Rect(panel.x + 50f, panel.y + 16f, 90f, 32f), "REC", TextStyle(22, FontStyle.Bold, TextAnchor.MiddleLeft, red, monoFont));

        GUI.Label(new Rect(panel.x, panel.y + 14f, w, 36f), CWLang.Get(CWText.MenuTitle), TextStyle(26, FontStyle.Bold, TextAnchor.MiddleCenter, white, null));

        // Formats unscaled time since startup as hh:mm:ss. For example, 3725 s gives 01:02:05.
        int sec = (int)now;
        string timer = string.Format("{0:00}:{1:00}:{2:00}", sec / 3600, (sec / 60) % 60, sec % 60);
        GUI.Label(new Rect(panel.xMax - 200f, panel.y + 16f, 176f, 32f), timer, TextStyle(18, FontStyle.Normal, TextAnchor.MiddleRight, dim, monoFont));

        Fill(new Rect(panel.x + 24f, panel.y + headH - 6f, w - 48f, 2f), new Color(1f, 1f, 1f, 0.25f));

        for (int i = 0; i < keyEntries.Length; i++)
        {
            float y = panel.y + headH + i * rowH;
            Rect row = new Rect(panel.x + 24f, y, w - 48f, rowH - 4f);
            bool sel = (i == menuIndex);
            if (sel)
            {
                Fill(row, new Color(0.9f, 0.1f, 0.12f, 0.26f));
                Fill(new Rect(row.x, row.y, 5f, row.height), red);
            }
            GUI.Label(new Rect(row.x + 16f, row.y, row.width - 200f, row.height), CWLang.Get(keyLabels[i]), TextStyle(20, sel ? FontStyle.Bold : FontStyle.Normal, TextAnchor.MiddleLeft, sel ? white : dim, null));

            bool wait = sel && rebinding;
            // The row being rebound shows a blinking "..." (shown 0.5 s out of every 0.8 s). Other
            // rows show the bound KeyCode's name.
            string val = wait ? ((now % 0.8f < 0.5f) ? "..." : "") : keyEntries[i].Value.ToString();
            GUIStyle vs = TextStyle(18, FontStyle.Bold, TextAnchor.MiddleCenter, wait ? red : white, monoFont);
            // Badges are at least 120 px wide and grow to fit longer key names plus 40 px of
            // padding.
            float vw = Mathf.Max(120f, vs.CalcSize(new GUIContent(val)).x + 40f);
            Rect badge = new Rect(row.xMax - vw - 8f, row.y + 3f, vw, row.height - 6f);
            Fill(badge, wait ? red : (sel ? white : dim));
            Fill(new Rect(badge.x + 2f, badge.y + 2f, badge.width - 4f, badge.height - 4f), new Color(0.1f, 0.1f, 0.12f, 1f));
            GUI.Label(badge, val, vs);
        }

        Rect foot = new Rect(panel.x + 24f, panel.yMax - footH - 4f, w - 48f, footH - 22f);
        Fill(foot, new Color(0f, 0f, 0f, 0.4f));
        string hint = rebinding ? CWLang.Get(CWText.PressKey) : string.Format(CWLang.Get(CWText.MenuHint), settingsKey.Value);
        GUIStyle hs = TextStyle(16, FontStyle.Normal, TextAnchor.MiddleCenter, rebinding ? gold : dim, null);
        hs.wordWrap = true;
        GUI.Label(new Rect(foot.x + 10f, foot.y, foot.width - 20f, foot.height), hint, hs);

        GUI.Label(new Rect(panel.xMax - 220f, panel.yMax - 24f, 200f, 18f), "TRIPOD v0.6.1", TextStyle(12, FontStyle.Normal, TextAnchor.MiddleRight, dim, monoFont));
    }

    /// <summary>
    /// Only one message exists at a time. A new call replaces the text and restarts the 3-second
    /// display window.
    /// </summary>
    static void Say(string m)
    {
        message = m;
        messageUntil = Time.unscaledTime + 3f;
    }

    static void Raise(byte code, object content)
    {
        // ReceiverGroup.All includes the sender. Local actions therefore take effect through
        // OnEvent like everyone else's, and are not applied directly.
        PhotonNetwork.RaiseEvent(code, content, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
    }

    /// <summary>
    /// Checks that data is an object[] with at least length entries, where indices below firstFloat
    /// are strings and the rest up to length are floats. For example, Mount uses (3, 2): d[0] and
    /// d[1] are strings and d[2] is a float. Extra entries beyond length are ignored.
    /// </summary>
    static bool ReadPayload(object data, int length, int firstFloat, out object[] d)
    {
        d = data as object[];
        if (d == null || d.Length < length) return false;
        for (int i = 0; i < length; i++)
            if (i < firstFloat ? !(d[i] is string) : !(d[i] is float)) return false;
        return true;
    }

    public void OnEvent(EventData e)
    {
        if (e.Code == SpawnCode)
        {
            object[] d;
            if (!ReadPayload(e.CustomData, 5, 1, out d)) return;
            CWStand s = new CWStand();
            s.id = (string)d[0];
            s.pos = new Vector3((float)d[1], (float)d[2], (float)d[3]);
            s.yaw = (float)d[4];
            // Spawn payloads carry no height, so every new stand starts at DefaultHeight. Tilt and
            // mountYaw keep whatever CWStand starts them with.
            s.height = DefaultHeight;
            BuildGeometry(s);
            // Indexing replaces an entry that already has the same id, but the old geometry is not
            // destroyed here.
            stands[s.id] = s;
            Log.LogInfo("[Stand] Tripod olusturuldu: " + s.pos);
        }
        else if (e.Code == DeleteCode)
        {
            string delId = e.CustomData as string;
            if (delId == null) return;
            RemoveStand(delId);
        }
        else if (e.Code == MountCode)
        {
            object[] d;
            if (!ReadPayload(e.CustomData, 3, 2, out d)) return;
            string standId = (string)d[0];
            string camGuid = (string)d[1];
            float yaw = (float)d[2];
            // If the camera is not found yet, the mount is queued for up to 10 s. This covers a
            // camera that is not yet present on this client.
            if (!TryMountNow(standId, camGuid, yaw))
            {
                PendingMount p = new PendingMount();
                p.standId = standId;
                p.guid = camGuid;
                p.yaw = yaw;
                p.until = Time.unscaledTime + 10f;
                pending.Add(p);
            }
        }
        else if (e.Code == AdjustCode)
        {
            object[] d;
            if (!ReadPayload(e.CustomData, 3, 1, out d)) return;
            ApplyAdjust((string)d[0], (float)d[1], (float)d[2]);
        }
        else if (e.Code == RequestCode)
        {
            // Only the master answers, and it replies to the requesting actor alone.
            if (PhotonNetwork.IsMasterClient) SendStandsTo(e.Sender);
        }
        else if (e.Code == SyncCode)
        {
            object[] d;
            if (!ReadPayload(e.CustomData, 8, 1, out d)) return;
            string id = (string)d[0];
            CWStand existing;
            // An id that already has live geometry is ignored, so a repeated sync does not build a
            // second copy.
            if (stands.TryGetValue(id, out existing) && existing.root != null) return;

            CWStand s = new CWStand();
            s.id = id;
            s.pos = new Vector3((float)d[1], (float)d[2], (float)d[3]);
            s.yaw = (float)d[4];
            // Sync values are clamped here, unlike the spawn path, because height and tilt come
            // straight from the payload.
            s.height = Mathf.Clamp((float)d[5], MinHeight, MaxHeight);
            s.tilt = Mathf.Clamp((float)d[6], -MaxTilt, MaxTilt);
            s.mountYaw = (float)d[7];
            BuildGeometry(s);
            stands[id] = s;
            Log.LogInfo("[Sync] Tripod alindi: " + s.pos);
        }
    }

    static void RequestSyncIfNeeded()
    {
        // The master never requests. Every other client sends one request per room session, the
        // first time Update runs with a local player and camera.
        if (syncRequested || PhotonNetwork.IsMasterClient) return;
        syncRequested = true;
        PhotonNetwork.RaiseEvent(RequestCode, null, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        Log.LogInfo("[Sync] Host'tan tripodlar istendi.");
    }

    /// <summary>
    /// Sends each live stand as a SyncCode event to one actor. It follows with a MountCode event
    /// when an unheld mounted camera sits within OnStandRange of that stand's head, so the late
    /// joiner also places the camera.
    /// </summary>
    static void SendStandsTo(int actor)
    {
        RaiseEventOptions opt = new RaiseEventOptions { TargetActors = new int[] { actor } };
        foreach (KeyValuePair<string, CWStand> kv in stands)
        {
            CWStand s = kv.Value;
            if (s.root == null) continue;

            PhotonNetwork.RaiseEvent(SyncCode,
                new object[] { s.id, s.pos.x, s.pos.y, s.pos.z, s.yaw, s.height, s.tilt, s.mountYaw },
                opt, SendOptions.SendReliable);

            VideoCamera c = FindMountedCameraNear(Head(s));
            if (c != null)
            {
                ItemInstanceData d = DataOf(c);
                if (d != null)
                {
                    // A NaN mountYaw means no mount yaw is recorded, so the stand's own yaw is
                    // sent instead. UpdateHead and CameraPose use the same fallback.
                    float yaw = float.IsNaN(s.mountYaw) ? s.yaw : s.mountYaw;
                    PhotonNetwork.RaiseEvent(MountCode, new object[] { s.id, d.m_guid.ToString(), yaw }, opt, SendOptions.SendReliable);
                }
            }
        }
        Log.LogInfo("[Sync] Tripodlar oyuncuya gonderildi: " + actor);
    }

    /// <summary>
    /// Returns the first match in scan order, not the nearest. It also needs the MountedCamera
    /// component, unlike FindCameraNear.
    /// </summary>
    static VideoCamera FindMountedCameraNear(Vector3 point)
    {
        VideoCamera[] all = FindObjectsByType<VideoCamera>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            VideoCamera c = all[i];
            if (c.isHeld) continue;
            if (c.GetComponent<MountedCamera>() == null) continue;
            if (Vector3.Distance(c.transform.position, point) < OnStandRange) return c;
        }
        return null;
    }

    static void ProcessPending()
    {
        // Retries at most every 0.5 s, and only while something is queued.
        if (pending.Count == 0 || Time.unscaledTime < nextPendingCheck) return;
        nextPendingCheck = Time.unscaledTime + 0.5f;
        // Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
        // An entry is dropped when it mounts, when TryMountNow reports its stand is gone, or when
        // its 10-second deadline passes.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            PendingMount p = pending[i];
            if (TryMountNow(p.standId, p.guid, p.yaw) || Time.unscaledTime > p.until) pending.RemoveAt(i);
        }
    }

    static void TrySpawnStand()
    {
        Transform cam = MainCamera.instance.transform;
        RaycastHit hit;
        // Only a surface within 4 m along the view ray counts. The stand faces the player's
        // current yaw.
        if (!Physics.Raycast(cam.position, cam.forward, out hit, 4f))
        {
            Say(CWLang.Get(CWText.LookSurface));
            return;
        }
        // The id is made here so every client stores the stand under the same key.
        string id = Guid.NewGuid().ToString();
        object[] data = new object[] { id, hit.point.x, hit.point.y, hit.point.z, cam.eulerAngles.y };
        Raise(SpawnCode, data);
    }

    static Material GetMat(Color c, float metallic, float smooth)
    {
        // Materials are cached by RGB hex, metallic and smoothness, formatted with the invariant
        // culture. Colours that differ only in alpha share a material.
        string key = ColorUtility.ToHtmlStringRGB(c) + "_" + metallic.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "_" + smooth.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        Material m;
        // A cached material that Unity has destroyed compares equal to null, so it is rebuilt and
        // replaced.
        if (mats.TryGetValue(key, out m) && m != null) return m;

        // Tries the URP Lit shader first, then Standard. When neither exists, null is returned and
        // Shape leaves the primitive's default material.
        Shader sh = Shader.Find("Universal Render Pipeline/Lit");
        if (sh == null) sh = Shader.Find("Standard");
        if (sh == null) return null;
        m = new Material(sh);
        m.color = c;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        // Smoothness is written under both names: _Smoothness for URP Lit and _Glossiness for
        // Standard.
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
        mats[key] = m;
        return m;
    }

    static GameObject Shape(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Color color, float metallic, float smooth, bool keepCollider)
    {
        GameObject go = GameObject.CreatePrimitive(type);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = localScale;
        // Primitives come with a collider. It is removed unless asked for, so the stand's parts do
        // not block players. Unity's Destroy takes effect at the end of the frame.
        if (!keepCollider)
        {
            Collider col = go.GetComponent<Collider>();
            if (col != null) Destroy(col);
        }
        Material m = GetMat(color, metallic, smooth);
        if (m != null) go.GetComponent<Renderer>().sharedMaterial = m;
        return go;
    }

    static void Segment(Transform parent, Vector3 from, Vector3 to, float thickness, Color color, float metallic, float smooth)
    {
        Vector3 d = to - from;
        float len = d.magnitude;
        // Unity's cylinder primitive is 2 units tall, so a Y scale of len·0.5 makes it exactly len
        // long. For example, from (0,0,0) to (0,1,0) gives a Y scale of 0.5 and a height of 1,
        // centred at (0,0.5,0).
        GameObject go = Shape(PrimitiveType.Cylinder, parent, (from + to) * 0.5f, new Vector3(thickness, len * 0.5f, thickness), color, metallic, smooth, false);
        go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d);
    }

    static void Collar(Transform parent, Vector3 pos, Vector3 axis, float diameter, Color color)
    {
        // A Y scale of 0.02 makes a 0.04-thick disc, rotated so its flat faces sit across the leg
        // axis.
        GameObject go = Shape(PrimitiveType.Cylinder, parent, pos, new Vector3(diameter, 0.02f, diameter), color, 0f, 0.15f, false);
        go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis);
    }

    /// <summary>
    /// Builds the whole stand from primitives under a new root at s.pos, turned by s.yaw, and
    /// stores root and head in s. Every position depends on s.height, so a height change means a
    /// full rebuild.
    /// </summary>
    static void BuildGeometry(CWStand s)
    {
        GameObject r = new GameObject("CWMod_Tripod");
        r.transform.SetPositionAndRotation(s.pos, Quaternion.Euler(0f, s.yaw, 0f));
        Transform tr = r.transform;
        s.root = tr;

        Color metal = new Color(0.62f, 0.64f, 0.67f);
        Color dark = new Color(0.09f, 0.09f, 0.10f);
        Color rubber = new Color(0.04f, 0.04f, 0.04f);
        Color acc = new Color(0.95f, 0.45f, 0.10f);
        Color ok = new Color(0.55f, 0.9f, 0.6f);

        float h = s.height;
        // t is 0 at MinHeight and 1 at MaxHeight. Legs splay wider as the stand gets taller. The
        // default 1.25 gives t = 0.5 and a spread of 0.56.
        float t = Mathf.InverseLerp(MinHeight, MaxHeight, h);

        float spread = Mathf.Lerp(0.42f, 0.7f, t);
        float topY = h - 0.2f;

        Vector3[] tops = new Vector3[3];
        Vector3[] tips = new Vector3[3];

        for (int i = 0; i < 3; i++)
        {
            // The three legs point at 90°, 210° and 330° around the column. Each starts 0.07 out
            // from the centre at topY and ends `spread` out, just above the ground.
            float ang = (90f + i * 120f) * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            Vector3 top = new Vector3(0f, topY, 0f) + dir * 0.07f;
            Vector3 tip = dir * spread + new Vector3(0f, 0.03f, 0f);
            tops[i] = top;
            tips[i] = tip;

            Vector3 axis = tip - top;
            // Each leg is split at 36% and 68% of its length into three parts that get thinner,
            // with a rubber collar at each joint.
            Vector3 j1 = Vector3.Lerp(top, tip, 0.36f);
            Vector3 j2 = Vector3.Lerp(top, tip, 0.68f);

            Segment(tr, top, j1, 0.046f, dark, 0.3f, 0.4f);
            Segment(tr, j1, j2, 0.036f, metal, 0.85f, 0.65f);
            Segment(tr, j2, tip, 0.027f, metal, 0.85f, 0.65f);

            Collar(tr, j1, axis, 0.058f, rubber);
            Collar(tr, j2, axis, 0.046f, rubber);

            GameObject ferrule = Shape(PrimitiveType.Cylinder, tr, tip, new Vector3(0.05f, 0.025f, 0.05f), rubber, 0f, 0.15f, false);
            ferrule.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis);
            Shape(PrimitiveType.Sphere, tr, tip - axis.normalized * 0.02f, new Vector3(0.05f, 0.05f, 0.05f), rubber, 0f, 0.15f, false);

            GameObject lock1 = Shape(PrimitiveType.Cube, tr, top, new Vector3(0.07f, 0.07f, 0.07f), metal, 0.8f, 0.6f, false);
            lock1.transform.localRotation = Quaternion.Euler(0f, 90f - i * 120f, 0f);
        }

        Vector3[] mid = new Vector3[3];
        // The braces join each leg's midpoint to the next leg's, forming a triangle.
        for (int i = 0; i < 3; i++) mid[i] = Vector3.Lerp(tops[i], tips[i], 0.5f);
        for (int i = 0; i < 3; i++) Segment(tr, mid[i], mid[(i + 1) % 3], 0.016f, dark, 0.3f, 0.4f);

        Shape(PrimitiveType.Cylinder, tr, new Vector3(0f, topY, 0f), new Vector3(0.2f, 0.03f, 0.2f), dark, 0.3f, 0.4f, false);

        Segment(tr, new Vector3(0f, topY, 0f), new Vector3(0f, h - 0.11f, 0f), 0.055f, metal, 0.85f, 0.65f);

        GameObject crank = Shape(PrimitiveType.Cylinder, tr, new Vector3(0.13f, topY + 0.01f, 0.02f), new Vector3(0.022f, 0.04f, 0.022f), acc, 0.2f, 0.5f, false);
        crank.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        Shape(PrimitiveType.Sphere, tr, new Vector3(0.18f, topY + 0.01f, 0.02f), new Vector3(0.05f, 0.05f, 0.05f), acc, 0.2f, 0.5f, false);

        Shape(PrimitiveType.Cylinder, tr, new Vector3(0f, h - 0.125f, 0f), new Vector3(0.15f, 0.025f, 0.15f), dark, 0.3f, 0.4f, false);

        // The empty Head object sits at height h. It carries the plate and fittings, and
        // UpdateHead sets its rotation for tilt and yaw.
        GameObject headGo = new GameObject("Head");
        headGo.transform.SetParent(tr, false);
        headGo.transform.localPosition = new Vector3(0f, h, 0f);
        Transform head = headGo.transform;
        s.head = head;

        Shape(PrimitiveType.Cylinder, head, new Vector3(0f, -0.06f, 0f), new Vector3(0.12f, 0.04f, 0.12f), dark, 0.3f, 0.4f, false);
        // The only part built with keepCollider set to true: the mounting plate keeps its
        // collider.
        Shape(PrimitiveType.Cube, head, new Vector3(0f, -0.01f, 0f), new Vector3(0.30f, 0.02f, 0.30f), dark, 0.3f, 0.4f, true);

        Shape(PrimitiveType.Cube, head, new Vector3(0.145f, 0.004f, 0f), new Vector3(0.012f, 0.02f, 0.30f), acc, 0.2f, 0.5f, false);
        Shape(PrimitiveType.Cube, head, new Vector3(-0.145f, 0.004f, 0f), new Vector3(0.012f, 0.02f, 0.30f), acc, 0.2f, 0.5f, false);
        Shape(PrimitiveType.Cube, head, new Vector3(0f, 0.004f, 0.145f), new Vector3(0.30f, 0.02f, 0.012f), acc, 0.2f, 0.5f, false);
        Shape(PrimitiveType.Cube, head, new Vector3(0f, 0.004f, -0.145f), new Vector3(0.30f, 0.02f, 0.012f), acc, 0.2f, 0.5f, false);

        GameObject arm = Shape(PrimitiveType.Cylinder, head, new Vector3(0.08f, -0.06f, 0f), new Vector3(0.02f, 0.03f, 0.02f), acc, 0.2f, 0.5f, false);
        arm.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        Shape(PrimitiveType.Sphere, head, new Vector3(0.115f, -0.06f, 0f), new Vector3(0.045f, 0.045f, 0.045f), acc, 0.2f, 0.5f, false);

        GameObject screen = Shape(PrimitiveType.Cylinder, head, new Vector3(0f, -0.055f, 0.062f), new Vector3(0.03f, 0.006f, 0.03f), ok, 0f, 0.8f, false);
        screen.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

        Vector3 shoeFrom = new Vector3(0.03f, -0.06f, -0.05f);
        Vector3 shoeTo = new Vector3(0.03f, -0.15f, -0.40f);
        Segment(head, shoeFrom, shoeTo, 0.018f, dark, 0.3f, 0.4f);
        Segment(head, Vector3.Lerp(shoeFrom, shoeTo, 0.45f), shoeTo, 0.032f, rubber, 0f, 0.15f);
        Shape(PrimitiveType.Sphere, head, shoeTo, new Vector3(0.04f, 0.04f, 0.04f), rubber, 0f, 0.15f, false);

        // Applies the current tilt and mount yaw to the new head. Without this call it would stay
        // level, facing the root's yaw.
        UpdateHead(s);
    }

    static void UpdateHead(CWStand s)
    {
        if (s.head == null) return;
        float yaw = float.IsNaN(s.mountYaw) ? s.yaw : s.mountYaw;
        // Sets world rotation. Tilt is negated because a positive Euler X pitches down in Unity,
        // so a positive tilt raises the camera.
        s.head.rotation = Quaternion.Euler(-s.tilt, yaw, 0f);
    }

    static void RemoveStand(string id)
    {
        CWStand s;
        if (stands.TryGetValue(id, out s))
        {
            if (s.root != null) Destroy(s.root.gameObject);
            stands.Remove(id);
            Log.LogInfo("[Stand] Tripod silindi.");
        }
    }

    /// <summary>
    /// Works out the head point from the root and s.height, not from s.head. It therefore follows
    /// s.height at once, before the geometry is rebuilt.
    /// </summary>
    static Vector3 Head(CWStand s)
    {
        return s.root.TransformPoint(0f, s.height, 0f);
    }

    static void CameraPose(CWStand s, out Vector3 pos, out Quaternion rot)
    {
        float yaw = float.IsNaN(s.mountYaw) ? s.yaw : s.mountYaw;
        // The camera sits mountHeight above the head along the head's tilted up axis.
        // mountYawOffset turns only the camera, not the head.
        pos = Head(s) + s.head.up * mountHeight.Value;
        rot = Quaternion.Euler(-s.tilt, yaw + mountYawOffset.Value, 0f);
    }

    /// <summary>
    /// Distance here is measured to the head, while NearestStand measures to the root.
    /// </summary>
    internal static bool IsNearStand(Vector3 p, float range)
    {
        foreach (KeyValuePair<string, CWStand> kv in stands)
        {
            if (kv.Value.root == null) continue;
            if (Vector3.Distance(p, Head(kv.Value)) < range) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the nearest stand whose root is strictly within range and passes its key through id.
    /// With nothing in range, both the result and id are null.
    /// </summary>
    static CWStand NearestStand(Vector3 p, float range, out string id)
    {
        id = null;
        CWStand best = null;
        float bestDist = range;
        foreach (KeyValuePair<string, CWStand> kv in stands)
        {
            CWStand s = kv.Value;
            if (s.root == null) continue;
            float d = Vector3.Distance(p, s.root.position);
            if (d < bestDist)
            {
                bestDist = d;
                best = s;
                id = kv.Key;
            }
        }
        return best;
    }

    /// <summary>
    /// Returns the nearest camera not held by anyone, strictly within range, whether it is mounted
    /// or not.
    /// </summary>
    static VideoCamera FindCameraNear(Vector3 point, float range)
    {
        VideoCamera best = null;
        float bestDist = range;
        VideoCamera[] all = FindObjectsByType<VideoCamera>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            VideoCamera c = all[i];
            if (c.isHeld) continue;
            float d = Vector3.Distance(c.transform.position, point);
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }

    static ItemInstanceData DataOf(VideoCamera c)
    {
        // Reads the non-public m_instanceData field by reflection to get the camera's
        // ItemInstanceData, which carries its GUID.
        FieldInfo f = AccessTools.Field(typeof(VideoCamera), "m_instanceData");
        return (ItemInstanceData)f.GetValue(c);
    }

    static void Adjust(float dh, float dt)
    {
        string id;
        CWStand s = NearestStand(MainCamera.instance.transform.position, UseRange, out id);
        if (s == null) return;

        // New values are clamped before sending. When clamping leaves both unchanged, nothing is
        // sent. For example, height 1.98 + 0.05 clamps to 2.0, and the next press gives 2.0 again,
        // so it stops there.
        float height = Mathf.Clamp(s.height + dh, MinHeight, MaxHeight);
        float tilt = Mathf.Clamp(s.tilt + dt, -MaxTilt, MaxTilt);
        if (Mathf.Approximately(height, s.height) && Mathf.Approximately(tilt, s.tilt)) return;

        // Sends absolute values, not deltas, so every client ends at the same height and tilt.
        Raise(AdjustCode, new object[] { id, height, tilt });
        Say(CWLang.Get(CWText.Height) + ": " + height.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m    " + CWLang.Get(CWText.Tilt) + ": " + tilt.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "°");
    }

    static void ApplyAdjust(string id, float h, float t)
    {
        CWStand s;
        if (!stands.TryGetValue(id, out s) || s.root == null) return;

        // Clamped again on receipt, because the payload comes from another client.
        h = Mathf.Clamp(h, MinHeight, MaxHeight);
        t = Mathf.Clamp(t, -MaxTilt, MaxTilt);
        // The head position is read before s.height changes. Cameras are gathered around where the
        // head was, since Head(s) follows s.height at once.
        Vector3 hp = Head(s);
        bool sizeChanged = !Mathf.Approximately(h, s.height);
        s.height = h;
        s.tilt = t;

        List<MountedCamera> cams = new List<MountedCamera>();
        VideoCamera[] all = FindObjectsByType<VideoCamera>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            VideoCamera c = all[i];
            if (c.isHeld) continue;
            MountedCamera mc = c.GetComponent<MountedCamera>();
            if (mc != null && Vector3.Distance(c.transform.position, hp) < OnStandRange) cams.Add(mc);
        }

        // A height change means a full rebuild because leg lengths and spread depend on it. A
        // tilt-only change just turns the existing head.
        if (sizeChanged)
        {
            Destroy(s.root.gameObject);
            BuildGeometry(s);
        }
        else
        {
            UpdateHead(s);
        }

        // Each camera that was on the stand is moved to the new pose after the geometry is
        // updated.
        foreach (MountedCamera mc in cams)
        {
            Vector3 p;
            Quaternion r;
            CameraPose(s, out p, out r);
            mc.Set(p, r);
        }
    }

    static void TryMountCamera()
    {
        Transform cam = MainCamera.instance.transform;
        string id;
        CWStand s = NearestStand(cam.position, UseRange, out id);
        if (s == null)
        {
            Say(CWLang.Get(CWText.NoStand));
            return;
        }

        VideoCamera c = FindCameraNear(Head(s), MountSearchRange);
        if (c == null)
        {
            Say(CWLang.Get(CWText.NoCameraNear));
            return;
        }

        ItemInstanceData d = DataOf(c);
        // If the camera has no instance data, the GUID is sent as an empty string. The receivers
        // then fall back to finding the nearest camera.
        string guid = d == null ? "" : d.m_guid.ToString();
        // The player's current yaw becomes the mount yaw, so the camera points where the player is
        // facing.
        Raise(MountCode, new object[] { id, guid, cam.eulerAngles.y });
    }

    static bool TryMountNow(string standId, string camGuid, float yaw)
    {
        CWStand s;
        // Returns true when the stand is unknown or its geometry is gone, so a queued mount for a
        // deleted stand is dropped instead of retried.
        if (!stands.TryGetValue(standId, out s) || s.root == null) return true;

        VideoCamera cam = null;
        VideoCamera[] all = FindObjectsByType<VideoCamera>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            VideoCamera c = all[i];
            if (c.isHeld) continue;
            ItemInstanceData d = DataOf(c);
            // Looks for an unheld camera with the matching GUID first. Only then does it fall back
            // to the nearest unheld camera within MountSearchRange of the head.
            if (d != null && d.m_guid.ToString() == camGuid) { cam = c; break; }
        }
        if (cam == null) cam = FindCameraNear(Head(s), MountSearchRange);
        if (cam == null) return false;

        s.mountYaw = yaw;
        UpdateHead(s);

        Vector3 pos;
        Quaternion rot;
        CameraPose(s, out pos, out rot);

        MountedCamera mc = cam.GetComponent<MountedCamera>();
        // The first mount adds the MountedCamera component, and later mounts reuse it.
        if (mc == null) mc = cam.gameObject.AddComponent<MountedCamera>();
        mc.Set(pos, rot);

        Log.LogInfo("[Stand] Kamera oturtuldu.");
        return true;
    }

    static void TryDeleteStand()
    {
        Transform cam = MainCamera.instance.transform;
        string id;
        CWStand s = NearestStand(cam.position, UseRange, out id);
        if (s == null) return;

        // Deletion is refused while any unheld camera sits within OnStandRange of the head, so a
        // mounted camera is not left floating.
        if (FindCameraNear(Head(s), OnStandRange) != null)
        {
            Say(CWLang.Get(CWText.CameraOnStand));
            return;
        }

        Raise(DeleteCode, id);
    }

    /// <summary>
    /// Unlike the stand actions, this is not broadcast. It calls the game's RecordingsHandler
    /// directly for the camera on the nearest stand, passing the local player's view when starting.
    /// </summary>
    static void ToggleRecording()
    {
        string id;
        CWStand s = NearestStand(MainCamera.instance.transform.position, UseRange, out id);
        if (s == null) return;

        VideoCamera c = FindCameraNear(Head(s), OnStandRange);
        if (c == null)
        {
            Say(CWLang.Get(CWText.NoCameraOn));
            return;
        }

        ItemInstanceData d = DataOf(c);
        RecordingsHandler rh = RetrievableSingleton<RecordingsHandler>.Instance;
        // Stops a camera that is recording and starts one only if it has film left. Otherwise it
        // just shows a message.
        if (c.recording)
        {
            Log.LogInfo("[Stand] Kayit durduruluyor.");
            rh.StopRecording(d);
        }
        else if (c.HasFilmLeft)
        {
            Log.LogInfo("[Stand] Kayit baslatiliyor.");
            rh.StartRecording(d, Player.localPlayer.refs.view);
        }
        else
        {
            Say(CWLang.Get(CWText.NoFilm));
        }
    }
}
