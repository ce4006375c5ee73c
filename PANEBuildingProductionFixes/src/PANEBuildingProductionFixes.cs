/*
 * Harmony patches change how catapult factories and chariot makers check, use and request their
 * input goods, and how fort walkers find paths. A static table gives each of the two buildings two
 * goods with amounts, and Awake may overwrite the chariot copper amount from a JSON file before
 * patching. The HasEnoughGoods prefix replaces the game's check using that table. The
 * ProductionAchieved postfix adds 100 minus the copper cost back to stock after a chariot run. The
 * CheckSupplying prefix replaces delivery requests for every production building, and all three
 * patches read the shared copper cost at runtime.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Pathfinding;
using BepInEx;
using BepInEx.Logging;
using I2.Loc.SimpleJSON;

namespace PANEBuildingProductionFixes
{
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEBuildingProductionFixes : BaseUnityPlugin
    {
        private const string ModGUID = "PANEBuildingProductionFixes";
        private const string ModName = "PANE_BuildingProductionFixes";
        private const string VersionString = "0.0.1";
        private static ManualLogSource logger;

        /// <summary>
        /// Each handled building maps to two goods. The HasEnoughGoods prefix reads keys at
        /// positions 0 and 1, so every entry needs at least two goods.
        /// </summary>
        private static Dictionary<BuildingType, Dictionary<Good, int>> buildingProductionRequirements;
        /// <summary>
        /// Stays at 100 when there is no config file or the key is empty.
        /// </summary>
        private static int ChariotCopperCost = 100;

        private void Awake()
        {
            logger = base.Logger;
            logger.LogInfo($"Plugin {ModGUID} is loaded!");

            // Points to ModConfigs.json in the folder above the game's data folder.
            string configFilePath = System.IO.Path.Combine(Application.dataPath, "../ModConfigs.json");

            if (System.IO.File.Exists(configFilePath))
            {
                try
                {
                    // Clamped to 1..100, so the refund of 100 minus the cost in the
                    // ProductionAchieved postfix stays between 0 and 99; a missing key keeps the cost.
                    JSONNode chariotCopperCostJson = JSON.Parse(System.IO.File.ReadAllText(configFilePath))["ChariotCopperCost"];
                    ChariotCopperCost = string.IsNullOrEmpty(chariotCopperCostJson.Value) ? ChariotCopperCost : Mathf.Clamp(chariotCopperCostJson.AsInt, 1, 100);
                    // The table entry keeps the value copied when the static constructor ran, so
                    // it must be updated apart from the field.
                    buildingProductionRequirements[BuildingType.ChariotMaker][Good.Copper] = ChariotCopperCost;
                    logger.LogInfo($"ChariotCopperCost set to {ChariotCopperCost}");
                }
                catch (System.Exception)
                {
                    // A read or parse exception leaves both the field and the table at 100.
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }
            Harmony.CreateAndPatchAll(typeof(PANEBuildingProductionFixes));
            logger.LogInfo($"{ModName} applied!");
        }

        /// <summary>
        /// Field initializers run before this body, so the copper entry starts at 100 until Awake
        /// changes it.
        /// </summary>
        static PANEBuildingProductionFixes()
        {
            buildingProductionRequirements = new Dictionary<BuildingType, Dictionary<Good, int>>
            {
                // Catapult building production requirements
                { BuildingType.CatapultFactory, new Dictionary<Good, int>
                    {
                        { Good.Beer, 100 },
                        { Good.Planks, 25 }
                    }
                },

                // Chariot building production requirements
                { BuildingType.ChariotMaker, new Dictionary<Good, int>
                    {
                        { Good.Spear, 100 },
                        { Good.Copper, ChariotCopperCost }
                    }
                }
            };
        }

        [HarmonyPatch(typeof(ProductionBuilding), nameof(ProductionBuilding.HasEnoughGoods))]
        [HarmonyPrefix]
        private static bool HasEnoughGoodsPatch(ProductionBuilding __instance, ref bool __result, ref Good ____lastMissingGoodForProd, ref bool ____shouldBeActive)
        {
            // Buildings other than the two in the table fall through to the game's own check.
            bool runOriginal = true;

            if (__instance.Type == BuildingType.CatapultFactory || __instance.Type == BuildingType.ChariotMaker)
            {
                var hasProductionGood1 = false;
                var hasProductionGood2 = false;

                var prodGoods = buildingProductionRequirements[__instance.Type];

                // goodA and goodB are the first and second keys in the order the dictionary
                // enumerates them.
                Good goodA = prodGoods.Keys.ElementAt(0);
                Good goodB = prodGoods.Keys.ElementAt(1);

                // A good counts as present if any stock entry of that type holds at least the
                // table amount, for example 120 Spear against 100.
                foreach (var merch in __instance.Stocks)
                {
                    if (merch.Type == goodA && merch.Quantity >= prodGoods[goodA])
                        hasProductionGood1 = true;

                    if (merch.Type == goodB && merch.Quantity >= prodGoods[goodB])
                        hasProductionGood2 = true;
                }

                // Only the first missing good is recorded. When both are present, the field keeps
                // its previous value.
                if (!hasProductionGood1)
                    ____lastMissingGoodForProd = goodA;
                else if (!hasProductionGood2)
                    ____lastMissingGoodForProd = goodB;

                var hasRequiredGoods = hasProductionGood1 && hasProductionGood2;
                ____shouldBeActive = hasRequiredGoods;
                __result = hasRequiredGoods;
                // Skipping the original makes this code the only source of the result and the
                // active flag.
                runOriginal = false;
            }

            return runOriginal;
        }

        [HarmonyPatch(typeof(ProductionBuilding), "get_ProductionAchieved")]
        [HarmonyPostfix]
        private static void ChariotMakerProductionAchievedPatch(ProductionBuilding __instance, bool __result, bool ____walkerSpawning)
        {
            // Copper is added only when production is achieved, no delivery walker exists or is
            // spawning, and the spawn point is valid.
            if (__result && __instance.Type == BuildingType.ChariotMaker && __instance.DeliveryWalker == null && __instance.SpawnPoint != CellCoord.Invalid && !____walkerSpawning)
            {
                foreach (var merch in __instance.Stocks)
                    if (merch.Type == Good.Copper) merch.Quantity += 100 - ChariotCopperCost;
            }
        }

        [HarmonyPatch(typeof(InteractiveBuilding), nameof(InteractiveBuilding.CheckSupplying))]
        [HarmonyPrefix]
        private static bool ProductionBuildingCheckSupplyingPatch(InteractiveBuilding __instance)
        {
            // Non-production buildings keep the original method. Production buildings never run
            // it.
            if (!(__instance is ProductionBuilding))
                return true;

            // A building whose requirements are unmet requests nothing.
            if (!__instance.HasGoodRequirements())
                return false;

            foreach (var stock in __instance.Stocks)
            {
                int freeSpace = __instance.GetStorageFreeSpace(stock.Type);

                // WorkerDesiredRessourceLowContraint = 5 is used only for the producer buildings, so need to replace that for 
                // Planks and Chariot
                // And now the copper cost is customizable with an external configuration file. Workaround to use WorkerDesiredRessourceLowContraint = 5
                // and just allow Copper if the copper config is lower than 100.
                int desiredSpace = (stock.Type == Good.Planks && __instance.Type == BuildingType.CatapultFactory)
                    || (stock.Type == Good.Copper && __instance.Type == BuildingType.ChariotMaker && ChariotCopperCost < 100) ? 99 : 0;

                // With desiredSpace at 99, a request is made only when 100 or more slots are free,
                // so 100 free triggers it and 99 does not. With 0, any free space triggers a
                // request.
                if (freeSpace > desiredSpace)
                    DeliveryRequestManager.Instance.UpdateOrCreateRequest(__instance, stock.Type, freeSpace);
            }

            return false;
        }

        [HarmonyPatch(typeof(Fort), "Initialize")]
        [HarmonyPostfix]
        private static void FortInitializePatch(Fort __instance)
        {
            // Changing the prefab's Seeker affects walkers created from it after this point.
            GameObject walkerPrefab = __instance.WalkerPrefab;

            if (walkerPrefab != null)
            {
                Seeker seeker = walkerPrefab.GetComponent<Seeker>();

                // graphMask is a bitmask of graph indices, so 2 limits the walker's path searches
                // to the graph at index 1.
                if (seeker != null)
                    seeker.graphMask = 2;
            }
        }
    }
}
