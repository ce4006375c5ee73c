/*
 * BepInEx plugin that patches the game's TopBar with Harmony postfixes unless ModConfigs.json
 * turns it off. Each postfix runs after the game's own display method, does nothing until the bar
 * is initialized, and then overwrites a label: population with free housing space, money coloured
 * by balance, and the date with unemployment figures in front. Private TopBar fields are injected
 * through Harmony's four-underscore parameter names.
 */
using BepInEx;
using System;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using I2.Loc;
using TMPro;
using UnityEngine;
using I2.Loc.SimpleJSON;
using System.Linq;

namespace PANEAlwaysShowPopulationUnemployment
{
	[BepInPlugin(modGUID, modName, modVersion)]
    public class PANEAlwaysShowPopulationUnemployment : BaseUnityPlugin
    {
		private const string modGUID = "PANE-AlwaysShowPopulationUnemployment";
        private const string modName = "PANEAlwaysShowPopulationUnemployment";
        private const string modVersion = "0.1.0";

        private static ManualLogSource logger;

        private void Awake()
        {
            logger = Logger;
			logger.LogInfo($"Plugin {modGUID} is loaded!");

			// The config sits one folder above Application.dataPath. If the file is missing or
			// fails to parse, modEnabled stays true and the patches still apply.
			string modConfigPath = Path.Combine(UnityEngine.Application.dataPath, "../ModConfigs.json");
            bool modEnabled = true;

            if (File.Exists(modConfigPath))
            {
                try
                {
                    JSONNode root = JSON.Parse(File.ReadAllText(modConfigPath));
                    modEnabled = root["AlwaysShowPopulationUnemployment"].AsBool;
                }
                catch(Exception e)
                {
                    logger.LogInfo($"Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }

			if (modEnabled)
			{
				// CreateAndPatchAll scans this class for HarmonyPatch attributes, so all three
				// postfixes are applied together.
				Harmony.CreateAndPatchAll(typeof(PANEAlwaysShowPopulationUnemployment));
				logger.LogInfo($"{modGUID} applied!");
			}
        }



		[HarmonyPatch(typeof(TopBar), "DisplayPopulation")] 
		[HarmonyPostfix] 
		public static void DisplayPopulationPatch(int population, ref bool ____inited, ref TextMeshProUGUI ____populationLabel, ref WorkforceManager ____workforceManager)
		{
			if (!____inited) return;

			// Values above 9999999 are clamped, so 12000000 shows as 9999999.
			string populationText = Mathf.Min(population, 9999999).ToString("0");

			// Free housing is the SpaceLeft total across stored House buildings. For example,
			// houses with 3 and 5 spaces left show "(8)".
			string freeHousingText = MapGameplay.Instance.Level.GetStoredBuildings<House>(true).Sum((House h) => h.SpaceLeft).ToString("0");
			string text = "<color=white>" + populationText + " (" + freeHousingText + ")</color>";


			// A fixed 20-point size with no wrapping keeps the longer text on one line.
			____populationLabel.enableWordWrapping = false;
			____populationLabel.fontSizeMin = 20f;
			____populationLabel.fontSizeMax = 20f;

			____populationLabel.text = text;

			// The block is looked up by its full path on every call and moved to x = -240.
			Transform populationBlockTransform = GameObject.Find("Canvas/UI/Bars/TopBar/CenterPanel/PopulationBlock").transform;
			Vector3 localPosition = populationBlockTransform.localPosition;
			localPosition.x = -240;
			populationBlockTransform.localPosition = localPosition;

		}


		[HarmonyPatch(typeof(TopBar), "DisplayMoney")] 
		[HarmonyPostfix] 
		public static void DisplayMoneyPatch(float money, ref bool ____inited, ref TextMeshProUGUI ____moneyLabel)
		{

			if (!____inited) return;

			string moneyText = Mathf.Min(money, 1000000000f).ToString("0");
			// For example, -200 shows yellow, -6000 shows red, and 0 shows white.
			string color = money < 0f ? (money < -5000f ? "red" : "yellow") : "white";
			____moneyLabel.text = "<color=" + color + ">" + moneyText + "</color>";
		}


		[HarmonyPatch(typeof(TopBar), "DisplayDate")] 
		[HarmonyPostfix] 
		public static void DisplayDatePatch(string dateText, ref bool ____inited, ref TextMeshProUGUI ____dateLabel, ref WorkforceManager ____workforceManager)
		{
			if (!____inited) return;
			// The ratio is a fraction, so 0.134 becomes "13%". A zero or negative ratio shows
			// "0%".
			string ratioText = ____workforceManager.UnemploymentRatio > 0f ? Mathf.RoundToInt(____workforceManager.UnemploymentRatio * 100f).ToString() + "%" : "0%";
			string workforceText = ____workforceManager.UnenmploymentOrNeededWorkforce.ToString();
			string text = "<color=white>" + ratioText + "(" + workforceText + ")</color> " + dateText;
			____dateLabel.text = text;
		}

	}
}
