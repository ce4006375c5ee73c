extern alias LibHarmony;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using I2.Loc;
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
            Debug.logger.logEnabled = true;
        }

        protected string Log => log.ToString();

        // Sets a plugin's BepInEx config entry in its .cfg file, as a player does.
        protected void WriteConfig(string guid, string section, string key, bool value)
        {
            Directory.CreateDirectory(Path.Combine(GameFolder, "BepInEx/config"));
            File.WriteAllText(Path.Combine(GameFolder, "BepInEx/config", guid + ".cfg"), $"[{section}]\n{key} = {value.ToString().ToLower()}\n");
        }

        protected void WriteModConfigs(string json) => File.WriteAllText(Path.Combine(GameFolder, "ModConfigs.json"), json);

        // Saves the map into the game folder and loads it back, as the game does.
        protected LevelMap Reload(LevelMap map)
        {
            string save = Path.Combine(GameFolder, "reload." + SerializationSettings.SaveExtension);
            map.SaveMap(save);
            return LevelMap.LoadMap(save, false);
        }

        // Starts the plugin as the host does: the BepInEx loader adds it to a new GameObject, which runs its Awake.
        protected T Start<T>() where T : BaseUnityPlugin => Chainloader.LoadPlugins(typeof(T).Assembly).OfType<T>().SingleOrDefault() ?? throw new Exception(Log);

        // Reads or writes a field of the object (or static field of the type) by name, walking up to the base classes.
        protected static T Get<T>(object target, string field) => (T)FieldOf(target, field).GetValue(target as Type == null ? target : null);

        protected static void Set(object target, string field, object value) => FieldOf(target, field).SetValue(target as Type == null ? target : null, value);

        private static FieldInfo FieldOf(object target, string field)
        {
            for (Type type = target as Type ?? target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (info != null) return info;
            }
            throw new MissingFieldException(field);
        }

        // Calls a method of the object by name, private ones too, as the game's own code would.
        protected static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == method && !m.IsGenericMethod && m.GetParameters().Length == args.Length).Invoke(target, args);

        protected static TempleComplex Temple(DeityName deity = DeityName.Ptah, bool oracle = false)
        {
            TempleComplex temple = new GameObject("Temple").AddComponent<TempleComplex>();
            temple.Deity = deity;
            temple.OracleUpgrade = oracle;
            return temple;
        }

        // Gives a localization term its text in the current language.
        protected static void Translate(string term, string text)
        {
            LocalizationManager.UpdateSources();
            LocalizationManager.Sources[0].Terms[term] = new Dictionary<string, string> { [LocalizationManager.CurrentLanguage] = text };
        }

        // Builds a chain of GameObjects for a scene path and returns the last one.
        protected static GameObject ScenePath(string path)
        {
            GameObject current = null;
            foreach (string name in path.Split('/'))
            {
                GameObject next = new GameObject(name);
                next.transform.SetParent(current?.transform);
                current = next;
            }
            return current;
        }

        public void Dispose()
        {
            new LibHarmony::HarmonyLib.Harmony("PANEMods.Tests").UnpatchAll();
            Get<List<GameObject>>(typeof(GameObject), "live").Clear();
            Pathfinding.AstarPath.TaggedNodes.Clear();
            Console.SetOut(console);
            Directory.Delete(GameFolder, true);
        }
    }
}
