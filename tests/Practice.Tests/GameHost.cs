using System.Diagnostics;
using BepInEx.Logging;
using ifapp.Game.Runtime;
using ifapp.Game.Scenes;

namespace Practice.Tests;

/// <summary>Loads the plug-in once into the stand-in host, as the runner does, and opens songs.</summary>
static class GameHost
{
    static readonly List<string> log = new(), all = new();
    static bool loaded;
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "practice-tests-" + Environment.ProcessId);
    public static string SampleChart => Path.Combine(AppContext.BaseDirectory, "sample.chart");
    public static string ShortChart => Path.Combine(AppContext.BaseDirectory, "short.chart");
    public static string MistakesChart => Path.Combine(AppContext.BaseDirectory, "mistakes.chart");
    public static string ConfigFile => Path.Combine(Root, "BepInEx", "config", "InFalsusPractice.cfg");

    public static void Start()
    {
        if (loaded) return;
        loaded = true;
        ManualLogSource.Written += line => { lock (log) { log.Add(line); all.Add(line); } };
        Player.LoadPlugin(Root, Path.Combine(AppContext.BaseDirectory, "InFalsusPractice.dll"));
    }

    /// <summary>Leaves any song, opens the chart and plays until the song is running.</summary>
    public static GameScene Song(string chart = null, double seconds = 1.2)
    {
        Start();
        GameScene._xn?.Leave();
        Player.Wait(0.05);
        lock (log) log.Clear();
        var scene = ifapp.Game.Runtime.Song.Open(chart ?? SampleChart);
        Player.Wait(seconds);
        return scene;
    }

    public static string Log { get { lock (log) return string.Join("\n", log); } }

    /// <summary>Every line since the plug-in was loaded.</summary>
    public static string[] AllLog { get { lock (log) return all.ToArray(); } }

    /// <summary>Turns practice on with F9 and opens the panel with F8.</summary>
    public static void PracticeWithPanel() { Player.Key("F9"); Player.Key("F8"); Player.Wait(0.2); }

    /// <summary>Runs frames until the condition holds, for at most the given seconds.</summary>
    public static bool Until(Func<bool> condition, double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (!condition()) { if (clock.Elapsed.TotalSeconds > seconds) return false; Player.Wait(0.02); }
        return true;
    }

    public static bool Shown(string start) => UnityEngine.GUI.Drawn.Any(d => d.Text != null && d.Text.StartsWith(start));

    /// <summary>Clicks the n-th control (from 0) drawn with that text.</summary>
    public static void ClickNth(string text, int n)
    {
        var found = UnityEngine.GUI.Drawn.Where(d => d.Text == text).ElementAt(n);
        Player.Click(found.Rect.x + found.Rect.width / 2, found.Rect.y + found.Rect.height / 2);
    }

    /// <summary>Starts the README's runner in a fresh process, in a game folder of its own, with a script.</summary>
    public static string Run(string folder, params string[] script)
    {
        var output = AppContext.BaseDirectory;
        var runner = Path.GetFullPath(Path.Combine(output, "../../../../../stubs/Run/bin", new DirectoryInfo(output).Parent!.Name, "net10.0/Run.dll"));
        Directory.CreateDirectory(folder);
        var scriptPath = Path.Combine(folder, "script.txt");
        File.WriteAllLines(scriptPath, script.Append("quit"));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { runner, SampleChart, scriptPath }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var text = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return text.Result + errors;
    }
}
