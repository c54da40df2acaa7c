// Starts the plug-in as BepInEx and the game would, on the stand-ins: the plug-in loads, the
// airport opens, the room fills with other players, the master boards, everyone's character
// stands on the island, and frames run with the log on the console.
//   dotnet run --project example [--players N] [--seconds S] [--config FOLDER]
using System;
using UnityEngine;

int players = 3;
float seconds = 40f;
string config = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--players": players = int.Parse(args[i + 1]); break;
        case "--seconds": seconds = float.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--config": config = args[i + 1]; break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
    }
}

// A new config folder starts with the Verbose Log on, so the console shows what the plug-in does.
if (config == null)
{
    config = Host.NewConfigFolder();
    System.IO.File.WriteAllText(System.IO.Path.Combine(config, "com.example.bettercoop.cfg"), "[Debug]\nVerbose Log = true\n");
}
Host.Load(config);
var kiosk = Host.OpenAirport();
Host.JoinRoom(players);
Host.Run(1f);
kiosk.LoadIslandMaster();
Host.SpawnCharacters();
Host.Run(seconds);
foreach (var exception in UnityEngine.StandIn.Exceptions) Console.Error.WriteLine(exception);
return 0;
