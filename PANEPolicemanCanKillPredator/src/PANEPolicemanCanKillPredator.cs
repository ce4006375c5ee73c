/*
 * Adds a Harmony postfix that lets a policeman kill a nearby predator, installed only when an
 * optional JSON config does not turn it off. After the game's own cell check, the postfix looks
 * for an unclaimed predator within one cell and claims it. It then runs a two-step DOTween
 * sequence: the policeman plays its attack, and after a pause the predator dies and the policeman
 * walks again. The private `_attacking` flag is set when the attack starts and cleared by
 * reflection when it ends.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using UnityEngine;
using BepInEx;
using DG.Tweening;
using static Isometric;
using I2.Loc.SimpleJSON;
using HarmonyLib;
using BepInEx.Logging;

namespace PANEPolicemanCanKillPredator
{
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEPolicemanCanKillPredator : BaseUnityPlugin
    {
        private const string ModGUID = "PANE-Policeman-Can-Kill-Predator";
        private const string ModName = "PANEPolicemanCanKillPredator";
        private const string VersionString = "1.0.0";
		
		private static ManualLogSource logger;

        private void Awake()
        {
			logger = Logger;
            logger.LogInfo($"Plugin PANE-Policeman-Can-Kill-Predator is loaded!");
			
			// The path points one folder above Unity's data folder.
			string configPath = Path.Combine(Application.dataPath, "../ModConfigs.json");
			// If the file is missing or can't be parsed, the assignment below never runs, so the
			// patch stays enabled.
			bool isEnabled = true;

			// Read settings from file if it exists, otherwise use defaults
			if (File.Exists(configPath))
			{
				try {
					JSONNode configJSONFile = JSON.Parse(File.ReadAllText(configPath));
					isEnabled = configJSONFile["PolicemanCanKillPredator"].AsBool;
				} catch (System.Exception) {
					logger.LogInfo($"Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
				}
			} 
			
			if (isEnabled)
			{
				// Harmony scans this class for patch attributes, so the postfix is only installed
				// when the config allows it.
				Harmony.CreateAndPatchAll(typeof(PANEPolicemanCanKillPredator));
				logger.LogInfo($"{ModGUID} applied!");
			}
		}

		/// <summary>
		/// As a postfix, this runs after the original method, and Harmony passes the private
		/// `_attacking` field in by `ref` through the triple-underscore parameter.
		/// </summary>
		[HarmonyPatch(typeof(PolicemanBehavior), "CheckOtherWalkersOnCell")]
		[HarmonyPostfix]
		private static void CheckOtherWalkersOnCellPatch(PolicemanBehavior __instance, ref bool ____attacking)
		{
			// Reflection for _level property
			PropertyInfo levelInfo = typeof(WalkerBehavior).GetProperty("_level", BindingFlags.NonPublic | BindingFlags.Instance);
			
			// Reflection for _movementMode field
			FieldInfo movementModeField = typeof(WalkerBehavior).GetField("_movementMode", BindingFlags.NonPublic | BindingFlags.Instance);
			
			// If either member can't be found by reflection, the postfix does nothing.
			if (levelInfo != null && movementModeField != null)
			{
				LevelMap level = (LevelMap)levelInfo.GetValue(__instance);
				
				// Detection
				// Looks one cell around the policeman and takes the first predator not already
				// claimed by an attacker. If there is none, nothing is scheduled.
				PredatorBehavior predatorAround = level.GetSurroundingCells(__instance.CurrentCoord, 1).SelectMany((Cell c) => c.Walkers).Where((WalkerBehavior walker) => walker is PredatorBehavior && !((PredatorBehavior)walker).HunterAttacker).Cast<PredatorBehavior>().FirstOrDefault();

				if (predatorAround != null)
				{
					// Claiming the predator now makes the `HunterAttacker` filter above skip it on
					// later checks, so no second attacker is started before it dies.
					____attacking = true;
					predatorAround.HunterAttacker = __instance;
			
					// Animation and death
					DOTween.Sequence().AppendCallback(delegate
					{
						// Both walkers are switched to idle so they stop moving while the attack
						// plays.
						__instance.SwitchMovementToIdle();
						predatorAround.SwitchMovementToIdle();
						typeof(WalkerBehavior).GetMethod("ChangeAnimation", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] { "Attack", true });
						Direction direction = (Direction)typeof(WalkerBehavior).GetMethod("ComputeNextOrientationDirection", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] { __instance.CurrentCoord, predatorAround.CurrentCoord, false });
						typeof(WalkerBehavior).GetMethod("ChangeSpriteOrientation_Walker", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] { direction, true, true });
					}).AppendInterval(1f / TimeManager.Instance.SpeedFactor).AppendCallback(delegate
					{
						// This step runs 1/SpeedFactor seconds after the first one, so at a speed
						// factor of 2 the wait is 0.5 s.
						predatorAround.Die(false);
						movementModeField.SetValue(__instance, WalkerMovementMode.Walking);
						typeof(WalkerBehavior).GetMethod("ChangeAnimation", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] { "Walking", true });
						// C# lambdas can't capture a `ref` parameter, so the flag is cleared
						// through reflection instead.
						typeof(PolicemanBehavior).GetField("_attacking", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(__instance, false);
					});
				}
			}
		}
	}
}
