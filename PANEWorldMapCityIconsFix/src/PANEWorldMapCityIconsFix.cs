/*
 * A BepInEx plugin that uses Harmony patches to change how the campaign map and the world map
 * display cities. Awake reads optional JSON settings into customConfigs, and most patches check a
 * flag there before acting. Static tables keyed by map file names or localization terms drive icon
 * choice, position overrides, camera offsets and per-mission city status corrections. When the
 * world map is shown, monument metadata is loaded into shared dictionaries, icons for monuments
 * from earlier missions in campaignMapsOrder are drawn under the map, region labels are added, and
 * the view may zoom onto the player's city. The LoadMap postfix records whether a save is being
 * loaded, so the map-ready postfix applies status fixes only to a map that was not loaded from a
 * save.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using I2.Loc.SimpleJSON;
using HarmonyLib;
using I2.Loc;
using TMPro;

namespace PANEWorldMapCityIconsFix
{
    /// <summary>
    /// Registers the class with BepInEx using the three constants below; Awake passes this same
    /// type to Harmony, so every static patch method in it is applied from there.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEWorldMapCityIconsFix : BaseUnityPlugin
    {
        private const string ModGUID = "PANEWorldMapCityIconsFix";
        private const string ModName = "PANE_WorldMapCityIconsFix";
        private const string VersionString = "0.0.1";
        /// <summary>
        /// Written by LoadMapPatch and read, then cleared, by OnMapReadyCallbackPatch; this works
        /// only because LoadMap finishes before the map-ready callback fires for the same map.
        /// </summary>
        private static bool isLoadingFromSave = false;

        private static ManualLogSource logger;
        /// <summary>
        /// Filled by LoadMonumentIcons. While it is empty, LoadMonumentMetadata reloads the
        /// metadata on every world map show. A type with no entry here gets no icon, even if
        /// positions exist for it.
        /// </summary>
        private static Dictionary<BuildingType, Texture2D> monumentIconTextures = new Dictionary<BuildingType, Texture2D>();
        /// <summary>
        /// Per-type scale from the metadata. It is stored even when no texture resolves for that
        /// type, so its keys can be a superset of the texture keys.
        /// </summary>
        private static Dictionary<BuildingType, Vector3> monumentIconScale = new Dictionary<BuildingType, Vector3>();
        /// <summary>
        /// Mission name to the monuments placed in that mission. Each mission entry replaces any
        /// earlier list under the same key rather than appending to it.
        /// </summary>
        private static Dictionary<string, List<(BuildingType, Vector3)>> mapToMonumentsPositions = new Dictionary<string, List<(BuildingType, Vector3)>>();
        /// <summary>
        /// Building types listed here take their icon from a named monument part sprite instead of
        /// the prefab's first preview renderer. Each value must match a sprite texture name
        /// exactly.
        /// </summary>
        private static Dictionary<BuildingType, string> monumentPartTextureNames = new Dictionary<BuildingType, string>()
        {
            {BuildingType.Mausoleum, "Mausolee1_lvl03_1_r0"},
            {BuildingType.SunTemple, "SunTemple_Monument_r1_lvl03"}
        };
        /// <summary>
        /// Keyed by campaign map file name. Several missions share one position, so their markers
        /// sit on the same spot on the campaign map.
        /// </summary>
        private static Dictionary<string, Vector3> campaignCityPositions = new Dictionary<string, Vector3>()
        {
            { "ValleyKings01-Thutmose", new Vector3(181, -179, 0) },
            { "ValleyKings02-Tut", new Vector3(181, -179, 0) },
            { "ValleyKings03-Seti", new Vector3(181, -179, 0) },
            { "RamsesII04-Ramses", new Vector3(181, -179, 0) },
            { "CleopatrasCapitol01-Alexandria", new Vector3(-141, 325, 0) },
            { "CleopatrasCapitol02-Ptolemy", new Vector3(-141, 325, 0) },
            { "CleopatrasCapitol04-Cleopatra", new Vector3(-141, 325, 0) },
            { "RamsesII01-Sumur", new Vector3(256, 627, 0) },
            { "RamsesII02-Qadesh", new Vector3(332, 638, 0) },
            { "RamsesII03-AbuSimbel", new Vector3(154, -485, 0) },
            { "AncientConquerors01-PiYer", new Vector3(-61, 265, 0) },
            { "AncientConquerors02-Migdol", new Vector3(66, 346, 0) },
            { "AncientConquerors03-Tanis", new Vector3(6, 325, 0) },
            { "CleopatrasCapitol03-Maritis", new Vector3(-103, 294, 0) },
            { "CleopatrasCapitol05-Actium", new Vector3(-500, 618, 0) },
        };
        /// <summary>
        /// Added to the camera target in MoveToPatch. The first selectable city with an entry
        /// decides the offset; the others are ignored.
        /// </summary>
        private static Dictionary<string, Vector2> missionMapPositionOffsets = new Dictionary<string, Vector2>()
        {
            {"OldKingdom04a-SouthDashur", new Vector2(0, -75) },
            {"NewKingdom02a-Byblos", new Vector2(0, -75) },
            {"RamsesII01-Sumur", new Vector2(0, 150) },
            {"RamsesII02-Qadesh", new Vector2(0, 150) },
            {"CleopatrasCapitol05-Actium", new Vector2(0, 135) }
        };

        /// <summary>
        /// The outer key is the current Level.MapName and the inner key is a city term as stored in
        /// WorldMapCityState.CityTermName. A map without an entry keeps the statuses the game
        /// assigned. Terms must match exactly, including spaces such as "Kharga Oasis".
        /// </summary>
        private static Dictionary<string, Dictionary<string, CityStatus>> campaignMapCityStatusFixes = new Dictionary<string, Dictionary<string, CityStatus>>()
        {
            {
                "Archaic04b-Behdet",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#SelimaOasis", CityStatus.Neutral },
                }
            },
            {
                "OldKingdom01a-Abu",
                new Dictionary<string, CityStatus>()
                {
                    { "Worldmap/#SelimaOasis", CityStatus.Ally },
                }
            },
            {
                "OldKingdom02-Saqqara",
                new Dictionary<string, CityStatus>()
                {
                    { "Worldmap/#Byblos", CityStatus.Neutral },
                    { "Worldmap/#Kyrene", CityStatus.Neutral },
                }
            },
            {
                "OldKingdom03a-Meidum",
                new Dictionary<string, CityStatus>()
                {
                    { "Worldmap/#SelimaOasis", CityStatus.Ally },
                }
            },
            {
                "OldKingdom06b-Iunet",
                new Dictionary<string, CityStatus>()
                {
                    { "Worldmap/#SelimaOasis", CityStatus.Ally },
                    { "Worldmap/#BahariyaOasis", CityStatus.Neutral },
                }
            },
            {
                "OldKingdom07-Rostja",
                new Dictionary<string, CityStatus>()
                {
                    { "Worldmap/#Byblos", CityStatus.Neutral },
                    { "Worldmap/#BahariyaOasis", CityStatus.Neutral },
                }
            },
            {
                "OldKingdom08b-Djedu",
                new Dictionary<string, CityStatus>()
                {
                    { "Worldmap/#Byblos", CityStatus.Neutral },
                }
            },
            {
                "OldKingdom09b-DunqulOasis",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Byblos", CityStatus.Neutral },
                    { "Worldmap/#SelimaOasis", CityStatus.Ally },
                    { "Worldmap/#Kharga Oasis", CityStatus.Ally },
                }
            },
            {
                "MiddleKingdom01a-Thinis",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#DakhlaOasis", CityStatus.Ally },
                }
            },
            {
                "MiddleKingdom02b-MenatKhufu",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Kharga Oasis", CityStatus.Ally },
                    { "Worldmap/#Henen-nesw", CityStatus.Neutral },
                }
            },
            {
                "MiddleKingdom03-Itjawy",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Byblos", CityStatus.Neutral }
                }
            },
            {
                "MiddleKingdom04b-Sawu",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Pwenet", CityStatus.Neutral }
                }
            },
            {
                "MiddleKingdom05a-Heh",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Pwenet", CityStatus.Neutral }
                }
            },
            {
                "MiddleKingdom05b-Bubastis",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Pwenet", CityStatus.Neutral }
                }
            },
            {
                "NewKingdom01a-Khmun",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Heh", CityStatus.Ally },
                }
            },
            {
                "NewKingdom02a-Byblos",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Iken", CityStatus.Neutral },
                }
            },
            {
                "NewKingdom02b-Baki",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Pwenet", CityStatus.Neutral },
                    { "Worldmap/#Qadesh", CityStatus.Neutral },
                }
            },
            {
                "NewKingdom03b-Hetepsenusret",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#BahariyaOasis", CityStatus.Ally },
                    { "Worldmap/#Farafra Oasis", CityStatus.Ally },
                }
            },
            {
                "NewKingdom03a-Rowarty",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Gaza", CityStatus.Ally },
                    { "Worldmap/#Iken", CityStatus.Ally },
                    { "Worldmap/#Heh", CityStatus.Ally },
                }
            },
            {
                "ValleyKings02-Tut",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Enkomi", CityStatus.Neutral },
                }
            },
            {
                "ValleyKings03-Seti",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Enkomi", CityStatus.Neutral },
                    { "Worldmap/#Kharga Oasis", CityStatus.Neutral },
                }
            },
            {
                "RamsesII02-Qadesh",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Jericho", CityStatus.Neutral},
                    { "Worldmap/#Timna", CityStatus.Neutral},
                }
            },
            {
                "AncientConquerors01-PiYer",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Siwi Oasis", CityStatus.Neutral },
                }
            },
            {
                "CleopatrasCapitol01-Alexandria",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Gaza", CityStatus.Neutral },
                    { "Worldmap/#Athens", CityStatus.Neutral },
                    { "Worldmap/#Byblos", CityStatus.Neutral },
                }
            },
            {
                "CleopatrasCapitol02-Ptolemy",
                new Dictionary<string, CityStatus>
                {
                    { "Worldmap/#Kyrene", CityStatus.Neutral},
                    { "Worldmap/#BahariyaOasis", CityStatus.Neutral},
                }
            }
        };

        /// <summary>
        /// Campaign progression in order. Each inner list is one step, and two names mark
        /// alternative missions at the same step. FindMonumentPositionsForCity walks this list, so
        /// the group a mission sits in decides which monuments appear.
        /// </summary>
        private static List<List<string>> campaignMapsOrder = new List<List<string>>()
        {
            new List<string>() { "Predynastic01-Nubt" },
            new List<string>() { "Predynastic02-Thinis" },
            new List<string>() { "Predynastic03-Perwadjyt" },
            new List<string>() { "Archaic01-Nekhen" },
            new List<string>() { "Archaic02-MenNefer" },
            new List<string>() { "Archaic03-Timna" },
            new List<string>() { "Archaic04a-Abedju", "Archaic04b-Behdet" },
            new List<string>() { "OldKingdom01a-Abu", "OldKingdom01b-SelimaOasis" },
            new List<string>() { "OldKingdom02-Saqqara" },
            new List<string>() { "OldKingdom03a-Meidum", "OldKingdom03b-SerabitKhadim" },
            new List<string>() { "OldKingdom04a-SouthDashur", "OldKingdom04b-Buhen" },
            new List<string>() { "OldKingdom05-NorthDashur" },
            new List<string>() { "OldKingdom06a-On", "OldKingdom06b-Iunet" },
            new List<string>() { "OldKingdom07-Rostja" },
            new List<string>() { "OldKingdom08a-BahariyaOasis", "OldKingdom08b-Djedu" },
            new List<string>() { "OldKingdom09a-DakhlaOasis", "OldKingdom09b-DunqulOasis" },
            new List<string>() { "MiddleKingdom01a-Thinis", "MiddleKingdom01b-Waset" },
            new List<string>() { "MiddleKingdom02a-Kebet", "MiddleKingdom02b-MenatKhufu" },
            new List<string>() { "MiddleKingdom03-Itjawy" },
            new List<string>() { "MiddleKingdom04a-Iken", "MiddleKingdom04b-Sawu" },
            new List<string>() { "MiddleKingdom05a-Heh", "MiddleKingdom05b-Bubastis" },
            new List<string>() { "NewKingdom01a-Khmun", "NewKingdom01b-Sauty" },
            new List<string>() { "NewKingdom02a-Byblos", "NewKingdom02b-Baki" },
            new List<string>() { "NewKingdom03a-Rowarty", "NewKingdom03b-Hetepsenusret" },
            new List<string>() { "ValleyKings01-Thutmose" },
            new List<string>() { "ValleyKings02-Tut" },
            new List<string>() { "ValleyKings03-Seti" },
            new List<string>() { "RamsesII01-Sumur" },
            new List<string>() { "RamsesII02-Qadesh" },
            new List<string>() { "RamsesII03-AbuSimbel" },
            new List<string>() { "RamsesII04-Ramses" },
            new List<string>() { "AncientConquerors01-PiYer" },
            new List<string>() { "AncientConquerors02-Migdol" },
            new List<string>() { "AncientConquerors03-Tanis" },
            new List<string>() { "CleopatrasCapitol01-Alexandria" },
            new List<string>() { "CleopatrasCapitol02-Ptolemy" },
            new List<string>() { "CleopatrasCapitol03-Maritis" },
            new List<string>() { "CleopatrasCapitol04-Cleopatra" },
            new List<string>() { "CleopatrasCapitol05-Actium" }
        };

        /// <summary>
        /// Used only for cities that are not Lord, Beylik or Ally. Terms missing here fall back to
        /// ForeignCityGeneric, and keys must match CityNameTerm exactly, including spaces.
        /// </summary>
        private static Dictionary<string, CityIcon> foreignCityNameToIconDict = new Dictionary<string, CityIcon>()
        {
            { "Worldmap/#Enkomi",       CityIcon.Enkomi },
            { "Worldmap/#Pwenet",       CityIcon.Pwenet },
            { "Worldmap/#Sawu",         CityIcon.Sawu },
            { "Worldmap/#Actium",       CityIcon.GreeceOrRome },
            { "Worldmap/#Athens",       CityIcon.GreeceOrRome },
            { "Worldmap/#Knossos",      CityIcon.GreeceOrRome },
            { "Worldmap/#Mycenae",      CityIcon.GreeceOrRome },
            { "Worldmap/#Rome",         CityIcon.GreeceOrRome },
            { "Worldmap/#Kyrene",       CityIcon.Kyrene },
            { "Worldmap/#AbuSimbel",    CityIcon.ForeignCityNubia },
            { "Worldmap/#Baki",         CityIcon.ForeignCityNubia },
            { "Worldmap/#Buhen",        CityIcon.ForeignCityNubia },
            { "Worldmap/#Heh",          CityIcon.ForeignCityNubia },
            { "Worldmap/#Iken",         CityIcon.ForeignCityNubia },
            { "Worldmap/#Kerma",        CityIcon.ForeignCityNubia },
            { "Worldmap/#Shaat",        CityIcon.ForeignCityNubia },
            { "Worldmap/#Toshka",       CityIcon.ForeignCityNubia },
            { "Worldmap/#Tyre",         CityIcon.Tyre },
            { "Worldmap/#Qadesh",       CityIcon.Qadesh },
            { "Worldmap/#BahariyaOasis",CityIcon.ForeignCityOasis },
            { "Worldmap/#DakhlaOasis",  CityIcon.ForeignCityOasis },
            { "Worldmap/#Dunqul Oasis", CityIcon.ForeignCityOasis },
            { "Worldmap/#Farafra Oasis",CityIcon.ForeignCityOasis },
            { "Worldmap/#Kharga Oasis", CityIcon.ForeignCityOasis },
            { "Worldmap/#SelimaOasis",  CityIcon.ForeignCityOasis },
            { "Worldmap/#Siwi Oasis",   CityIcon.ForeignCityOasis },
            { "Worldmap/#Byblos",       CityIcon.Lebanon },
            { "Worldmap/#Sumur",        CityIcon.Lebanon },
            { "Worldmap/#Gaza",         CityIcon.Gaza },
            { "Worldmap/#Jericho",      CityIcon.Gaza },
        };

        /// <summary>
        /// Each key serves twice: as the object name "Region_{key}" and as the localization term
        /// "Worldmap/#{key}". Values are local positions under the Map object.
        /// </summary>
        private static Dictionary<string, Vector3> worldMapRegionLocations = new Dictionary<string, Vector3>()
        {
            { "Canaan", new Vector3(74, 335, 0) },
            { "Crete", new Vector3(-504, 432, 0) },
            { "Cyprus", new Vector3(-158, 454, 0) },
            { "Delta", new Vector3(-185, 293, 0) },
            { "EasternAfrica", new Vector3(232, -515, 0) },
            { "EasternDesert", new Vector3(-28, 13, 0) },
            { "Fayuum", new Vector3(-253, 143, 0) },
            { "Greece", new Vector3(-561, 511, 0) },
            { "Lebanon", new Vector3(90, 440, 0) },
            { "Libya", new Vector3(-604, 247, 0) },
            { "LowerEgypt", new Vector3(-274, 213, 0) },
            { "Nubia", new Vector3(10, -447, 0) },
            { "Palestine", new Vector3(16, 406, 0) },
            { "Sinai", new Vector3(-8, 203, 0) },
            { "Syria", new Vector3(157, 499, 0) },
            { "UpperEgypt", new Vector3(-83, -187, 0) },
            { "WesternDesert", new Vector3(-378, 6, 0) }
        };

        /// <summary>
        /// Applied only inside the WorldMapReduceCityIconScale branch of UpdateWidgetsScalePatch,
        /// so these positions take effect only when that option is on.
        /// </summary>
        private static Dictionary<string, Vector3> worldMapCityPositionOverrides = new Dictionary<string, Vector3>()
        {
            { "Worldmap/#Qadesh",   new Vector3(102, 509, 0) },
            { "Worldmap/#Maritis",  new Vector3(-249, 244, 0) },
            { "Worldmap/#Itjtawy",  new Vector3(-155, 138, 0) },
            { "Worldmap/#Waset",    new Vector3(17, -126, 0) },
        };

        /// <summary>
        /// Harmony patches are applied before the config is read. customConfigs is assigned right
        /// after patching and falls back to a default instance when the file is absent or
        /// unreadable.
        /// </summary>
        private void Awake()
        {
            logger = this.Logger;
            logger.LogInfo($"Plugin {ModGUID} is loaded!");
            Harmony.CreateAndPatchAll(typeof(PANEWorldMapCityIconsFix));
            // Resolves to the parent folder of Unity's data folder.
            string modConfigsPath = Path.Combine(Application.dataPath, "../ModConfigs.json");
            customConfigs = new CustomConfigs();
            if (File.Exists(modConfigsPath))
            {
                try
                {
                    // A parse failure is caught below and only logged, so the default instance
                    // created just above stays in use.
                    customConfigs = JsonConvert.DeserializeObject<CustomConfigs>(File.ReadAllText(modConfigsPath));
                }
                catch (Exception e)
                {
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }
            logger.LogInfo($"{ModGUID} applied!");
            // Clearing BepInEx's source list and turning off Unity's logger mutes logging
            // process-wide, not only the messages from this plugin.
            if (!customConfigs.EnableLogging)
            {
                BepInEx.Logging.Logger.Sources.Clear();
                Debug.logger.logEnabled = false;
            }
        }

        private static CustomConfigs customConfigs;

        /// <summary>
        /// A postfix on WorldMap.UpdateWidgetsScale, so it overrides the game's scaling each time
        /// the game recomputes it. The four-underscore parameters receive the private fields
        /// _cities and _mapScale. Dividing by the map scale keeps icons the same size on screen:
        /// with a map scale of 1.5, the local scale is 0.75 / 1.5 = 0.5.
        /// </summary>
        [HarmonyPatch(typeof(WorldMap), "UpdateWidgetsScale")]
        [HarmonyPostfix]
        private static void UpdateWidgetsScalePatch(List<WorldMapCity> ____cities, float ____mapScale)
        {
            if (customConfigs.WorldMapReduceCityIconScale)
            {
                // Reduce the scale of all city icons
                foreach (var city in ____cities)
                {
                    city.transform.localScale = Vector3.one * (0.75f / ____mapScale);
                    // Now move the City name down, so it's not exactly at the center
                    var transform =
                        city.GetType().GetField("m_Scaler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(city) as Transform;
                    var nameContainer = transform.Find("Name container");
                    if (nameContainer != null)
                    {
                        // Moves the label 30 local units below the icon's center. Cities without a
                        // "Name container" child keep their label where it is.
                        nameContainer.localPosition = new Vector3(0, -30, 0);
                    }
                    if (worldMapCityPositionOverrides.ContainsKey(city.CityNameTerm))
                    {
                        // Reapplied on every scale update, so these positions win over whatever
                        // position the game assigned earlier.
                        city.transform.localPosition = worldMapCityPositionOverrides[city.CityNameTerm];
                    }
                }
            }
        }

        /// <summary>
        /// Called from ShowMonumentIcons on every world map show. It loads nothing when the option
        /// is off or textures already exist. Icon loading happens before position loading, and one
        /// shared parsed node feeds both.
        /// </summary>
        private static void LoadMonumentMetadata()
        {
            // Only continue if the files weren't already loaded
            if (customConfigs.WorldMapShowMonumentIcons && monumentIconTextures.Count == 0)
            {
                try
                {
                    // Parses with I2's SimpleJSON. A missing file or malformed JSON is caught
                    // below, leaving both dictionaries as they were.
                    var modResourcesMetadata = JSON.Parse(File.ReadAllText(Path.Combine(Application.dataPath, "../ModResources/Icons/world-map-monument-metadata.json")));
                    LoadMonumentIcons(modResourcesMetadata);
                    LoadMonumentMapPositions(modResourcesMetadata);
                }
                catch (Exception e)
                {
                    logger.LogInfo($"Failed to load world-map-monument-metadata.json file. Ensure that file exists and is a valid JSON.\n{e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Expects a "monumentImageInfo" array whose entries have "type" (a BuildingType name),
        /// "imageFileName" and "scale" {x,y,z}. Each entry has its own try, so a bad entry is
        /// logged and skipped without stopping the rest.
        /// </summary>
        private static void LoadMonumentIcons(JSONNode worldMapMonumentMetadata)
        {
            foreach (JSONNode monumentImageInfo in worldMapMonumentMetadata["monumentImageInfo"].AsArray.Childs)
            {
                try
                {
                    // Enum.Parse is case-sensitive and throws on an unknown name, which sends the
                    // entry to the catch before anything is stored.
                    BuildingType monumentType = (BuildingType)Enum.Parse(typeof(BuildingType), monumentImageInfo["type"].Value);

                    var texture = ResolveMonumentTexture(monumentType, monumentImageInfo["imageFileName"].Value);

                    var scale = monumentImageInfo["scale"];
                    // Stored before the texture null check, so a type whose texture resolves to
                    // null still gets a scale but no icon.
                    monumentIconScale[monumentType] = new Vector3(
                        scale["x"].AsFloat, scale["y"].AsFloat, scale["z"].AsFloat
                    );
                    if (texture != null)
                        monumentIconTextures[monumentType] = texture;
                }
                catch (Exception e)
                {
                    logger.LogInfo($"Failed to load monument image for: {monumentImageInfo}. Make sure it exists and is a valid image file.\n{e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Expects a "missionBuildings" array of {missionName, monuments[{type, position{x,y,z}}]}.
        /// A bad monument throws before the assignment below, so that mission's whole list is
        /// dropped while the other missions still load.
        /// </summary>
        private static void LoadMonumentMapPositions(JSONNode worldMapMonumentMetadata)
        {
            foreach (JSONNode missionBuilding in worldMapMonumentMetadata["missionBuildings"].AsArray.Childs)
            {
                try
                {
                    string mapName = missionBuilding["missionName"].Value;

                    List<(BuildingType, Vector3)> monuments = new List<(BuildingType, Vector3)>();
                    foreach (JSONNode monumentPosition in missionBuilding["monuments"].AsArray.Childs)
                    {
                        BuildingType monumentType = (BuildingType)Enum.Parse(typeof(BuildingType), monumentPosition["type"].Value);
                        var positionNode = monumentPosition["position"];
                        Vector3 monumentPos = new Vector3(
                            positionNode["x"].AsFloat, positionNode["y"].AsFloat, positionNode["z"].AsFloat
                        );
                        monuments.Add((monumentType, monumentPos));
                    }
                    // The key must equal a name in campaignMapsOrder, or
                    // FindMonumentPositionsForCity never reaches it.
                    mapToMonumentsPositions[mapName] = monuments;
                }
                catch (Exception e)
                {
                    logger.LogInfo($"Failed to mission monument data from: {missionBuilding}.\n{e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Instantiates a temporary copy of the building prefab so its monument steps can be built.
        /// For each floor step, in order, it checks sprite constraints before default sprites and
        /// returns the first texture with the configured name. Every return path destroys the
        /// temporary object, and the method returns null when no sprite matches.
        /// </summary>
        private static Texture2D FindMonumentPartTexture(BuildingType buildingType)
        {
            var textureName = monumentPartTextureNames[buildingType];
            // Callers reach this only for keys of monumentPartTextureNames, so the dictionary
            // lookup above has a value.
            var buildingGo = UnityEngine.Object.Instantiate(GlobalAccessor.GameplaySettings.BuildingPrefabs[buildingType]);
            var monument = buildingGo.GetComponent<Monument>();
            var monumentMaterial = new Material(GlobalAccessor.MonumentSettings.PartMaterial);

            // Steps is a private field, read by reflection.
            foreach (AMonumentStepData monumentStepData in monument.GetType().GetField("Steps", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monument) as List<AMonumentStepData>)
            {
                IMonumentStep monumentStep = MonumentStepFactory.CreateStep(monument, monumentStepData);
                monumentStep.Material = monumentMaterial; // Need to set the material, otherwise sprites aren't populated
                if (monumentStep is MonumentStepFloor)
                {
                    MonumentStepFloor monumentStepFloor = (MonumentStepFloor)monumentStep;
                    foreach (var constraint in monumentStepFloor.Data.SpritesConstraints)
                    {
                        // Sprites are resolved against the instantiated monument.
                        var matchingMonumentPartTexture = constraint.SpritesData.GetSprites(monument)
                            .Where(s => s.texture.name == textureName)
                            .FirstOrDefault();
                        if (matchingMonumentPartTexture != null)
                        {
                            UnityEngine.Object.Destroy(monument.gameObject);
                            return matchingMonumentPartTexture.texture;
                        }
                    }
                    var matchingTextureDefaultSprite = monumentStepFloor.Data.SpritesDefault.GetSprites(monument)
                        .Where(s => s.texture.name == textureName)
                        .FirstOrDefault();
                    if (matchingTextureDefaultSprite != null)
                    {
                        UnityEngine.Object.Destroy(monument.gameObject);
                        return matchingTextureDefaultSprite.texture;
                    }
                }
            }
            UnityEngine.Object.Destroy(monument.gameObject);
            return null;
        }

        /// <summary>
        /// Selects the icon source from the WorldMapMonumentsFromResources flag. When the flag is
        /// on, the icon comes from the game's own building assets and imageFileName is ignored.
        /// When it is off, the icon comes from a PNG in ModResources/Icons.
        /// </summary>
        private static Texture2D ResolveMonumentTexture(BuildingType buildingType, string imageFileName)
        {
            Texture2D monumentTexture = null;

            if (customConfigs.WorldMapMonumentsFromResources)
            {
                if (monumentPartTextureNames.ContainsKey(buildingType))
                {
                    // Monuments that require their specific parts must be handled differently
                    monumentTexture = FindMonumentPartTexture(buildingType);
                }
                else
                {
                    var buildingPrefab = GlobalAccessor.GameplaySettings.BuildingPrefabs[buildingType];
                    var building = buildingPrefab.GetComponent<Building>();
                    // First() throws when the prefab has no preview renderers; LoadMonumentIcons
                    // catches this and skips that type.
                    var monumentPart = building.SpriteRendererAllPreview.First();
                    monumentTexture = monumentPart.sprite.texture;
                }
            }
            else
            {
                byte[] pngBytes = File.ReadAllBytes(Path.Combine(Application.dataPath, "../ModResources/Icons/" + imageFileName));
                // Unity's LoadImage resizes the texture to the PNG's own dimensions, so 720x720 is
                // only the starting size.
                monumentTexture = new Texture2D(720, 720);
                monumentTexture.name = buildingType.ToString();
                ImageConversion.LoadImage(monumentTexture, pngBytes);
                monumentTexture.Apply();
            }
            return monumentTexture;
        }

        /// <summary>
        /// A prefix on CampaignSelector.ShowCity that repositions campaign city markers before the
        /// original runs. Returning true lets the original still run. The parameter name must match
        /// the private field spelling, "_campaignWIdget".
        /// </summary>
        [HarmonyPatch(typeof(CampaignSelector), "ShowCity")]
        [HarmonyPrefix]
        public static bool ShowCityPatch(CampaignMap ____campaignWIdget)
        {
            foreach (CampaignCity campaignCity in ____campaignWIdget.Cities)
            {
                if (campaignCityPositions.ContainsKey(campaignCity.MapFileName))
                {
                    Vector3 newPosition = campaignCityPositions[campaignCity.MapFileName];
                    logger.LogInfo($"Overriding position. City name: {campaignCity.MapFileName}, Old position: {campaignCity.transform.localPosition}, New position: {newPosition}");
                    campaignCity.transform.localPosition = newPosition;
                }
            }
            return true;
        }

        /// <summary>
        /// A prefix that edits a_position by ref, so the original MoveTo receives the shifted
        /// target. Example: with Sumur selectable, a target of (100, 200) becomes (100, 350).
        /// </summary>
        [HarmonyPatch(typeof(CampaignSelector), "MoveTo")]
        [HarmonyPrefix]
        public static bool MoveToPatch(ref Vector2 a_position, CampaignMap ____campaignWIdget)
        {
            Vector2 offsetPosition = Vector2.zero;
            // Only cities the player can currently pick are considered, so an offset applies only
            // while such a mission is available.
            List<CampaignCity> selectableCities = ____campaignWIdget.Cities.Where(c => c.State == CampaignCity.ECampaignCityStatus.Selectable).ToList();
            foreach (CampaignCity campaignCity in selectableCities)
            {
                if (missionMapPositionOffsets.ContainsKey(campaignCity.MapFileName))
                {
                    offsetPosition = missionMapPositionOffsets[campaignCity.MapFileName];
                    break;
                }
            }
            // No table entry is zero, so a zero offset here means no selectable city matched.
            if (offsetPosition != Vector2.zero)
            {
                a_position = new Vector2(a_position.x + offsetPosition.x, a_position.y + offsetPosition.y);
            }
            return true;
        }

        /// <summary>
        /// A prefix that acts only in Geopolitics mode and sets State.Variation before the original
        /// UpdateDisplay runs. Lord cities get a rank-dependent icon, Beylik and Ally get fixed
        /// icons, and every other status uses the per-term foreign table.
        /// </summary>
        [HarmonyPatch(typeof(WorldMapCity), "UpdateDisplay")]
        [HarmonyPrefix]
        static bool WorldMapCityUpdateDisplayPatch(WorldMapCity __instance, GameObject ___m_TradeFlagLayout, TextMeshProUGUI ___m_CityNameText, Image ___m_CityIconImage)
        {
            if (GlobalAccessor.CurrentMode == GlobalAccessor.GameMode.Geopolitics)
            {
                CityIcon cityIconEnumValue;
                bool isHighLevel = GlobalAccessor.Level.PharaohRank == PharaohRank.High;
                CityStatus cityStatus = __instance.State.Status;
                if (cityStatus == CityStatus.Lord)
                {
                    cityIconEnumValue = isHighLevel ? CityIcon.PharaohCityHighRank : CityIcon.PharaohCityLowRank;
                }
                else if (cityStatus == CityStatus.Beylik)
                {
                    cityIconEnumValue = CityIcon.PharaohCity;
                }
                else if (cityStatus == CityStatus.Ally)
                {
                    cityIconEnumValue = CityIcon.EgyptianCity;
                }
                else
                {
                    cityIconEnumValue = foreignCityNameToIconDict.GetValueOrDefault(__instance.CityNameTerm, CityIcon.ForeignCityGeneric);
                }

                __instance.State.Variation = (int)cityIconEnumValue;

                // Slightly fade out unreachable cities
                var cityIconFade = (__instance.State.CanTrade || cityStatus == CityStatus.Lord) ? 1.0f : 0.5f;
                ___m_CityIconImage.color = new Color(1, 1, 1, cityIconFade);

                // Move the flag UI components so they overlap the center of the city icon
                if (customConfigs.WorldMapCenterCityTradeFlag)
                {
                    ___m_TradeFlagLayout.transform.localPosition = Vector3.zero;
                    // The trade flag layout is centered on the icon and shrunk to 30% on x and y.
                    ___m_TradeFlagLayout.transform.localScale = new Vector3(0.3f, 0.3f, 1);
                }
                if (customConfigs.WorldMapUncapitalizeCityName)
                {
                    ___m_CityNameText.fontStyle = FontStyles.Normal;
                }
            }
            return true;
        }

        /// <summary>
        /// A postfix on WorldMap.Show. It loads metadata, then adds monuments and region labels as
        /// children of Map, then moves Cities last so it draws above them. Later siblings render on
        /// top in Unity UI, so the Cities move must come after the additions.
        /// </summary>
        [HarmonyPatch(typeof(WorldMap), "Show")]
        [HarmonyPostfix]
        private static void ShowMonumentIcons(WorldMap __instance, ref Vector2 ____mapCenter, List<WorldMapCity> ____cities)
        {
            LoadMonumentMetadata();
            // Cities' parent is the Map. Monuments and FortSpots are going to be attached to Map as well
            var map = GameObject.Find("Canvas/UI/Generic_WorldMap/Map display area/Map");
            // The current map name is the lookup key into campaignMapsOrder.
            string cityName = GlobalAccessor.Level.MapName;

            // Set monument position for icons, depending on current campaign and mission
            SetMonumentsOnWorldMap(map, FindMonumentPositionsForCity(cityName));
            SetRegionNamesOnWorldMap(map);

            // Move the cities to the front, overlapping Monuments
            var cities = GameObject.Find("Canvas/UI/Generic_WorldMap/Map display area/Map/Cities");
            cities.transform.SetAsLastSibling();

            if (customConfigs.WorldMapZoomAndCenterOnPlayerCity)
            {
                var cityPosition = FindMyCityPosition(____cities);
                // Calls the private ZoomTo with 10. Writing the ref field then centers the view by
                // negating the city's position: a city at (181, -179) gives a center of (-181,
                // 179). With no Lord city, the center becomes (0, 0).
                __instance.GetType().GetMethod("ZoomTo", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] { 10F });
                ____mapCenter = new Vector2(-cityPosition.x, -cityPosition.y);
            }
        }

        /// <summary>
        /// Collects monuments only from steps before the current mission's group. The current
        /// mission and its alternative in the same group are both excluded. Example: for
        /// OldKingdom02-Saqqara, it includes everything up to both OldKingdom01 missions.
        /// </summary>
        private static Dictionary<string, List<(BuildingType, Vector3)>> FindMonumentPositionsForCity(string cityName)
        {
            bool mapFound = false;
            Dictionary<string, List<(BuildingType, Vector3)>> truncatedMonumentsPositions = new Dictionary<string, List<(BuildingType, Vector3)>>();
            // Walk the campaign maps order config up to the current map, adding monument positions until we reach the current map
            foreach (List<string> maps in campaignMapsOrder)
            {
                if (maps.Contains(cityName))
                {
                    mapFound = true;
                    break;
                }
                foreach (string map in maps)
                {
                    if (mapToMonumentsPositions.ContainsKey(map))
                    {
                        truncatedMonumentsPositions[map] = mapToMonumentsPositions[map];
                    }
                }
            }
            // A map absent from campaignMapsOrder gets no monuments; the partial collection
            // gathered during the full walk is discarded.
            if (!mapFound)
            {
                // Map not found. Probably fort, challenge or battle, ignore
                return new Dictionary<string, List<(BuildingType, Vector3)>>();
            }
            return truncatedMonumentsPositions;
        }

        /// <summary>
        /// Creates one Image per monument and skips types with no loaded texture. Names combine
        /// mission, type and position hash, so later shows find the existing object and create
        /// nothing new. Two same-type monuments at an equal position in one mission therefore share
        /// a name, and only the first is created.
        /// </summary>
        private static void SetMonumentsOnWorldMap(GameObject map, Dictionary<string, List<(BuildingType, Vector3)>> monumentsPositions)
        {
            foreach (KeyValuePair<string, List<(BuildingType, Vector3)>> mapKV in monumentsPositions)
            {
                foreach ((BuildingType, Vector3) monument in mapKV.Value)
                {
                    string monumentName = $"{mapKV.Key}_{monument.Item1}_{monument.Item2.GetHashCode()}";
                    if (map.transform.Find(monumentName) == null && monumentIconTextures.ContainsKey(monument.Item1))
                    {
                        GameObject newMonumentGO = new GameObject(monumentName);
                        var rectTransform = newMonumentGO.AddComponent<RectTransform>();
                        (rectTransform as Transform).SetParent(map.transform);
                        var defaultMonumentScale = monumentIconScale[monument.Item1];

                        rectTransform.anchoredPosition3D = monument.Item2;
                        var newMonumentIcon = newMonumentGO.AddComponent<Image>();
                        var monumentTexture = monumentIconTextures[monument.Item1];
                        // A pivot of Vector2.one puts the sprite's pivot at its top-right corner.
                        newMonumentIcon.sprite = Sprite.Create(monumentTexture, new Rect(0, 0, monumentTexture.width, monumentTexture.height), Vector2.one);
                        // The rect is sized to the sprite's pixel size first, then shrunk: a
                        // metadata scale of (1, 1, z) becomes (0.33, 0.33, 1), ignoring z.
                        newMonumentIcon.SetNativeSize();
                        newMonumentGO.transform.SetParent(map.transform);
                        rectTransform.localScale = new Vector3(defaultMonumentScale.x * 0.33F, defaultMonumentScale.y * 0.33F, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the local position of the first city with Lord status, skipping cities whose
        /// State is null. Returns zero when there is no Lord city; converting to Vector2 drops z.
        /// </summary>
        private static Vector2 FindMyCityPosition(List<WorldMapCity> cities)
        {
            var cityPosition = Vector2.zero;
            foreach (WorldMapCity city in cities)
            {
                if (city.State != null && city.State.Status == CityStatus.Lord)
                {
                    cityPosition = city.gameObject.transform.localPosition;
                    break;
                }
            }
            return cityPosition;
        }

        /// <summary>
        /// A postfix on LevelMap.LoadMap. A path ending with the save extension marks the coming
        /// map-ready callback as a save load.
        /// </summary>
        [HarmonyPatch(typeof(LevelMap), "LoadMap")]
        [HarmonyPostfix]
        private static void LoadMapPatch(string savePath, LevelMap __result)
        {
            isLoadingFromSave = savePath.EndsWith(SerializationSettings.SaveExtension);
        }

        /// <summary>
        /// A postfix that applies campaignMapCityStatusFixes only when the map was not loaded from
        /// a save. The flag is cleared afterwards either way, so a later callback with no fresh
        /// LoadMap counts as a non-save load.
        /// </summary>
        [HarmonyPatch(typeof(UIManager), "OnMapReadyCallback")]
        [HarmonyPostfix]
        private static void OnMapReadyCallbackPatch(UIManager __instance)
        {
            MapGameplay mapGameplay = MapGameplay.Instance;
            if (!isLoadingFromSave)
            {
                string currentMapName = GlobalAccessor.Level.MapName;
                // A map with no fixes gets an empty dictionary, so the loop below changes nothing.
                Dictionary<string, CityStatus> cityStatusMap = campaignMapCityStatusFixes.GetValueOrDefault(currentMapName, new Dictionary<string, CityStatus>());

                // For each WorldMapCityState from the current LevelMap, fix/override its CityStatus
                foreach (WorldMapCityState worldMapCityState in mapGameplay.Level.MapCityStates.Values)
                {
                    string cityTermName = worldMapCityState.CityTermName;
                    if (cityStatusMap.ContainsKey(cityTermName))
                    {
                        CityStatus overriddenCityStatus = cityStatusMap[cityTermName];
                        // Changes the existing state object in place, so the game sees the new
                        // status from then on.
                        worldMapCityState.Status = overriddenCityStatus;
                        logger.LogInfo($"MapName: {currentMapName}. Overriding city status for {cityTermName} to {overriddenCityStatus}");
                    }
                }
            }
            isLoadingFromSave = false;
        }

        /// <summary>
        /// Clones the Mycenae city's name container for each region, so that object must exist at
        /// the given hierarchy path. Labels already found by their "Region_" name are left alone,
        /// so repeated shows do not duplicate them.
        /// </summary>
        private static void SetRegionNamesOnWorldMap(GameObject map)
        {
            if (!customConfigs.WorldMapShowRegionNames)
            {
                return;
            }
            foreach (var regionLocationEntry in worldMapRegionLocations)
            {
                string cityName = regionLocationEntry.Key;
                string regionName = $"Region_{cityName}";
                if (map.transform.Find(regionName) == null)
                {
                    GameObject regionTextGO = new GameObject(regionName);
                    // Instantiate copies the container's text and background, and SetActive(true)
                    // makes sure the copy is visible even if the source was hidden.
                    GameObject newCityNameContainerText = UnityEngine.Object.Instantiate(GameObject.Find("Canvas/UI/Generic_WorldMap/Map display area/Map/Cities/Mycenae/Scaler/Name container"));
                    newCityNameContainerText.SetActive(true);
                    newCityNameContainerText.transform.SetParent(regionTextGO.transform);

                    var nameContainerTransform = newCityNameContainerText.GetComponent<RectTransform>();
                    (nameContainerTransform as Transform).localPosition = Vector3.zero;
                    // The label's background image is set to 75% alpha.
                    newCityNameContainerText.GetComponentInChildren<Image>().color = new Color(1, 1, 1, 0.75f);
                    var text = newCityNameContainerText.GetComponentInChildren<TextMeshProUGUI>();
                    // The region label text comes from the localization term "Worldmap/#" plus the
                    // region key.
                    text.text = LocalizationManager.GetTranslation($"Worldmap/#{cityName}");
                    text.enableWordWrapping = false;
                    text.fontStyle = FontStyles.Bold;

                    regionTextGO.transform.SetParent(map.transform);
                    regionTextGO.transform.localPosition = regionLocationEntry.Value;
                    // Labels are scaled to 54% on x and y after being parented to Map.
                    regionTextGO.transform.localScale = new Vector3(0.54F, 0.54F, 1);
                }
            }
        }

        /// <summary>
        /// Returns the rect's width and height, which are its size in its own local units.
        /// </summary>
        private static Vector2 sizeOf(RectTransform transform)
        {
            return new Vector2(transform.rect.width, transform.rect.height);
        }

        /// <summary>
        /// Returns whether the key bound to the given action is held this frame. It returns false
        /// when the action has no binding.
        /// </summary>
        private static bool GetKeyHeld(KeyId code)
        {
            var binding = ControlsHelper.GetBindingByKeyId(code);

            if (binding != null)
            {
                return Input.GetKey(binding.KeyCode);
            }

            return false;
        }

        /// <summary>
        /// A postfix on WorldMapCitiesLink.SetType. Water links whose start city does not trade
        /// from land are recolored with the configured RGBA.
        /// </summary>
        [HarmonyPatch(typeof(WorldMapCitiesLink), "SetType")]
        [HarmonyPostfix]
        static void SetTypePatch(WorldMapCitiesLink __instance, Image ___m_LineImage, WorldMapCitiesLink.ELinkType a_type)
        {
            if (a_type == WorldMapCitiesLink.ELinkType.Water)
            {
                if (!__instance.StartCity.State.TradeFromLand)
                {
                    var colorConfig = customConfigs.WorldMapWaterTradeRouteColor;
                    ___m_LineImage.color = new Color(colorConfig.r, colorConfig.g, colorConfig.b, colorConfig.a);
                }
            }
        }

        /// <summary>
        /// A postfix on WorldMap.Update, so it runs every frame the map updates. It pans when the
        /// mouse is at a screen edge or a pan key is held. It is skipped when the option is off or
        /// the details panel is active.
        /// </summary>
        [HarmonyPatch(typeof(WorldMap), "Update")]
        [HarmonyPostfix]
        static void WorldMapEdgeMouseScroll(WorldMap __instance, ref Vector2 ____mapCenter, RectTransform ____mapContainerRect, RectTransform ____mapFullRect, float ____mapScale)
        {
            if (!customConfigs.WorldMapAllowEdgeScrolling ||
                (__instance.Details != null && __instance.Details.IsActive) // world map opened via link
            ) return;

            // Get the relative map scale, so for larger scales, mouse scrolling actions are still fluid
            var relativeMapScale = Mathf.Sqrt(CameraManager.Instance.ActiveCam.orthographicSize);
            // Example: an orthographic size of 4 gives sqrt 2, so the speed is 6 units per frame.
            var speed = 3F * relativeMapScale;
            // Scroll if at the last 1% of screen borders
            var regionSize = 0.01F;

            var mousePositionVector = (Vector2)Input.mousePosition;
            Vector2 moveMap = new Vector2(0, 0);

            // Opposite directions are tested independently, so holding left and right together
            // cancels out to no horizontal movement.
            if (mousePositionVector.x >= Screen.width * (1 - regionSize) || GetKeyHeld(KeyId.PAN_RIGHT))
            {
                moveMap.x += speed;
            }
            if (mousePositionVector.x <= Screen.width * regionSize || GetKeyHeld(KeyId.PAN_LEFT))
            {
                moveMap.x -= speed;
            }

            if (mousePositionVector.y >= Screen.height * (1 - regionSize) || GetKeyHeld(KeyId.PAN_UP))
            {
                moveMap.y += speed;
            }
            if (mousePositionVector.y <= Screen.height * regionSize || GetKeyHeld(KeyId.PAN_DOWN))
            {
                moveMap.y -= speed;
            }

            if (moveMap != Vector2.zero)
            {
                // Width and Heigth of the field
                Vector2 fullRectSize = sizeOf(____mapFullRect);
                Vector2 mapContainerRectSize = sizeOf(____mapContainerRect);

                // Each limit is half of how far the scaled map exceeds the container. Example: a
                // width of 2000 at scale 1 in a 1000-wide container gives a range of -500..500.
                Vector2 xRange = new Vector2(-(fullRectSize.x * ____mapScale - mapContainerRectSize.x) / 2, (fullRectSize.x * ____mapScale - mapContainerRectSize.x) / 2);
                Vector2 yRange = new Vector2(-(fullRectSize.y * ____mapScale - mapContainerRectSize.y) / 2, (fullRectSize.y * ____mapScale - mapContainerRectSize.y) / 2);

                // move the map the player scrolled
                ____mapCenter += new Vector2(-moveMap.x, -moveMap.y);

                // keep the map within bounds
                ____mapCenter.x = Mathf.Clamp(____mapCenter.x, xRange.x, xRange.y);
                ____mapCenter.y = Mathf.Clamp(____mapCenter.y, yRange.x, yRange.y);
            }
        }
    }
}
