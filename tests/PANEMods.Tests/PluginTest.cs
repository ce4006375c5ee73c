extern alias LibHarmony;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PANEMods.Tests
{
    // Each test gets a fresh game folder and its own log; the patches its plugins applied are undone afterwards.
    public abstract class PluginTest : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        protected readonly string GameFolder = Path.Combine(Path.GetTempPath(), "panemods-" + Guid.NewGuid().ToString("N"));

        protected PluginTest()
        {
            Directory.CreateDirectory(Path.Combine(GameFolder, "Game_Data"));
            Application.dataPath = Path.Combine(GameFolder, "Game_Data");
            Console.SetOut(log);
        }

        protected string Log => log.ToString();

        protected void WriteModConfigs(string json) => File.WriteAllText(Path.Combine(GameFolder, "ModConfigs.json"), json);

        // Starts the plugin as the host does: the BepInEx loader adds it to a new GameObject, which runs its Awake.
        protected static T Start<T>() where T : BaseUnityPlugin => Chainloader.LoadPlugins(typeof(T).Assembly).OfType<T>().Single();

        protected static T Get<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);

        protected static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

        public void Dispose()
        {
            new LibHarmony::HarmonyLib.Harmony("PANEMods.Tests").UnpatchAll();
            Console.SetOut(console);
            Directory.Delete(GameFolder, true);
        }
    }
}
