// The stand-in game program: dotnet run --project stubs/Host -- [--config DIR] [--grenade-launcher] [--brutalv1]
using System;
using System.Collections.Generic;
using System.IO;

var config = Path.GetFullPath("config");
var plugins = new List<Type>();
for (int i = 0; i < args.Length; i++) {
    if (args[i] == "--config" && i + 1 < args.Length) config = Path.GetFullPath(args[++i]);
    else if (args[i] == "--grenade-launcher") plugins.Add(typeof(GrenadeLauncherPlugin));
    else if (args[i] == "--brutalv1") plugins.Add(typeof(BrutalV1Plugin));
}
var game = StandInGame.Start(config, plugins.ToArray());
Console.WriteLine("Start room loaded; open the terminal with: click LOADOUTS. Commands: " + StandInGame.Commands);
// Frames advance per typed command, inside Run, not continuously as in Unity.
while (game.Running && Console.ReadLine() is { } line) {
    var output = game.Run(line);
    if (output != "") Console.WriteLine(output);
}
if (game.Running) game.Dispose();
