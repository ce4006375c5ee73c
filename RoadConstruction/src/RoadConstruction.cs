/*
 * Changes when the game lets a road be placed on a cell. On load it binds five boolean settings
 * and applies its Harmony patches. A postfix on Cell.IsRoadConstructible recomputes the answer:
 * depending on those settings, it can allow roads over drainage ditches, plazas and roadblocks,
 * and it refuses them on migrant or wild-animal spawn points. A transpiler on the building-mode
 * line computation doubles a Vector2 y value when the road behavior setting is on. The ditch rule
 * keeps a static set of coordinates between calls, so its answer for one cell depends on the
 * previous ditch check.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System;
using System.Reflection;
using System.Reflection.Emit;
using static Isometric;
using BepInEx.Logging;
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace RoadConstruction
{
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class RoadConstruction : BaseUnityPlugin
    {
        private const string ModGUID = "ExampleAuthor.RoadConstruction";
        private const string ModName = "!Fix - Road Construction";
        private const string VersionString = "1.1.3";
        private static ManualLogSource logger;

        private static ConfigEntry<bool> conf_irrigationDitch;
        private static ConfigEntry<bool> conf_animalPoint;
        private static ConfigEntry<bool> conf_roadBehavior;
        private static ConfigEntry<bool> conf_plaza;
        private static ConfigEntry<bool> conf_roadblock;

        void Awake()
        {
            logger = Logger;

            logger.LogInfo("Plugin !Fix - Road Construction is loaded!");
            conf_roadBehavior = Config.Bind("Settings", "Better road behavior", true, "Enabling this setting will cause placement the road little bit closer to original game. (Game restart needed to apply)");
            conf_plaza = Config.Bind("Settings", "Allow build road over Plaza", true, "Enabling this setting will allow build road over Plaza in case of dragging road");
            conf_roadblock = Config.Bind("Settings", "Allow build road over Roadblock", true, "Enabling this setting will allow build road over Roadblock in case of dragging road");
            conf_irrigationDitch = Config.Bind("Settings", "Build road over Irrigation ditch", true, "Enabling this setting will enable building road over Irrigation ditch.");
            conf_animalPoint = Config.Bind("Settings", "No road on Animal Spawn Point", true, "Enabling this setting will not allow building road on animal spawn point.");
            // Binding must come first because the transpiler reads conf_roadBehavior during this
            // patching call. The postfix reads the other settings on every call instead.
            Harmony.CreateAndPatchAll(typeof(RoadConstruction));
            logger.LogInfo($"!Fix - Road Construction applied!");
        }

        /// <summary>
        /// Diamond coordinates of the ditch cells diagonal to the most recently checked ditch cell.
        /// Each ditch check replaces this set, and it is emptied when the checked cell was itself
        /// in the previous set.
        /// </summary>
        private static HashSet<CellCoord> noRoadCoords = new HashSet<CellCoord>();

        /// <summary>
        /// Starts from the game's own answer and applies per-building overrides. A spawn point then
        /// vetoes any result. If anything throws, a warning is logged and the game's answer stays
        /// as it was.
        /// </summary>
        [HarmonyPatch(typeof(Cell), "IsRoadConstructible")]
        [HarmonyPostfix]
        static void ApplyRoadConstructionPatch(Cell __instance, ref bool __result)
        {
            try
            {
                LevelMap levelMap = GlobalAccessor.Level;
                // Neighbour lookups, stored coordinates and spawn flags are all compared in
                // diamond form, so the cell's coordinates are converted once here.
                CellCoord cellCoordDiamond = __instance.Coordinates.ToDiamond();

                // Working on a copy means __result is only written at the very end, so a failure
                // part-way leaves the original value intact.
                bool result = __result;

                //buildings overrides
                if (__instance.Building != null)
                {
                    if (conf_irrigationDitch.Value)
                    {
                        //irrigation ditch
                        if (BuildingType.Drainage == __instance.Building.Type)
                        {
                            //hacky - always allow road over ditch
                            result = true;

                            // check if both neighbours of any pair of adjacent directions are Irrigation ditches
                            List<(Direction x, Direction y)> adjacentDirectionPairs = new List<(Direction x, Direction y)>();
                            adjacentDirectionPairs.Add((Direction.NORTH, Direction.EAST));
                            adjacentDirectionPairs.Add((Direction.EAST, Direction.SOUTH));
                            adjacentDirectionPairs.Add((Direction.SOUTH, Direction.WEST));
                            adjacentDirectionPairs.Add((Direction.WEST, Direction.NORTH));

                            foreach ((Direction x, Direction y) in adjacentDirectionPairs)
                            {
                                CellCoord coordDiagonalX = Isometric.GetTarget(cellCoordDiamond, x);
                                CellCoord coordDiagonalY = Isometric.GetTarget(cellCoordDiamond, y);
                                Cell cellDiagonalX = levelMap.GetCell(coordDiagonalX);
                                Cell cellDiagonalY = levelMap.GetCell(coordDiagonalY);

                                // Example: ditches to the north and east refuse the road, but
                                // ditches only to the north and south match no pair and leave it
                                // allowed.
                                if (__instance.Building.Type == BuildingType.Drainage && cellDiagonalX != null && cellDiagonalX.Building != null && cellDiagonalX.Building.Type == BuildingType.Drainage &&
                                    cellDiagonalY != null && cellDiagonalY.Building != null && cellDiagonalY.Building.Type == BuildingType.Drainage)
                                {
                                    result = false;
                                    break;
                                }
                            }

                            // only diagonal cells
                            // checks how many ditches are there (without road)
                            int ditchCounter = 0;
                            // checks how many road are over ditches
                            int roadCounter = 0;

                            // If the loop below stops early on a road-over-ditch cell,
                            // noRoadCoords holds only the ditches seen before that point.
                            List<Cell> cells = levelMap.GetSurroundingDiagonalCells(__instance);
                            // Only the previous ditch check's diagonals count; this check's own
                            // replace them.
                            HashSet<CellCoord> previousNoRoadCoords = noRoadCoords;
                            // The old set is kept aside before rebuilding, because the check
                            // further down asks whether this cell was a diagonal of the previous
                            // ditch.
                            noRoadCoords = new HashSet<CellCoord>();
                            foreach (Cell cell in cells)
                            {
                                //ignore roads over ditches => scenario when road over ditch creates road over ditch over road
                                if (cell != null && cell.Building != null && cell.Building.Type == BuildingType.Drainage && cell.ContainsAdditionalData<RoadCellData>())
                                {
                                    result = false;
                                    break;
                                }

                                if (cell != null && cell.Building != null && cell.Building.Type == BuildingType.Drainage)
                                {
                                    ditchCounter++;
                                    //store coords without road
                                    noRoadCoords.Add(cell.Coordinates.ToDiamond());
                                }

                                if (cell != null && cell.Building == null && cell.ContainsAdditionalData<RoadCellData>())
                                {
                                    roadCounter++;
                                }
                            }

                            // Only exactly two diagonal ditches keep the road allowed. For
                            // example, 0, 1, 3 or 4 diagonal ditches all turn the result false.
                            if (result && (ditchCounter >= 3 || ditchCounter <= 1))
                            {
                                result = false;
                            }

                            //allows to build road over 3 ditches in row
                            if (result && previousNoRoadCoords.Contains(cellCoordDiamond))
                            {
                                noRoadCoords.Clear();
                                //when road above ditch, can place road only on middle diagonal and only in case the road is one more road before so its on the straight line
                                result = roadCounter == 2;
                            }
                        }
                    }

                    // The plaza and roadblock overrides depend only on the building type, so they
                    // set the result to true even when the ditch rules would have refused.
                    if (conf_plaza.Value)
                    {
                        //Plaza
                        if (BuildingType.Plaza == __instance.Building.Type)
                        {
                            //hacky - always allow road over plaza
                            result = true;
                        }
                    }

                    if (conf_roadblock.Value)
                    {
                        //roadblock
                        if (BuildingType.RoadBlockade == __instance.Building.Type)
                        {
                            //hacky - always allow road over roadblock
                            result = true;
                        }
                    }
                }

                //animal point
                bool isAnimalPoint = false;
                // This check applies to every cell, with or without a building, and is combined
                // with AND at the end, so it beats every override above.
                if (conf_animalPoint.Value)
                {
                    List<MapFlagType> mapFlagTypes = new List<MapFlagType>();
                    mapFlagTypes.Add(MapFlagType.SpawnPoint_Migrants);
                    mapFlagTypes.Add(MapFlagType.SpawnPoint_WildAnimals);

                    foreach (MapFlagType mft in mapFlagTypes)
                    {
                        // Every flag of each type is fetched and scanned on each call, and the
                        // loops stop at the first matching coordinate.
                        List<CellCoord> animalPointCoord = levelMap.GetAllFlagsCoord(mft);
                        foreach (CellCoord cc in animalPointCoord)
                        {
                            if (cc.Equals(cellCoordDiamond))
                            {
                                isAnimalPoint = true;
                                break;
                            }
                        }
                        if (isAnimalPoint)
                        {
                            break;
                        }
                    }
                }

                __result = result && !isAnimalPoint;
            }
            catch (Exception exception)
            {
                // The warning goes through Unity's Debug log rather than the plugin's logger.
                Debug.LogWarning($"Unable to load {MethodBase.GetCurrentMethod().Name}\n{exception}");
            }
        }

        [HarmonyPatch(typeof(ABaseLevelManager), "ComputeBuildingMode_LineCoordsBetween")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The transpiler runs once, when patching happens, so turning this setting on or off
            // only takes effect after a restart. When it is off, the original instructions are
            // returned unchanged.
            if (conf_roadBehavior.Value)
            {
                var currentInstructions = instructions.ToList();
                FieldInfo vector2YField = typeof(UnityEngine.Vector2).GetField("y", AccessTools.all);
                // Only the first ldfld of Vector2.y in the method is matched. The operand is
                // checked for type and then equality against the reflected field.
                int index = currentInstructions.FindIndex(instruction => instruction.opcode == OpCodes.Ldfld && instruction.operand?.GetType() == vector2YField?.GetType() && (instruction.operand?.Equals(vector2YField) ?? false));
                // If no such load exists, the method body is left unchanged apart from being
                // copied into a list.
                if (index != -1)
                {
                    // The instructions go right after the field load, so the y value on the stack
                    // is multiplied by 2 before whatever uses it next. For example, a y of 3
                    // becomes 6.
                    currentInstructions.InsertRange(index + 1, new[] {
                    new CodeInstruction(OpCodes.Ldc_R4, 2.0f),
                    new CodeInstruction(OpCodes.Mul),
                });
                }
                return currentInstructions;
            }

            return instructions;
        }
    }
}
