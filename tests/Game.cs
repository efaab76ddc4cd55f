using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One clean lobby with CWMod.dll's plug-ins loaded the way the example loads them. Each game loads its own copy
// of the plug-in (its statics start afresh) and undoes the patches of the one before.
public sealed class Game : IDisposable
{
    private readonly StringWriter log = new StringWriter();
    private readonly string configDir = Path.Combine(Path.GetTempPath(), "cwmod-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Host host;

    public Game(bool guest = false, string itemConfig = null, string config = null)
    {
        Directory.CreateDirectory(configDir);
        BepInEx.Paths.ConfigPath = configDir;
        if (config != null) File.WriteAllText(Path.Combine(configDir, "com.example.cwmod.cfg"), config);
        if (itemConfig != null) File.WriteAllText(Path.Combine(configDir, "com.example.cwmod.item.cfg"), itemConfig);
        new Harmony("tests").UnpatchAll("com.example.cwmod");
        var plugins = new AssemblyLoadContext(null).LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "CWMod.dll"));
        host = new Host(plugins, guest, log);
    }

    public string Log => log.ToString();
    public string ConfigDir => configDir;
    public string Screen => string.Join("\n", Engine.Labels);

    // Runs the example's commands; returns what they and the plug-ins printed.
    public string Run(params string[] lines)
    {
        int start = log.GetStringBuilder().Length;
        foreach (var line in lines) host.Run(line);
        return log.ToString().Substring(start);
    }

    // Tripod T1 at (0, 0, 2), a camera with this much film mounted on it, the view 1 m in front of it.
    public VideoCamera Mounted(float film = 60f)
    {
        Run("event 190 T1 0 0 2 0", "wait 0.1", $"camera 0.3 0.2 2 {film}", "look 0 1.6 1 0 10", "wait 1", "press X", "wait 0.1");
        return Camera;
    }

    public Transform[] Tripods => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "CWMod_Tripod").ToArray();
    public Transform Head => Tripods.Single().Cast<Transform>().Single(t => t.name == "Head");
    public VideoCamera Camera => UnityEngine.Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None).Single();
    public List<(byte code, object content, Photon.Realtime.RaiseEventOptions options)> Sent(byte code) => PhotonNetwork.Sent.Where(e => e.code == code).ToList();

    public static bool Mounts(VideoCamera c) => c.GetComponents<Component>().Any(k => k.GetType().Name == "MountedCamera");

    public void Dispose()
    {
        Directory.Delete(configDir, true);
        Assert.Empty(Engine.Exceptions);
    }
}
