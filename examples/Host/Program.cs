// The start: BepInEx's and the game's part, no more. The BepInEx folder is the first argument (else ./BepInEx);
// each line of standard input is typed into the game's console while frames run at 60 a second.
using System;
using GapCloser.Host;
using UnityEngine;

World.LoadPlugins(args.Length > 0 ? args[0] : "BepInEx");
World.Open();
string line;
while ((line = System.Console.ReadLine()) != null)
{
    Frames.Step();
    global::Console.instance.TryRunCommand(line);
}
Frames.Run(1f);
