// Stand-in for the game client (LTC.exe), which can't be had here: it appends its folder and
// arguments to client-started.log beside itself, so a run shows that the launcher started it.
using System;
using System.IO;

var folder = AppDomain.CurrentDomain.BaseDirectory;
File.AppendAllText(Path.Combine(folder, "client-started.log"), folder + " " + string.Join(" ", args) + Environment.NewLine);
