// The host's part, since there is no game here: sets up the stand-in lobby, starts CWMod.dll's plug-ins through the
// stand-in BepInEx loader, then runs frames at 60 per second on commands, one a line (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public sealed class Host
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly TextWriter output;
    /// <summary>
    /// How many entries of PhotonNetwork.Sent the "sent" command has already printed, so each
    /// "sent" prints only the events raised since the previous one.
    /// </summary>
    private int sentSeen;

    /// <summary>
    /// Order matters: the listener is set first so log lines written during the plug-ins' Awake
    /// reach the output. The lobby is built before the plug-ins load so their player, camera and
    /// room already exist. Without --guest the host joins as master actor 1, with it as actor 2.
    /// One Engine.Step then runs before any command is read.
    /// </summary>
    public Host(Assembly plugins, bool guest, TextWriter output)
    {
        this.output = output;
        ManualLogSource.Listener = output.WriteLine;
        Lobby.Setup(!guest);
        Chainloader.LoadPlugins(plugins);
        Engine.Step();
    }

    public void Run(string line)
    {
        // Text after '#' is a comment. Splitting with a null separator breaks on whitespace, so
        // "hold LeftShift 0.5  # plant" gives ["hold", "LeftShift", "0.5"]. A blank or
        // comment-only line gives no words and is ignored.
        int hash = line.IndexOf('#');
        var a = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        switch (a[0])
        {
            case "wait": Engine.Run(F(a[1])); break;
            // The key is down for exactly one Engine.Step and released before the next command.
            case "press": Input.SetKey(Key(a[1]), true); Engine.Step(); Input.SetKey(Key(a[1]), false); break;
            case "hold": Input.SetKey(Key(a[1]), true); Engine.Run(F(a[2])); Input.SetKey(Key(a[1]), false); break;
            // An optional third word is a key held only during the single step that carries the
            // scroll delta: "scroll 1 LeftShift" is one notch with Shift down.
            case "scroll":
                if (a.Length > 2) Input.SetKey(Key(a[2]), true);
                Input.SetScroll(F(a[1]));
                Engine.Step();
                if (a.Length > 2) Input.SetKey(Key(a[2]), false);
                break;
            // Arguments are x y z, then yaw, then pitch.
            case "look": Lobby.Look(new Vector3(F(a[1]), F(a[2]), F(a[3])), F(a[4]), F(a[5])); break;
            // Arguments are x y z and optional film in seconds, which defaults to 90.
            case "camera": Lobby.PutCamera(new Vector3(F(a[1]), F(a[2]), F(a[3])), a.Length > 4 ? F(a[4]) : 90f); break;
            // Lobby.Give returns false both for an unknown display name and when no slot is free,
            // hence the combined message.
            case "give": if (!Lobby.Give(a[1])) output.WriteLine("no item " + a[1] + " (or the inventory is full)"); break;
            case "event":
                // The event appears to come from the other player: actor 2 when this client is
                // master, otherwise master actor 1. Receive only queues it, and this command runs
                // no frame.
                PhotonNetwork.Receive(byte.Parse(a[1], Inv), Content(a.Skip(2).ToArray()), PhotonNetwork.IsMasterClient ? 2 : PhotonNetwork.MasterActorNumber);
                break;
            case "sent":
                // Shows the target actors when the event named them, otherwise its receiver group.
                foreach (var e in PhotonNetwork.Sent.Skip(sentSeen))
                    output.WriteLine("sent " + e.code + " to " + (e.options.TargetActors != null ? "actors " + string.Join(",", e.options.TargetActors) : e.options.Receivers.ToString()) + ": " + Show(e.content));
                sentSeen = PhotonNetwork.Sent.Count;
                break;
            case "screen": foreach (var text in Engine.Labels) output.WriteLine("| " + text); break;
            case "state": State(); break;
            default: output.WriteLine("unknown command: " + a[0]); break;
        }
    }

    private static float F(string s) => float.Parse(s, Inv);
    private static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

    // No ARG: null; one non-number: a string; otherwise an object[] of strings and floats.
    private static object Content(string[] args)
    {
        if (args.Length == 0) return null;
        // "event 5 on" sends the string "on", "event 5 7" sends [7], and "event 5 3 hi" sends [3,
        // "hi"].
        if (args.Length == 1 && !float.TryParse(args[0], NumberStyles.Float, Inv, out _)) return args[0];
        return args.Select(s => float.TryParse(s, NumberStyles.Float, Inv, out var f) ? (object)f : s).ToArray();
    }

    /// <summary>
    /// Formats nested arrays recursively, and floats with at most three decimals, so 1/3 prints as
    /// 0.333.
    /// </summary>
    private static string Show(object o) => o switch
    {
        null => "null",
        object[] arr => "[" + string.Join(", ", arr.Select(Show)) + "]",
        float f => f.ToString("0.###", Inv),
        _ => Convert.ToString(o, Inv),
    };

    private void State()
    {
        // Tripods are found by the object name "CWMod_Tripod". First throws when a tripod has no
        // "Head" child or no renderer with _EMISSION enabled.
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "CWMod_Tripod"))
        {
            var head = t.Cast<Transform>().First(c => c.name == "Head");
            var led = head.gameObject.GetComponentsInChildren<Renderer>().First(r => r.sharedMaterial.IsKeywordEnabled("_EMISSION"));
            output.WriteLine($"tripod at {t.position} head {head.position} rot {head.eulerAngles} led #{ColorUtility.ToHtmlStringRGB(led.sharedMaterial.color)}");
        }
        foreach (var c in UnityEngine.Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None))
        {
            // Matched by type name, so no reference to the plug-in's MountedCamera type is needed.
            bool mounted = c.GetComponents<Component>().Any(k => k.GetType().Name == "MountedCamera");
            output.WriteLine($"camera {c.Guid.ToString().Substring(0, 8)} at {c.transform.position} rot {c.transform.eulerAngles} held={c.isHeld} mounted={mounted} recording={c.recording} film={c.FilmLeft.ToString("0.0", Inv)}s");
        }
        Player.localPlayer.TryGetInventory(out var inv);
        foreach (var s in inv.slots)
            output.WriteLine($"slot {s.SlotID}: {s.ItemInSlot?.item.displayName ?? "empty"}{(s.SlotID == Player.localPlayer.data.selectedItemSlot ? " (selected)" : "")}");
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        // The first argument not starting with "--" names a command file; without one, commands
        // come from standard input.
        bool guest = args.Contains("--guest");
        string file = args.FirstOrDefault(a => !a.StartsWith("--"));
        // CWMod.dll is loaded from the program's own folder, not the working directory.
        var plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CWMod.dll"));
        var host = new Host(plugins, guest, Console.Out);
        using (var input = file == null ? Console.In : new StreamReader(file))
            for (string line; (line = input.ReadLine()) != null;)
                host.Run(line);
        return 0;
    }
}
