using System;
using System.IO;
using System.Linq;
using Xunit;

// The engine stand-in and Harmony patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the stand-in game with its own config folder and unloads it afterwards.</summary>
public abstract class GameTest : IDisposable {
    readonly TextWriter console = Console.Out;
    protected readonly StringWriter Log = new();
    protected readonly string Config = Directory.CreateTempSubdirectory("loadouts").FullName;
    protected StandInGame Game = null!;
    protected GameTest() => Console.SetOut(Log);
    protected string JsonPath => Path.Combine(Config, "TerminalLoadouts", "loadouts.json");
    protected void Start(params Type[] plugins) { Game?.Dispose(); Game = StandInGame.Start(Config, plugins); }
    /// <summary>Runs the commands and returns the screen after them.</summary>
    protected string Run(params string[] commands) { foreach (var command in commands) Game.Run(command); return Game.Show(); }
    protected static int Count(string text, string part) => text.Split(part).Length - 1;
    public void Dispose() { Game?.Dispose(); Console.SetOut(console); Directory.Delete(Config, true); }
}
