/*
 * The game stand-in's program. As BepInEx does, it loads each plug-in in BepInEx/plugins under the
 * current folder (the game's folder), whose config is read from BepInEx/config; then it opens a
 * lobby and plays the game from commands on standard input, one a line. A port on the command line
 * starts the model endpoint's stand-in there.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

const string Help = "commands: key F6|F7|F8|F9, wait SECONDS, say TEXT, server ADDRESS, start [IMPOSTORS], "
    + "kill NAME, report, vote NAME|skip, end, status, quit";

if (args.Length > 0) ModelEndpoint.Start(int.Parse(args[0]));
string plugins = Path.Combine("BepInEx", "plugins");
if (!Directory.Exists(plugins))
{
    Console.WriteLine("No BepInEx/plugins in this folder: run dotnet build here first.");
    return 1;
}
foreach (var dll in Directory.GetFiles(plugins, "*.dll")) IL2CPPChainloader.Load(dll);
Game.OpenLobby();
Console.WriteLine(Help);

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string arg = words.Length > 1 ? words[1] : "";
    try
    {
        switch (words[0])
        {
            case "key": Game.Key(Enum.Parse<KeyCode>(arg, true)); break;
            case "wait": Game.Wait(arg == "" ? 1f : float.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "say": Game.Say(arg); break;
            case "server": Game.Server(arg); break;
            case "start": Game.StartRound(arg == "" ? 1 : int.Parse(arg)); break;
            case "kill": Game.Kill(arg); break;
            case "report": Game.Report(); break;
            case "vote": Game.Vote(arg); break;
            case "end": Game.End(); break;
            case "status": Game.Status(); break;
            case "quit": return 0;
            default: Console.WriteLine(Help); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
    {
        Console.WriteLine(Help);
    }
}
return 0;
