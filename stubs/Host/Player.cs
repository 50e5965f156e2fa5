// Stand-in for what a player and the mod loader do, for the runner and the tests: not the real loader.
// It loads the plug-in as BepInEx does, runs frames in real time, holds keys (through the user32
// stand-in), clicks and scrolls at points, and prints what the screen and the game show.
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ifapp.Game.Scenes;
using UnityEngine;

namespace ifapp.Game.Runtime
{
    public static class Player
    {
        [DllImport("user32.dll")] static extern void StandInHoldKey(int key, int down);

        /// <summary>The loader's part: the game folder, then the [BepInPlugin] class of the assembly, made and loaded.</summary>
        public static BasePlugin LoadPlugin(string gameRoot, string assemblyPath)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            var type = Assembly.LoadFrom(assemblyPath).GetTypes().First(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var plugin = (BasePlugin)Activator.CreateInstance(type)!;
            plugin.Load();
            return plugin;
        }

        public const double FrameSeconds = 1 / 60.0;

        /// <summary>Runs frames in real time for the given seconds (at least one frame).</summary>
        public static void Wait(double seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            do { GameLoop.Frame(); Thread.Sleep((int)(FrameSeconds * 1000)); } while (clock.Elapsed.TotalSeconds < seconds);
        }

        /// <summary>Windows virtual-key code of a key name: letters, digits, F1-F24, Ctrl, Alt, Shift, Esc, Space, Enter, PrintScreen.</summary>
        public static int KeyCode(string name) => name.Trim().ToUpperInvariant() switch
        {
            "CTRL" or "CONTROL" => 17, "ALT" => 18, "SHIFT" => 16, "ESC" or "ESCAPE" => 27, "SPACE" => 32, "ENTER" => 13, "PRINTSCREEN" => 0x2C,
            var f when f.Length > 1 && f[0] == 'F' && int.TryParse(f[1..], out var n) && n is >= 1 and <= 24 => 111 + n,
            var c when c.Length == 1 && char.IsLetterOrDigit(c[0]) => c[0],
            var other => throw new ArgumentException("unknown key " + other)
        };

        /// <summary>Presses a key or chord such as "Ctrl+K": held for a few frames, then released.</summary>
        public static void Key(string chord)
        {
            var keys = chord.Split('+').Select(KeyCode).ToArray();
            foreach (var key in keys) StandInHoldKey(key, 1);
            Wait(0.1);
            foreach (var key in keys) StandInHoldKey(key, 0);
            Wait(0.05);
        }

        /// <summary>A left click at a point: the press in one frame, the release in the next.</summary>
        public static void Click(float x, float y, bool shift = false, bool control = false)
        {
            GameLoop.Mouse = new Vector2(x, y);
            GameLoop.Frame(new[] { new Event { type = EventType.MouseDown, mousePosition = GameLoop.Mouse, shift = shift, control = control } });
            GameLoop.Frame(new[] { new Event { type = EventType.MouseUp, mousePosition = GameLoop.Mouse, shift = shift, control = control } });
            Wait(0.05);
        }

        /// <summary>Clicks the centre of the control last drawn with that text; false when none is on screen.</summary>
        public static bool Click(string text)
        {
            var found = GUI.Drawn.LastOrDefault(d => d.Text == text);
            if (found == null) return false;
            Click(found.Rect.x + found.Rect.width / 2, found.Rect.y + found.Rect.height / 2);
            return true;
        }

        public static void Wheel(float x, float y, float notches)
        {
            GameLoop.Mouse = new Vector2(x, y);
            GameLoop.Frame(new[] { new Event { type = EventType.ScrollWheel, mousePosition = GameLoop.Mouse, delta = new Vector2(0, notches * 3) } });
            Wait(0.05);
        }

        static string R(Rect r) => string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0}, {2:0} x {3:0})", r.x, r.y, r.width, r.height);

        /// <summary>What the last Repaint drew: each text with its rect, and textures larger than a corner or fill by size.</summary>
        public static string Screen()
        {
            var text = new StringBuilder();
            foreach (var d in GUI.Drawn)
                if (d.Text != null) text.Append('"').Append(d.Text.Replace("\n", "\\n")).Append("\" ").Append(R(d.Rect)).Append('\n');
                else if (d.Texture != null && d.Texture.width * d.Texture.height > 256) text.Append($"[texture {d.Texture.width}x{d.Texture.height}] ").Append(R(d.Rect)).Append('\n');
            return text.ToString();
        }

        /// <summary>The game's side: scene state, audio, offsets and the judgements so far.</summary>
        public static string State()
        {
            var scene = GameScene._xn;
            if (scene == null) return Song.Current != null && Song.Current.isActiveAndEnabled ? "scene: results\n" : "scene: none\n";
            var audio = scene._gN; var clock = audio._DvA; var controller = GameScene._DN;
            return string.Format(CultureInfo.InvariantCulture,
                "scene: song {0} state {1}\naudio: position {2:0.000} s, speed {3:0.00}, {4}\nchart: time {5:0.000} s, judgement offset {6} ms, track offset {7} ms\njudged: {8} of {9}\n",
                scene.Chart.BaseName, (int)scene._lN, audio._miA(), clock._IvA, audio._IiA() ? "playing" : "paused", controller._WEA, controller._VEA, scene.track._rnA, controller._UEA._CCb, controller._UEA._cCb);
        }
    }
}
