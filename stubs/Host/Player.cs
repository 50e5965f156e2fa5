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

        /// <summary>
        /// The game starts (its native save methods, its FMOD library in the game folder), then the
        /// loader's part: the [BepInPlugin] class of the assembly, made and loaded.
        /// </summary>
        public static BasePlugin LoadPlugin(string gameRoot, string assemblyPath)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            var fmod = Path.Combine(Paths.GameRootPath, "infalsus_Data", "Plugins", "x86_64");
            Directory.CreateDirectory(fmod);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "fmodstudio.dll"), Path.Combine(fmod, "fmodstudio.dll"), true);
            Saves.Register();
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

        /// <summary>Clicks the centre of the control last drawn with that text (or, failing that, starting with it); false when none is on screen.</summary>
        public static bool Click(string text)
        {
            var found = GUI.Drawn.LastOrDefault(d => d.Text == text) ?? GUI.Drawn.LastOrDefault(d => d.Text != null && d.Text.StartsWith(text, StringComparison.Ordinal));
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

        /// <summary>Opens the game's pause menu.</summary>
        public static void Pause() { GameScene._xn?.OpenPause(); Wait(0.05); }

        /// <summary>Presses the pause menu's resume button.</summary>
        public static void Resume() { GameScene._xn?.pauseLayer.ResumeClicked(); Wait(0.05); }

        /// <summary>Leaves the results screen, as its quit button does.</summary>
        public static void Leave() { if (Song.Current != null && Song.Current.isActiveAndEnabled) Song.Current.Close(); Wait(0.05); }

        /// <summary>Runs the game's own screenshot routine (a step a frame), which fails when asked to.</summary>
        public static void Screenshot(bool fail = false) { ScreenshotTaker.Instance.Fail = fail; ScreenshotTaker.Instance.Capture(); GameLoop.Frame(); }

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

        /// <summary>The game's side: scene state, audio, offsets, the DSPs on the music channel, judgements and saved results.</summary>
        public static unsafe string State()
        {
            var text = new StringBuilder();
            var scene = GameScene._xn;
            if (scene == null) text.Append(Song.Current != null && Song.Current.isActiveAndEnabled ? "scene: results\n" : "scene: none\n");
            else
            {
                var audio = scene._gN; var clock = audio._DvA; var controller = GameScene._DN;
                text.AppendFormat(CultureInfo.InvariantCulture,
                    "scene: song {0} state {1}{2}\naudio: position {3:0.000} s, speed {4:0.00}, {5}\nchart: time {6:0.000} s, judgement offset {7} ms, track offset {8} ms, hard fail {9}\njudged: {10} of {11}\n",
                    scene.Chart.BaseName, (int)scene._lN, scene.pauseLayer.enabled ? ", pause menu open" : "", audio._miA(), clock._IvA, audio._IiA() ? "playing" : "paused",
                    controller._WEA, controller._VEA, scene.track._rnA, controller._UEA._aCb ? "on" : "off", controller._UEA._CCb, controller._UEA._cCb);
                // The channel block: paused, DSP count, then the DSPs (type, resets, eight parameters).
                var channel = (byte*)audio._bvA._iwA._rUA;
                int count = *(int*)(channel + 4);
                text.Append("channel DSPs: ").Append(count == 0 ? "none" : "").Append('\n');
                for (int i = 0; i < count; i++)
                {
                    var dsp = *(byte**)(channel + 8 + i * IntPtr.Size);
                    var parameters = (float*)(dsp + 8);
                    text.AppendFormat(CultureInfo.InvariantCulture, "  type {0}{1}: pitch {2:0.0000}, fft {3}\n", *(int*)dsp, *(int*)dsp == 13 ? " (pitch shift)" : "", parameters[0], parameters[1]);
                }
            }
            lock (Saves.Saved) text.Append("saved: ").Append(Saves.Saved.Count == 0 ? "nothing" : string.Join("; ", Saves.Saved)).Append('\n');
            return text.ToString();
        }
    }
}
