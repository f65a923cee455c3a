// The example host: loads the plugin as BepInEx does, builds a level where teammates hold the
// owner's health point, runs 3 s of frames and prints everyone's health, then REPOConfig's page.
// Usage: dotnet run --project example -- [--locale CODE] [--plugin GUID]... [--shop] OWNER_HP GRABBER_HP...
using System;
using System.Collections.Generic;
using System.Linq;
using TelsaTor.Example;

List<string> loadedBefore = new List<string>();
List<int> healths = new List<int>();
string locale = null;
bool shop = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--locale": locale = args[++i]; break;
        case "--plugin": loadedBefore.Add(args[++i]); break;
        case "--shop": shop = true; break;
        default: healths.Add(int.Parse(args[i])); break;
    }
}
if (healths.Count < 2)
{
    Console.Error.WriteLine("usage: example [--locale CODE] [--plugin GUID]... [--shop] OWNER_HP GRABBER_HP...");
    return 1;
}

GameHost host = new GameHost();
host.Load(loadedBefore);
if (locale != null)
{
    host.SetLocale(locale);
}
host.BuildLevel(shop, healths[0], healths.Skip(1));
for (int second = 1; second <= 3; second++)
{
    host.RunFrames(10);
    Console.WriteLine($"{second} s: owner {host.Owner.playerHealth.health}, holding {string.Join(", ", host.Grabbers.Select(grabber => grabber.playerAvatar.playerHealth.health))}");
}
Console.WriteLine("REPOConfig page:");
foreach (string line in host.RepoConfigPage())
{
    Console.WriteLine("  " + line);
}
host.Unload();
return 0;
