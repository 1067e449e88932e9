// The start: does the game's part for the mod on the stand-in client. It loads the world file,
// starts the mod, then reads lines from standard input: ".son ..." is a chat command, "wait <seconds>"
// lets game time pass, "world <file>" replaces the world state; blank and '#' lines are skipped.
using System;
using System.Globalization;
using System.IO;
using SoundsOfNature;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <world.json> [data folder]");
    return 2;
}

// The build output holds modinfo.json and assets/, so it is the mod's folder.
var client = new StandInClient(AppContext.BaseDirectory, args.Length > 1 ? args[1] : "data");
client.State = WorldState.Load(args[0]);

var mod = new SoundsOfNatureMod();
if (!mod.ShouldLoad(EnumAppSide.Client)) return 1;
mod.StartClientSide(client);

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    if (line.StartsWith('.')) client.Type(line);
    else if (line.StartsWith("wait ") && double.TryParse(line[5..], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
        client.Advance((long)(seconds * 1000));
    else if (line.StartsWith("world ") && File.Exists(line[6..].Trim())) client.State = WorldState.Load(line[6..].Trim());
    else Console.WriteLine("Unknown line; use .son ..., wait <seconds> or world <existing file>.");
}

mod.Dispose();
return 0;
