// Stand-in for the game's executable with BepInEx: points the game at its folder and starts every plugin built beside it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

string gameFolder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
Application.dataPath = Path.Combine(gameFolder, "Game_Data");
Console.WriteLine($"Game folder: {gameFolder}");
foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f))
{
    Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(dll));
    if (assembly.GetReferencedAssemblies().Any(a => a.Name == "BepInEx")) Chainloader.LoadPlugins(assembly);
}
Console.WriteLine($"{Chainloader.PluginInfos.Count} plugins started");
