// The start: dotnet run --project example -- GAME_DIR PLACE:SECONDS...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BiomeMusic.Example;

// Needs the game folder and at least one step; a usage error exits with 2.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- GAME_DIR PLACE:SECONDS...");
    return 2;
}

List<(string place, float seconds)> walk = new List<(string, float)>();
foreach (string step in args[1..])
{
    // Splits at the last colon, so a place holding a colon keeps it: "boss=a:b:30" gives place
    // "boss=a:b" and 30 seconds.
    int colon = step.LastIndexOf(':');
    string place = colon < 0 ? step : step.Substring(0, colon);
    // Seconds are read with the invariant culture, so "2.5" means two and a half in any locale.
    if (colon < 0 || !World.Knows(place)
        || !float.TryParse(step.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
    {
        Console.Error.WriteLine($"Unknown step '{step}'. Each step is PLACE:SECONDS, and the places are: "
            + string.Join(", ", World.Biomes) + ", " + string.Join(", ", World.Places));
        return 1;
    }
    walk.Add((place, seconds));
}

// Every step is checked before the world is built, so a bad step exits with 1 before the plugin
// loads anything.
World world = new World(Path.GetFullPath(args[0]));
foreach (var (place, seconds) in walk)
{
    world.Go(place);
    world.Run(seconds);
    Console.WriteLine(world.Status(place));
}
world.Quit();
Console.WriteLine(world.Status("quit"));
return 0;
