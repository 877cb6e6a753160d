using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using Xunit;

// The engine stand-in is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One game session a test, played through the example's commands with its own config folder; disposing it
// unloads the plugin, so its Harmony patch is taken off.
public abstract class Session : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new();
    private readonly string _configDirectory = Directory.CreateTempSubdirectory("peakshop").FullName;

    protected Session()
    {
        Paths.ConfigPath = _configDirectory;
        Console.SetOut(_output);
    }

    protected string ConfigFile => Path.Combine(_configDirectory, "dratevia.PEAKShop.cfg");

    public void Dispose()
    {
        Game.Stop();
        Console.SetOut(_console);
        Directory.Delete(_configDirectory, true);
    }

    // Written before the first command, as a user edits the file between runs.
    protected void Configure(string text) => File.WriteAllText(ConfigFile, text);

    // Plays the commands, starting the game at the first; returns what they printed.
    protected string Play(params string[] commands)
    {
        var start = _output.GetStringBuilder().Length;
        foreach (var command in commands) Game.Play(command);
        return _output.ToString()[start..];
    }

    protected static string Encode(string config) => Convert.ToBase64String(Encoding.UTF8.GetBytes(config));

    // The first line of the screen (after the line that starts with `after`) that starts with `control`.
    protected static string Line(string screen, string control, string? after = null) =>
        screen.Split('\n').SkipWhile(line => after != null && !line.StartsWith(after)).Skip(after == null ? 0 : 1)
            .First(line => line.StartsWith(control)).Trim();

    // The click on the centre of that control.
    protected static string ClickOn(string screen, string control, string? after = null)
    {
        var rect = Regex.Match(Line(screen, control, after), @"at \(([\d.]+), ([\d.]+), ([\d.]+), ([\d.]+)\)").Groups;
        float Part(int i) => float.Parse(rect[i].Value);
        return $"click {Part(1) + Part(3) / 2} {Part(2) + Part(4) / 2}";
    }

    protected static string BuyClick(string screen, string item) => ClickOn(screen, "Button \"Buy\"", $"Label \"{item}\"");

    protected static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
}
