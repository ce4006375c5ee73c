/*
 * Harmony patches, applied when the plugin loads, change what walkers say and how some walkers
 * spawn. Several prefixes return false so they replace the game's condition-text methods outright,
 * while the postfixes overwrite the result only for certain walker types. Other patches give
 * schools the TEACHER prefab, strip building-visit effects from BRIEF_TAX walkers, and spawn one
 * BRIEF_TAX walker from high-level houses on a monthly day derived from each house's guid. Patches
 * share state through the static logger and the reflected movement-mode field, and through private
 * walker fields bound by Harmony's four-underscore parameters: NotifyNeighborhoodPostfix writes
 * _maxTaxCoverageSeen and GetSpecificConditionPatch reads it.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using System.Linq;
using Pathfinding;

namespace PANEWalkerDialogFix
{
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEWalkerDialogFix : BaseUnityPlugin
    {
        private const string ModGUID = "PANEWalkerDialogFix";
        private const string ModName = "PANE_WalkerDialogFix";
        private const string VersionString = "0.0.1";

        private static ManualLogSource logger;

        /// <summary>
        /// Walk order around the house perimeter in GetScribeSpawnPoint, starting from the cell
        /// north-east of the north corner; each leg continues from where the previous one stopped,
        /// so reordering changes which road cell is found first.
        /// </summary>
        private static readonly Isometric.Direction[] BuildingRoadCheckDirectionLine = new Isometric.Direction[]
        {
            Isometric.Direction.WEST,
            Isometric.Direction.SOUTH,
            Isometric.Direction.EAST,
            Isometric.Direction.NORTH,
        };

        /// <summary>
        /// Resolved once in the static constructor and read in HouseDailyUpdatePostfix to tell
        /// whether an existing scribe is idle.
        /// </summary>
        private static FieldInfo walkerMovementMode;

        /// <summary>
        /// Candidate keys handed to PickOne when a merchant still has a destination; the next two
        /// lists serve merchants that traded both ways and criminals heading to a monument.
        /// </summary>
        private static List<string> tradingDialogs = new List<string> { "Walkers/#caravan_e02", "Walkers/#caravan_e03" };

        private static List<string> tradedDialogs = new List<string> { "Walkers/#caravan_e04", "Walkers/#caravan_e05" };

        private static List<string> tombRobberDialogs = new List<string> { "Walkers/#robber_e01", "Walkers/#robber_e02" }; 

        private void Awake()
        {
            logger = Logger;
            logger.LogInfo("Plugin PANEWalkerDialogFix is loaded!");
            // CreateAndPatchAll applies every HarmonyPatch-attributed method in this class, so a
            // new patch only takes effect if it lives in this type and carries the attributes.
            Harmony.CreateAndPatchAll(typeof(PANEWalkerDialogFix));
            logger.LogInfo("PANEWalkerDialogFix applied!");
        }

        /// <summary>
        /// Prefix that returns false, so the original GetGenericCondition never runs and __result
        /// must be set on every path; ____name parameters bind to the private field _name, and ref
        /// lets the patch write them.
        /// </summary>
        [HarmonyPatch(typeof(WalkerBehavior), nameof(WalkerBehavior.GetGenericCondition))]
        [HarmonyPrefix]
        private static bool GetGenericConditionPatch(
            WalkerBehavior __instance,             
            ref bool ____lastConditionWasSpecific, 
            ref float ____life,                    
            ref float ____maxLife,                 
            ref WalkerSettings ____walkerSettings,
            ref BattleManager ____battleManager,   
            ref WorkforceManager ____workforceManager,
            ref MapGameplay ____mapGameplay,       
            ref string __result                    
        )
        {

            // Set false on every call, since this replacement only produces generic condition
            // keys.
            ____lastConditionWasSpecific = false;

            // Barge walkers use the _e key family and all others _g; with a ConditionLocalesPrefix
            // of "P", the first key would be "P_g01".
            string suffix = (__instance.Type == WalkerType.BARGE) ? "_e" : "_g";

            string prefix = ____walkerSettings.ConditionLocalesPrefix + suffix;

            var allDialogs = new List<string>();

            // health less than 30% max
            if (____life < ____maxLife * 0.3f) allDialogs.Add(prefix + "01");

            // more than 50% houses underpopulated (tent or shack)
            var allHouses = GlobalAccessor.Level.GetStoredBuildings<House>(true);
            var numHouses = allHouses.Count();
            var numUnderpopulatedHouses = allHouses.Where(h => h.CurrentHouseLevel == HouseLevel.HOUSE_TENT || h.CurrentHouseLevel == HouseLevel.HOUSE_SHACK).Count();
            // The second clause needs at least one house above shack level: 10 houses with 6 tents
            // adds the key (6 > 5 and 4 > 0), 10 tents does not (4 > 0 fails as 0 > 0), and zero
            // houses never adds it.
            if (numUnderpopulatedHouses > numHouses * 0.5f && (numHouses - numUnderpopulatedHouses) > 0) allDialogs.Add(prefix + "02");

            // incoming battle and stronger
            if (____battleManager != null && ____battleManager.BattleIncoming && ____battleManager.IsEnemyArmyStronger) allDialogs.Add(prefix + "03");

            // workers unemployed or needed
            if (____workforceManager.UnenmploymentOrNeededWorkforce < -20) allDialogs.Add(prefix + "04");

            // angry god
            if (ReligionManager.Instance.IsAnyGodAngry()) allDialogs.Add(prefix + "05");

            // low prestige
            if (____mapGameplay.KingdomRating < 10) allDialogs.Add(prefix + "06");

            // unemployment ratio 10%
            if (____workforceManager.UnemploymentRatio > 0.1f) allDialogs.Add(prefix + "07");

            // low culture rating
            var cultureRating = EntertainmentManager.Instance.GetCultureRating();
            // A rating of exactly 0 is excluded, so only ratings from just above 0 up to below 30
            // trigger this key.
            if (cultureRating > 0 && cultureRating < 30) allDialogs.Add(prefix + "08");

            var citySentiment = ____mapGameplay.CitySentiment;

            // Sentiment bands: below 60 adds no sentiment key, 60 to just under 90 adds 09, and 90
            // or more adds 09 when any problem key was found, otherwise 10.
            var citySentimentNeutral = citySentiment >= 60 && citySentiment < 90;
            var citySentiment90Plus = citySentiment >= 90;
            var problemsWithCity = allDialogs.Count > 0;

            if (citySentimentNeutral || (problemsWithCity && citySentiment90Plus))
            {
                allDialogs.Add(prefix + "09");
            }
            else if (!problemsWithCity && citySentiment90Plus)
            {
                // if no other issue, and happy people, say the city is happy
                allDialogs.Add(prefix + "10");
            }

            // Reached only when sentiment is below 60 and no problem matched; falling back to 09
            // keeps the list handed to PickOne non-empty.
            if (allDialogs.Count == 0)
            {
                logger.LogInfo("Unusual condition when city has no problems, but people aren't yet happy enough");
                allDialogs.Add(prefix + "09");
            }

            // The ?? keeps __result from being null if PickOne yields null.
            __result = allDialogs.PickOne() ?? string.Empty;
            return false;
        }

        /// <summary>
        /// Postfix, so the original result stands for every walker type except JOB and TAXMAN,
        /// which are overwritten here.
        /// </summary>
        [HarmonyPatch(typeof(WalkerBehavior), nameof(WalkerBehavior.GetSpecificCondition))]
        [HarmonyPostfix]
        private static void GetSpecificConditionPatch(
            WalkerBehavior __instance,             
            ref string __result,                   
            ref float ____maxTaxCoverageSeen       
        ) 
        {
            // Unemployment ratio is checked before the workforce shortfall, using the same
            // thresholds as generic keys 07 and 04; when neither holds, the result is emptied.
            if (__instance.Type == WalkerType.JOB)
            {
                var workforceManager = WorkforceManager.Instance;
                if (workforceManager.UnemploymentRatio > 0.1f) __result = "Walkers/#Labor_e01";
                else if (workforceManager.UnenmploymentOrNeededWorkforce < -20) __result = "Walkers/#Labor_e02";
                else __result = string.Empty;
            }

            // tax collector
            if (__instance.Type == WalkerType.TAXMAN)
            {
                var level = MapGameplay.Instance.Level;

                // Coverage under 50% takes precedence. Otherwise _maxTaxCoverageSeen, the highest
                // common-house level recorded by NotifyNeighborhoodPostfix, decides: those values
                // are whole level numbers, so 5.1 separates levels 6 and up (e02) from levels 1 to
                // 5 (e03), and exactly 0 means no common house was seen.
                if (level.ThisYearTreasuryData.TaxedPopulationPercentage < 50)
                {
                    __result = "Walkers/#taxman_e01";                   
                }
                else if (____maxTaxCoverageSeen >= 5.1f)
                {
                    __result = "Walkers/#taxman_e02";
                }
                else if (____maxTaxCoverageSeen == 0f)
                {
                    __result = string.Empty;
                }
                else
                {
                    __result = "Walkers/#taxman_e03";
                }
            }            
        }

        [HarmonyPatch(typeof(TradeBoatBehavior), nameof(TradeBoatBehavior.GetSpecificCondition))]
        [HarmonyPostfix]
        private static void TradeBoatGetSpecificConditionPatch(
            TradeBoatBehavior __instance,
            ref string __result
        )
        {
            // The direct cast requires any destination to be a DockBuilding; a null destination
            // passes through to the check below.
            DockBuilding destinationBuilding = (DockBuilding)__instance.DestinationBuilding;
            // True when at least one merchandise entry has a positive traded quantity.
            var traded = __instance.TradeOrder.Merchandises.Where(merch => merch.TradedQuantity > 0).Count() > 0;

            if (destinationBuilding == null)
            {
                __result = traded ? "Walkers/#barge_e05" : "Walkers/#barge_e03";
                return;
            }
            
            // A boat heading to a dock where it is not the docked boat gets the e04 key.
            if (destinationBuilding.GetDockedBoat() != __instance)
            {               
                __result = "Walkers/#barge_e04";
                return;
            }

            // Once docked, the key follows the dock's carrier activity as counted by
            // GetDockWorkerState, and Idle also maps to e04.
            var workerState = GetDockWorkerState(destinationBuilding);

            if(workerState == "Importing")
            {
                __result = "Walkers/#barge_e01";
            }
            else if (workerState == "Exporting")
            {
                __result = "Walkers/#barge_e02";
            }
            else
            {
                __result = "Walkers/#barge_e04";
            }
        }

        /// <summary>
        /// Runs after Initialize; schools switch to the TEACHER prefab only when gameplay settings
        /// contain one, otherwise their prefab is left unchanged.
        /// </summary>
        [HarmonyPatch(typeof(InteractiveBuilding), nameof(InteractiveBuilding.Initialize))]
        [HarmonyPostfix]
        private static void SchoolTeacherPatch(
            InteractiveBuilding __instance
            )
        {
            if (__instance.Type == BuildingType.School &&
                GlobalAccessor.GameplaySettings.WalkerPrefabs.TryGetValue(WalkerType.TEACHER, out GameObject newWalkerPrefab))
            {
                __instance.WalkerPrefab = newWalkerPrefab;
            }
        }

        /// <summary>
        /// Returning false for BRIEF_TAX skips the original OnWalkerPassedBy, so these walkers
        /// leave no visit effect; every other type runs normally.
        /// </summary>
        [HarmonyPatch(typeof(Building), nameof(Building.OnWalkerPassedBy))]
        [HarmonyPrefix]
        private static bool OnWalkerPassedByPrefix(
            Building __instance,
            WalkerType type
        ) 
        {
            return type != WalkerType.BRIEF_TAX;
        }

        [HarmonyPatch(typeof(Building), nameof(Building.OnWalkerPassedBy))]
        [HarmonyPostfix]
        private static void OnWalkerPassedByPostfix(
            Building __instance,
            WalkerType type
        )
        {
            // A passing teacher resets the BRIEF_TAX day counter, indexing the array by the enum's
            // integer value; the null check skips buildings that have no counter array.
            if (type == WalkerType.TEACHER && __instance.DaySinceWalkerVisited != null)
            {
                __instance.DaySinceWalkerVisited[(int)WalkerType.BRIEF_TAX] = 0;
            }
        }

        [HarmonyPatch(typeof(House), nameof(House.DailyUpdate))]
        [HarmonyPostfix]
        private static void HouseDailyUpdatePostfix(
            House __instance
        )
        {
            var serializationGuid = __instance.SerializationGuid;
            // Only houses whose level value is 15 or more qualify, each on one day per month: a
            // guid hash of -37 with a 30-day month gives |-37| % 30 = 7, so that house acts on day
            // 7.
            if (((int)__instance.CurrentHouseLevel) < 15 || 
                TimeManager.Instance.CurrentDay != (Mathf.Abs(serializationGuid.GetHashCode()) % TimeManager.s_MonthDuration))
            {
                return;
            }

            // A new scribe is spawned only when no BRIEF_TAX walker from this house is found.
            var walker = WorkforceManager.Instance.AllWalkers
                .FirstOrDefault(w => w.OriginBuilding == __instance && w.Type == WalkerType.BRIEF_TAX);

            if (walker != null)
            {
                // An existing idle scribe is sent back to its house's spawn point; either way the
                // method returns without spawning another.
                if ((WalkerMovementMode)walkerMovementMode.GetValue(walker) == WalkerMovementMode.Idle)
                {
                    logger.LogInfo($"Scribe is idle at {walker.CurrentCoord}. Redirecting to origin building.");
                    walker.ChangeDestination(walker.OriginBuilding.SpawnPoint, false, false, true, walker.OriginBuilding);
                }

                logger.LogInfo($"Already generated scribe for house: {serializationGuid}");
                return;
            }
            else
            {
                logger.LogInfo($"Generating scribe for house: {serializationGuid}");
            }

            int ambulomancySpell = 26;

            var visitWorkerPrefab = GlobalAccessor.GameplaySettings.WalkerPrefabs[WalkerType.BRIEF_TAX];

            // Reuses an AmbulomancyGenerator already on the house and adds one only when missing,
            // so monthly runs don't stack components.
            var ambulomancy = __instance.GetComponent<AmbulomancyGenerator>();

            if(ambulomancy == null)
            {
                ambulomancy = __instance.gameObject.AddComponent<AmbulomancyGenerator>();
            }

            // The SpawnBuilding setter is non-public, so it is invoked through reflection to point
            // the generator at this house.
            ambulomancy.GetType().GetMethod("set_SpawnBuilding", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ambulomancy, new object[] { __instance });


            // The generator is set up before the spawn point is checked, so it stays attached even
            // when spawning is skipped.
            var spawnCoord = GetScribeSpawnPoint(__instance);
            if (spawnCoord == CellCoord.Invalid)
            {
                logger.LogInfo($"Skipping spawning scribe due to invalid spawn point for house: {serializationGuid}");
                return;
            }

            // The failure callback is empty, so a failed spawn is silent and the next try comes on
            // this house's day next month.
            WalkerSpawner.SpawnWalker(new WalkerSpawner.Context
            {
                WalkerPrefab = visitWorkerPrefab,
                OriginCoord = spawnCoord,
                OriginBuilding = __instance,
                WalkerSpawnedCallback = delegate (WalkerBehavior spawnedWalker)
                {
                    logger.LogInfo($"Scribe walker spawned: {serializationGuid}");
                },
                WalkerSpawnFailureCallback = delegate ()
                {
                }

            }.SetAmbulomancy(ambulomancy, ambulomancySpell, -1), null);
        }

        /// <summary>
        /// Searches in three stages for a road cell: the cell one step north-east of the north
        /// corner, then a walk around the perimeter, then the range-2 ring around the north corner
        /// in staggered coordinates, converted back to diamond form. Returns CellCoord.Invalid when
        /// no road is found.
        /// </summary>
        private static CellCoord GetScribeSpawnPoint(House house)
        {
            LevelMap level = GlobalAccessor.Level;
            CellCoord northCornerCell = house.NorthCornerCell;
            int width = house.Width;
            int height = house.Height;
            CellCoord target = Isometric.GetTarget(northCornerCell, Isometric.Direction.NORTH_EAST, 1);
            Cell firstCell = level.GetCell(target);
            if (firstCell is not null && firstCell.ContainsAdditionalData<RoadCellData>())
            {
                return target;
            }
            foreach (Isometric.Direction direction in BuildingRoadCheckDirectionLine)
            {
                // West and east legs use the width and north and south legs the height; each leg
                // takes sideLength + 1 steps, so a 2-wide, 3-high house checks 3 + 4 + 3 + 4 = 14
                // cells after the first.
                int sideLength = (direction == Isometric.Direction.WEST || direction == Isometric.Direction.EAST) ? width : height;
                for (int step = 0; step <= sideLength; step++)
                {
                    target = Isometric.GetTarget(target, direction, 1);
                    Cell cell = level.GetCell(target);
                    if (cell is not null && cell.ContainsAdditionalData<RoadCellData>())
                    {
                        return target;
                    }
                }
            }
            foreach (StaggeredCellCoord ringCoord in Isometric.GetRingCoordsFromRange(northCornerCell.ToStaggered(), 2))
            {
                Cell ringCell = level.GetCell(ringCoord);
                if (ringCell is not null && ringCell.ContainsAdditionalData<RoadCellData>())
                {
                    return ringCoord.ToDiamond();
                }
            }
            return CellCoord.Invalid;
        }

        /// <summary>
        /// Code reading WalkerShiftCondition.WalkerType sees TEACHER wherever the stored type is
        /// BRIEF_TAX.
        /// </summary>
        [HarmonyPatch(typeof(WalkerShiftCondition), "get_WalkerType")]
        [HarmonyPostfix]
        private static void WalkerShiftConditionPostfix(
            WalkerType ____walkerType,
            ref WalkerType __result
        )
        {
            if (____walkerType == WalkerType.BRIEF_TAX)
            {
                __result = WalkerType.TEACHER;
            }
        }

        [HarmonyPatch(typeof(TutorialManager), "ProcessTutorialEvent")]
        [HarmonyPrefix]
        private static bool ProcessTutorialEventPrefix(TutorialEventContext context)
        {
            // Rewrites the shared context before the original runs, and returning true still lets
            // the original handle it.
            if (context.WalkerTypeConcerned == WalkerType.BRIEF_TAX)
            {
                context.WalkerTypeConcerned = WalkerType.TEACHER;
            }
            return true;
        }

        /// <summary>
        /// The static constructor runs before the type is first used, so the field handle exists
        /// before any patch reads it.
        /// </summary>
        static PANEWalkerDialogFix() 
        {
            walkerMovementMode = AccessTools.Field(typeof(WalkerBehavior), "_movementMode");
        }

        /// <summary>
        /// Counts carriers among the dock's private _spawnedWalkers and ignores other walker kinds.
        /// Returning carriers holding a delivery with positive quantity count as export and empty
        /// ones as import; outbound carriers with a positive GettingMaximumFromStorage count as
        /// export, the rest as import. Ties go to Exporting and no carriers gives Idle, so 2 and 2
        /// yields Exporting.
        /// </summary>
        private static string GetDockWorkerState(DockBuilding dockBuilding) 
        {
            HashSet<WalkerBehavior> spawnedWalkers = (HashSet<WalkerBehavior>)dockBuilding
            .GetType()
            .GetField("_spawnedWalkers", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(dockBuilding);

            int import = 0;
            int export = 0;

            foreach (WalkerBehavior walker in spawnedWalkers)
            {
                if(walker is CarrierBehavior)
                {
                    CarrierBehavior carrierBehavior = (CarrierBehavior)walker;

                    // _returning is private on the carrier, so it is read through reflection for
                    // each walker.
                    bool returning = (bool)carrierBehavior.GetType()
                        .GetField("_returning", BindingFlags.NonPublic | BindingFlags.Instance)
                        .GetValue(carrierBehavior);

                    if (returning) {
                        if(carrierBehavior.Delivery != null && carrierBehavior.Delivery.Quantity > 0)
                        {
                            export++;
                        }
                        else
                        {
                            import++;
                        }
                    }
                    else
                    {
                        if(carrierBehavior.GettingMaximumFromStorage > 0)
                        {
                            export++;
                        }
                        else
                        {
                            import++;
                        }
                    }
                   
                }
                
            }

            var state = string.Empty;

            if(import == 0 && export == 0)
            {
                state = "Idle";
            }
            else if(export >= import)
            {
                state = "Exporting";
            }
            else
            {
                state = "Importing";
            }

            return state;
        }

        [HarmonyPatch(typeof(MerchantBehavior), nameof(MerchantBehavior.GetSpecificCondition))]
        [HarmonyPrefix]
        private static bool MerchantBehaviorGetSpecificConditionPatch(
            MerchantBehavior __instance,            
            ref string __result
        )
        {
            // These count merchandise entries, not quantities: two exported goods give 2 however
            // much of each was traded.
            var exports = __instance.TradeOrder.Merchandises.Where(merch => merch.TradedQuantity > 0 && merch.TradeMode == TradeMode.Export).Count();

            var imports = __instance.TradeOrder.Merchandises.Where(merch => merch.TradedQuantity > 0 && merch.TradeMode == TradeMode.Import).Count();

            // Default key, replaced in priority order: a destination still set, then both trade
            // directions, then exports only, then imports only.
            __result = "Walkers/#caravan_e01";

            if (__instance.DestinationBuilding != null)
            {
                __result = tradingDialogs.PickOne();
            } 
            else if(exports > 0 && imports > 0)
            {
                __result = tradedDialogs.PickOne();
            }
            else if(exports > 0)
            {
                __result = "Walkers/#caravan_e04";
            }
            else if (imports > 0)
            {
                __result = "Walkers/#caravan_e05";
            }

            // Returning false skips the original method, so __result here is final.
            return false;
        }

        [HarmonyPatch(typeof(WalkerBehavior), nameof(WalkerBehavior.NotifyNeighborhood))]
        [HarmonyPrefix]
        private static bool NotifyNeighborhoodPrefix(
            WalkerBehavior __instance,
            HashSet<Building> buildings,
            ref float ____maxCollapsingRiskSeen
        )
        {
            // The Count check matters because Max throws on an empty sequence; the field only
            // rises, keeping the highest damage risk seen.
            if (__instance.Type == WalkerType.INSPECTOR && buildings != null && buildings.Count > 0)
            {
                ____maxCollapsingRiskSeen = Mathf.Max(____maxCollapsingRiskSeen, buildings.Max(b => b.CurrentDamageRisk));
            }
            return true;
        }

        [HarmonyPatch(typeof(WalkerBehavior), nameof(WalkerBehavior.NotifyNeighborhood))]
        [HarmonyPostfix]
        private static void NotifyNeighborhoodPostfix(
            WalkerBehavior __instance,
            HashSet<Building> buildings,
            ref float ____maxTaxCoverageSeen
        )
        {
            // Records the highest common-house level passed, which GetSpecificConditionPatch later
            // compares against 5.1 and 0.
            if (__instance.Type == WalkerType.TAXMAN)
            {
                foreach (Building building in buildings)
                {
                    if (building.Type == BuildingType.CommonHouse)
                    {
                        var house = building as House;
                        var houseLevel = (int)house.CurrentHouseLevel;
                        if(____maxTaxCoverageSeen < houseLevel)
                        {
                            ____maxTaxCoverageSeen = houseLevel;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(CriminalBehavior), nameof(CriminalBehavior.GetSpecificCondition))]
        [HarmonyPostfix]
        private static void CriminalBehaviorGetSpecificConditionPatch(
            CriminalBehavior __instance,            
            ref string __result
        )
        {
            // Only monument destinations override the result; for any other destination the
            // original key stands.
            if (__instance.DestinationBuilding is Monument)
            {
                __result = tombRobberDialogs.PickOne();
            }
        }
    }
}
