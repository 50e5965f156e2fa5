// The runner: not the real mod loader or game. It makes a game folder, loads the plug-in as BepInEx
// does, opens the song from a chart file and runs frames in real time, reading a script of what a
// player does (from a file, or from standard input). Usage: Run <chart> [<script>]
using System.Globalization;
using ifapp.Game.Runtime;

if (args.Length < 1) { Console.Error.WriteLine("usage: Run <chart> [<script>]"); return 2; }
var plugin = Path.Combine(AppContext.BaseDirectory, "InFalsusPractice.dll");
Player.LoadPlugin("game", plugin);
Song.Open(args[0]);
var lines = args.Length > 1 ? File.ReadLines(args[1]) : ReadInput();
static IEnumerable<string> ReadInput() { string line; while ((line = Console.ReadLine()) != null) yield return line; }
double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
foreach (var raw in lines)
{
    var line = raw.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    var part = line.Split(' ', 2);
    var rest = part.Length > 1 ? part[1].Trim() : "";
    var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (part[0])
        {
            case "wait": Player.Wait(Number(rest)); break;
            case "key": Player.Key(rest); break;
            case "click" when words.Length >= 2 && float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y):
                Player.Click(x, y, words.Contains("shift"), words.Contains("ctrl")); break;
            case "click": if (!Player.Click(rest)) Console.WriteLine($"nothing drawn with the text \"{rest}\""); break;
            case "wheel": Player.Wheel((float)Number(words[0]), (float)Number(words[1]), (float)Number(words[2])); break;
            case "screen": Console.Write(Player.Screen()); break;
            case "state": Console.Write(Player.State()); break;
            case "pause": Player.Pause(); break;
            case "resume": Player.Resume(); break;
            case "screenshot": Player.Screenshot(rest == "fail"); break;
            case "leave": Player.Leave(); break;
            case "quit": return 0;
            default: Console.WriteLine("unknown command: " + part[0]); break;
        }
    }
    catch (Exception error) when (error is FormatException or IndexOutOfRangeException or ArgumentException)
    { Console.WriteLine("bad command: " + error.Message); }
}
return 0;
