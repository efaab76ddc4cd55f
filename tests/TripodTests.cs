/*
 * These tests drive the loaded plug-ins through Game, with a fresh lobby for each case, by feeding
 * it command strings. They then check the screen labels, the log, the spawned transforms, the
 * Photon events sent (codes 190 to 195) and the written config file. State outside a Game is
 * shared, such as PhotonNetwork.Sent, Engine.Labels and the STEAM_LANGUAGE variable, so the
 * assembly runs its tests one at a time. Each Game's Dispose deletes its temp config folder and
 * fails the test if the engine logged exceptions.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

// One test a job, through the loaded plug-ins, driven by the example's commands.
public class TripodTests
{
    /// <summary>
    /// The bounds are inclusive, so an expected 2 accepts anything from 1.99 to 2.01.
    /// </summary>
    private static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.01f, expected + 0.01f);
    /// <summary>
    /// Compares the straight-line distance, which must stay strictly under 0.01, and shows both
    /// vectors when it fails.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"expected {expected}, got {actual}");

    [Fact]
    public void LoaderStartsNewestVersionsAndPatchesTheGame()
    {
        using var g = new Game();
        // The older copy must be skipped, or its patches would compete with the newer one's.
        Assert.Contains("Skipping [CWMod 0.6.1] because a newer version exists (0.7.1)", g.Log);
        // Exactly these two plug-ins must load, in this order.
        Assert.Equal(new[] { "TripodPlugin", "TripodItemPlugin" }, BepInEx.Bootstrap.Chainloader.Plugins.Select(p => p.GetType().Name));
        // The owner id checked here is the one Game unpatches before each new load.
        foreach (var m in new[] { AccessTools.Method(typeof(VideoCamera), "RestartRecordingDelayed"), AccessTools.Method(typeof(RecordingsHandler), "StartRecording"),
                                  AccessTools.Method(typeof(RecordingsHandler), "StopRecording"), AccessTools.Method(typeof(GlobalInputHandler), "CanTakeInput") })
            Assert.Contains("com.example.cwmod", Harmony.GetPatchInfo(m).Owners);
    }

    [Fact]
    public void HoldingTheItemPlantsATripodWhereTheViewMeetsTheFloor()
    {
        using var g = new Game();
        // The eye is 1.6 m up and pitched 30° down, so the view ray meets the floor 1.6 / tan 30°
        // ≈ 2.771 m ahead. A 0.5 s hold only shows the ghost there.
        g.Run("look 0 1.6 0 0 30", "give Tripod", "press Z", "hold Mouse0 0.5");
        Assert.Empty(g.Sent(190)); // item mode: the spawn key does nothing
        var ghost = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "CWMod_TripodGhost");
        Near(new Vector3(0f, 0f, 2.771f), ghost.position);

        // Only one spawn event goes out because the first full hold uses up the item, leaving the
        // second hold nothing to place.
        g.Run("hold Mouse0 1.5", "wait 0.1", "hold Mouse0 1.5", "wait 0.1");
        Assert.Single(g.Sent(190));
        Near(new Vector3(0f, 0f, 2.771f), g.Tripods.Single().position);
        Assert.Contains("slot 0: empty (selected)", g.Run("state"));

        // A second lobby looks 30° up, so the ray never meets the floor. The item stays in the
        // slot and nothing is sent.
        using var sky = new Game();
        Assert.Contains("slot 0: Tripod (selected)", sky.Run("look 0 1.6 0 0 -30", "give Tripod", "hold Mouse0 2", "state"));
        Assert.Empty(sky.Sent(190));
    }

    [Fact]
    public void WithItemModeOffTheSpawnKeyPlacesTripods()
    {
        // With ItemMode off, no item is registered, so "give" fails and the Z key places tripods
        // directly.
        using var g = new Game(itemConfig: "[Item]\nItemMode = false\n");
        Assert.DoesNotContain("[Item] Tripod item registered", g.Log);
        Assert.Contains("no item Tripod", g.Run("give Tripod"));
        // A yaw of 90 turns the same 2.771 m floor hit onto +x and faces the tripod that way.
        g.Run("look 0 1.6 0 90 30", "press Z", "wait 0.1");
        Near(new Vector3(2.771f, 0f, 0f), g.Tripods.Single().position);
        Near(90f, g.Tripods.Single().eulerAngles.y);

        // A miss shows a hint and leaves the tripod count unchanged.
        g.Run("look 0 1.6 0 0 -30", "press Z");
        Assert.Contains("Look at a surface and try again.", g.Screen);
        Assert.Single(g.Tripods);
    }

    [Fact]
    public void MountPutsTheCameraOnTheHeadFacingTheView()
    {
        using var g = new Game();
        // Event 190 builds tripod T1 at (0, 0, 2) with yaw 0. Mounting needs both a camera near
        // the tripod and a tripod near the player.
        g.Run("event 190 T1 0 0 2 0", "look 0 1.6 1 0 10", "press X");
        Assert.Contains("No camera next to the tripod.", g.Screen);
        g.Run("look 10 1.6 10 0 10", "press X");
        Assert.Contains("No tripod nearby.", g.Screen);

        g.Run("camera 0.3 0.2 2 60", "look 0 1.6 1 90 10", "press X", "wait 0.1");
        Assert.True(Game.Mounts(g.Camera));
        // The head's default height is 1.25 m and the camera sits 0.16 m above it, giving 1.41.
        // The yaw follows the view, not the tripod.
        Near(new Vector3(0f, 1.41f, 2f), g.Camera.transform.position);
        Near(90f, g.Camera.transform.eulerAngles.y);
        Near(90f, g.Head.eulerAngles.y);
    }

    [Fact]
    public void HeightAndTiltKeysStopAtTheirLimitsAndTheCameraFollows()
    {
        using var g = new Game();
        var cam = g.Mounted();
        // Holding PageUp long enough stops at the 2 m cap, and the camera follows to 2.16.
        g.Run("hold PageUp 3", "wait 0.1");
        Near(2f, g.Head.position.y);
        Near(2.16f, cam.transform.position.y);
        Assert.Contains("Height: 2.00 m    Tilt: 0°", g.Screen);

        // Height stops at 0.5 m. Tilt stops at 60° down, which the screen shows as -60°.
        g.Run("hold PageDown 4", "hold End 3", "wait 0.1");
        Near(0.5f, g.Head.position.y);
        Near(60f, g.Head.eulerAngles.x);
        Near(60f, cam.transform.eulerAngles.x);
        // The camera keeps its 0.16 m offset along the head's tilted up axis.
        Near(g.Head.position + g.Head.up * 0.16f, cam.transform.position);
        Assert.Contains("Height: 0.50 m    Tilt: -60°", g.Screen);

        // Tilting up stops at 60°, and Euler angles wrap it into 0–360, so it reads 300.
        g.Run("hold Home 6", "wait 0.1");
        Near(300f, g.Head.eulerAngles.x);
    }

    [Fact]
    public void ModifierAndScrollAdjustTheTripodInView()
    {
        using var g = new Game();
        // The view from 1.5 m away aims at the tripod. Shift with one scroll up raises the head
        // 0.05 m, from 1.25 to 1.3.
        g.Run("event 190 T1 0 0 2 0", "look 0 1.6 0.5 0 25", "scroll 1 LeftShift", "wait 0.1");
        Near(1.3f, g.Head.position.y);
        // Three notches down with Control tilt 5° each, giving 15°.
        g.Run("scroll -3 LeftControl", "wait 0.1");
        Near(15f, g.Head.eulerAngles.x);
        // Twenty notches push both values past their limits, so they end clamped at 300° and 2 m.
        g.Run("scroll 20 LeftControl", "wait 0.1", "scroll 20 RightShift", "wait 0.1");
        Near(300f, g.Head.eulerAngles.x);
        Near(2f, g.Head.position.y);

        // Event 193 carries the adjustments. Counting the sends shows that the scrolls below
        // change nothing.
        int sent = g.Sent(193).Count;
        g.Run("look 0 1.6 0.5 0 0", "scroll 1", "look 0 1.6 0.5 180 0", "scroll -1 LeftShift", "wait 0.1");
        Assert.Equal(sent, g.Sent(193).Count); // no modifier, or no tripod in view: nothing
    }

    [Fact]
    public void RecordKeyStartsAndStopsAndNeedsFilm()
    {
        using var g = new Game();
        g.Run("event 190 T1 0 0 2 0", "look 0 1.6 1 0 10", "press R");
        Assert.Contains("No camera on the tripod.", g.Screen);

        // With 3 s of film, the second recording below runs until the film is gone.
        var cam = g.Mounted(film: 3f);
        g.Run("press R", "wait 1");
        Assert.True(cam.recording);
        Assert.Contains("[StartRecording] camera=" + cam.Guid + " playerView=1", g.Log);
        g.Run("press R", "wait 0.1");
        Assert.False(cam.recording);

        g.Run("press R", "wait 3");
        Assert.False(cam.recording); // the film ran out
        g.Run("press R");
        Assert.Contains("No film left.", g.Screen);
    }

    [Fact]
    public void TimerCountsDownThenRecords()
    {
        using var g = new Game();
        var cam = g.Mounted();
        // The countdown shows whole seconds rounded up, so 2.5 s left reads 3. A second press of Y
        // cancels it.
        g.Run("press Y");
        Assert.Equal("Recording starts in\n5", g.Screen);
        g.Run("wait 2.5");
        Assert.Equal("Recording starts in\n3", g.Screen);
        g.Run("press Y");
        Assert.Equal("Timer cancelled.", g.Screen);
        g.Run("wait 3");
        Assert.False(cam.recording);

        // Recording starts at 5 s, not before: it is still off at 4.9 s and on at 5.1 s.
        g.Run("press Y", "wait 4.9");
        Assert.False(cam.recording);
        g.Run("wait 0.2");
        Assert.True(cam.recording);
        g.Run("press Y");
        Assert.Contains("Already recording.", g.Screen);
    }

    [Fact]
    public void AutoStopEndsATripodRecording()
    {
        // With AutoStopSeconds at 3, recording is still on at 2.9 s and off at 3.1 s.
        using var g = new Game(config: "[Timer]\nAutoStopSeconds = 3\n");
        var cam = g.Mounted();
        g.Run("press R", "wait 2.9");
        Assert.True(cam.recording);
        Assert.Contains("[Stand] Auto-stop.", g.Run("wait 0.2"));
        Assert.False(cam.recording);
    }

    [Fact]
    public void RemoteStopWorksFromAnyDistance()
    {
        using var g = new Game();
        var cam = g.Mounted();
        // The player is about 113 m from the tripod, yet U still stops it.
        g.Run("press R", "look 80 1.6 80 0 0", "press U", "wait 0.1");
        Assert.False(cam.recording);
        g.Run("press U");
        Assert.Contains("No tripod is recording.", g.Screen);
    }

    [Fact]
    public void DeleteIsBlockedByACameraThenRemovesTheTripodAndGivesTheItemBack()
    {
        using var g = new Game();
        var cam = g.Mounted();
        g.Run("press Delete", "wait 0.1");
        Assert.Contains("Camera on it! Tripod can't be deleted.", g.Screen);
        Assert.Single(g.Tripods);

        // Deletion is allowed once the camera is held, because the camera is then treated as no
        // longer on the tripod.
        cam.GetComponent<ItemInstance>().isHeld = true; // a player picked it up
        g.Run("press Delete", "wait 0.1");
        var delete = g.Sent(191).Single();
        // Event 191 carries the tripod id to every client, and then the item returns to the slot.
        Assert.Equal(("T1", Photon.Realtime.ReceiverGroup.All), (delete.content, delete.options.Receivers));
        Assert.Empty(g.Tripods);
        Assert.Contains("slot 0: Tripod", g.Run("state"));
    }

    [Fact]
    public void KeyMenuRebindsKeysAndBlocksTheGame()
    {
        using var g = new Game();
        var cam = g.Mounted();
        // While the menu is open, the patched CanTakeInput blocks game input.
        g.Run("press Insert");
        Assert.Contains("Tripod controls", g.Screen);
        Assert.Contains("Shift + Scroll Up", g.Screen);
        Assert.False(GlobalInputHandler.CanTakeInput());

        // R does nothing while the menu is open. DownArrow selects the record binding, and Return
        // starts a rebind that refuses Z because Z is taken.
        g.Run("press R", "press DownArrow", "press Return", "press Z");
        Assert.False(cam.recording);
        Assert.Contains("Already used by: Place tripod", g.Screen);
        // Return retries the rebind, T binds, and Insert closes the menu. T then records, and the
        // new key is written to the config.
        g.Run("press Return", "press T", "press Insert", "press T", "wait 0.1");
        Assert.True(GlobalInputHandler.CanTakeInput());
        Assert.True(cam.recording);
        Assert.Contains("ToggleRecordKey = T", File.ReadAllText(Path.Combine(g.ConfigDir, "com.example.cwmod.cfg")));

        // Backspace on that row restores the default R.
        g.Run("press Insert", "press DownArrow", "press Backspace");
        Assert.Contains("ToggleRecordKey = R", File.ReadAllText(Path.Combine(g.ConfigDir, "com.example.cwmod.cfg")));
    }

    [Fact]
    public void MasterAnswersARequestWithTheTripodsAndTheirCameras()
    {
        using var g = new Game();
        var cam = g.Mounted();
        // Event 194 is a request from actor 2. The master answers only that actor, first with the
        // tripod state and then with its camera mount.
        g.Run("event 194", "wait 0.1");
        var sync = g.Sent(195).Single();
        Assert.Equal(new[] { 2 }, sync.options.TargetActors);
        // The reply holds the id, the position, the yaw, the 1.25 m height and the remaining
        // fields as sent.
        Assert.Equal(new object[] { "T1", 0f, 0f, 2f, 0f, 1.25f, 0f, 0f }, (object[])sync.content);
        var mount = g.Sent(192).Last();
        Assert.Equal(new[] { 2 }, mount.options.TargetActors);
        Assert.Equal(new object[] { "T1", cam.Guid.ToString(), 0f }, (object[])mount.content);
    }

    [Fact]
    public void GuestAsksForTripodsBuildsThemOnceAndMountsTheirCameraWhenItAppears()
    {
        // A guest asks the master for tripods as soon as it joins.
        using var g = new Game(guest: true);
        var request = g.Sent(194).Single();
        Assert.Equal(Photon.Realtime.ReceiverGroup.MasterClient, request.options.Receivers);
        // The duplicate 195 builds only one tripod. A tilt of 10 lands as 350, the sign flipped.
        // The mount waits because no camera exists yet.
        g.Run("event 195 T1 0 0 2 0 1.5 10 NaN", "event 195 T1 0 0 2 0 1.5 10 NaN", "event 192 T1 some-camera 45", "wait 1");
        Near(1.5f, g.Head.position.y);
        Near(350f, g.Head.eulerAngles.x);

        // Once a camera appears, it is mounted with the 45° yaw from the event.
        g.Run("camera 0.3 0.5 2", "wait 0.6");
        Assert.True(Game.Mounts(g.Camera));
        Near(45f, g.Camera.transform.eulerAngles.y);
    }

    [Fact]
    public void CamerasPutDownNearATripodDoNotAutoRecord()
    {
        using var g = new Game();
        // Only the camera put down next to the tripod loses its automatic recording, and the log
        // records exactly one such cancellation.
        g.Run("event 190 T1 0 0 2 0", "wait 0.1", "camera 0.2 1 2", "camera 10 0.2 10", "wait 1");
        var cams = UnityEngine.Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None);
        Assert.False(cams.Single(c => c.transform.position.x < 1f).recording);
        Assert.True(cams.Single(c => c.transform.position.x > 1f).recording);
        Assert.Single(g.Log.Split('\n'), l => l.Contains("automatic 4 second recording cancelled"));
    }

    [Fact]
    public void LanguageComesFromTheConfigThenSteamThenEnglish()
    {
        // A config language wins over Steam. Steam names map to languages, and unsupported ones
        // like Polish fall back to English.
        foreach (var (config, steam, expected) in new[]
        {
            ("[General]\nLanguage = de\n", "french", "Kein Stativ in der Nähe."),
            (null, "german", "Kein Stativ in der Nähe."),
            (null, "latam", "No hay ningún trípode cerca."),
            (null, "polish", "No tripod nearby."),
            (null, null, "No tripod nearby."),
            ("[General]\nLanguage = pl\n", null, "No tripod nearby."),
        })
        {
            // The variable is cleared in finally so that later games do not inherit it.
            Environment.SetEnvironmentVariable("STEAM_LANGUAGE", steam);
            try
            {
                using var g = new Game(config: config);
                g.Run("press X");
                Assert.Equal(expected, g.Screen);
            }
            finally { Environment.SetEnvironmentVariable("STEAM_LANGUAGE", null); }
        }
    }
}

// The rules and error paths the jobs rest on.
public class RuleTests
{
    [Fact]
    public void MalformedOrNonFiniteEventsAreIgnoredAndAdjustsAreClamped()
    {
        // Every event here is short, non-finite or badly formed, so none of them builds a tripod.
        using var g = new Game();
        g.Run("event 190", "event 190 T9 0 0", "event 190 T9 NaN 0 2 0", "event 190 9 0 0 2 0", "event 190 T9 0 Infinity 2 0",
              "event 195 T9 0 0 2 0 1 0 x", "event 195 T9 0 0 2 0 NaN 0 0", "event 191", "event 191 5", "wait 0.1");
        Assert.Empty(g.Tripods);

        // A second 190 for T1 cannot move it, and the NaN or short 193 and 192 events leave the
        // head untouched.
        g.Run("event 190 T1 0 0 2 0", "event 190 T1 5 0 5 0", "wait 0.1", "event 193 T1 NaN 0", "event 193 T1 1", "event 192 T1 cam NaN", "wait 0.1");
        Assert.Equal(new Vector3(0f, 1.25f, 2f).ToString(), g.Head.position.ToString());
        // Height 9 clamps to 2 m, and tilt -100, flipped in sign, clamps to 60° down.
        g.Run("event 193 T1 9 -100", "wait 0.1");
        Assert.Equal(new Vector3(0f, 2f, 2f).ToString(), g.Head.position.ToString());
        Assert.InRange(g.Head.eulerAngles.x, 59.99f, 60.01f);
    }

    [Fact]
    public void LeavingTheRoomDropsTimersAndTheMenu()
    {
        // After leaving the room, the running timer and the open menu are dropped. After rejoining
        // and waiting past the countdown, nothing records, input is free and the screen is blank.
        using var g = new Game();
        var cam = g.Mounted();
        g.Run("press Y", "press Insert");
        PhotonNetwork.LeaveRoom();
        g.Run("wait 0.1");
        PhotonNetwork.JoinRoom(PhotonNetwork.MasterActorNumber);
        g.Run("wait 6");
        Assert.False(cam.recording);
        Assert.True(GlobalInputHandler.CanTakeInput());
        Assert.Equal("", g.Screen);
    }
}
