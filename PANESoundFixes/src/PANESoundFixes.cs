/*
 * Adds ambient and interface sounds to the game and changes how its sound effects and music are
 * chosen, as a BepInEx plugin that patches game methods with Harmony. The static constructor fills
 * tables that map building types, animal types and climates to clip names. Awake then reads two
 * options from ModConfigs.json, loads those names as AudioClips from Resources, and applies every
 * Harmony patch in the class. From then on, the AudioManager.Update postfix plays a random visible
 * building's sound every 3 seconds and a climate sound near the mouse every 2 seconds. Other
 * patches play clips when info panels open, adjust notification and zoom behaviour, and replace
 * the music picker with one that alternates city and military tracks; all of this shares the
 * class's static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using I2.Loc.SimpleJSON;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PANESoundFixes;

/// <summary>
/// BepInEx finds the plugin by this attribute, using the three constants below, and calls Awake on
/// it.
/// </summary>
[BepInPlugin(ModGUID, ModName, VersionString)]
public class PANESoundFixes : BaseUnityPlugin
{
    private const string ModGUID = "PANESoundFixes";
    private const string ModName = "PANE_SoundFixes";
    private const string VersionString = "0.0.1";
    /// <summary>
    /// Set first thing in Awake; LoadAudioClip logs through it, so it must be assigned before any
    /// clip is loaded.
    /// </summary>
    private static ManualLogSource logger;
    
    /// <summary>
    /// Real time, from Time.realtimeSinceStartup, after which UpdatePatch may play the next
    /// building sound; it moves 3 seconds ahead after each check that passes.
    /// </summary>
    private static float nextBuildingContextSound;
    /// <summary>
    /// Holds names only; a clip is copied into buildingAudioClips only when Resources returns it,
    /// so a key present here can be missing there.
    /// </summary>
    private static Dictionary<BuildingType, string> buildingAudioFileNames;
    private static Dictionary<BuildingType, AudioClip> buildingAudioClips;
    
    /// <summary>
    /// Same split for animals: names here, and in animalAudioClips only the clips that actually
    /// loaded.
    /// </summary>
    private static Dictionary<MapAnimalType, string> animalAudioFileNames;
    private static Dictionary<MapAnimalType, AudioClip> animalAudioClips;
    
    private static Dictionary<Good, BuildingType> farmGoodBuildings;//IProduceGood

    /// <summary>
    /// Real-time threshold for the next climate sound; Awake sets it to 1, and it then advances in
    /// 2-second steps.
    /// </summary>
    private static float nextBackgroundContextSound;
    /// <summary>
    /// Building types with several candidate clips, consulted only when a caller passes useMulti,
    /// which UpdatePatch does and the info-panel patch does not.
    /// </summary>
    private static Dictionary<BuildingType, List<string>> multiBuildingAudioFileNames;
    private static Dictionary<BuildingType, List<AudioClip>> multiBuildingAudioClips;

    /// <summary>
    /// Each climate's name list is shuffled once at construction; a name listed twice is loaded
    /// twice, so that clip gets two entries in the pick list.
    /// </summary>
    private static Dictionary<MapHumidity, List<string>> backgroundAudioFileNames;
    private static Dictionary<MapHumidity, List<AudioClip>> backgroundAudioClips;
    
    /// <summary>
    /// The FANFARE1 clip, written into the notification trigger only when
    /// useOriginalNotificationSound is set.
    /// </summary>
    private static AudioClip notificationSFX;

    private static bool useOriginalNotificationSound;

    /// <summary>
    /// Type of the building whose sound played last; UpdatePatch excludes it, so the same building
    /// type is never picked twice in a row. Because it starts at value 0, that type is also
    /// excluded from the first pick.
    /// </summary>
    private static BuildingType lastBuildingSound = (BuildingType)0;

    /// <summary>
    /// When true, PlaySFXPatch clears withZoomFactor on every PlaySFX call.
    /// </summary>
    private static bool disableZoomFactorForSounds;
    
    private static List<MapMusicMode> musicModes;

    private void Awake()
    {
        logger = base.Logger;
        logger.LogInfo("Plugin PANESoundFixes is loaded!");

        // The config file sits one folder above Application.dataPath; if it is absent, both
        // options keep the false values set in the static constructor.
        var configFilePath = Path.Combine(Application.dataPath, "../ModConfigs.json");
        if (File.Exists(configFilePath))
        {
            try
            {
                // The catch below only logs a message, so the plugin still loads with whatever
                // option values are set when the read or parse fails.
                var configFile = JSON.Parse(File.ReadAllText(configFilePath));
                useOriginalNotificationSound = configFile["UseOriginalNotificationSound"].AsBool;
                disableZoomFactorForSounds = configFile["DisableZoomFactorForSounds"].AsBool;
            }
            catch (Exception)
            {
                logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
            }
        }
        
        // Clips are loaded before patching, so the Update and panel patches find filled
        // dictionaries from their very first call.
        LoadAudioFiles();
        
        // Applies every HarmonyPatch method in this class; the patches below take effect from this
        // point.
        Harmony.CreateAndPatchAll(typeof(PANESoundFixes));
        
        // With zero, a building sound can play on the first unpaused Update; the background sound
        // waits until real time passes 1 second.
        nextBuildingContextSound = 0;
        nextBackgroundContextSound = 1;
        logger.LogInfo("PANESoundFixes applied!");
    }
    
    /// <summary>
    /// Runs after every AudioManager.Update. Both timers use real time, so game speed does not
    /// change their spacing. Nothing plays, and neither timer moves, while TimeManager is missing
    /// or paused.
    /// </summary>
    [HarmonyPatch(typeof(AudioManager), "Update")]
    [HarmonyPostfix]
    private static void UpdatePatch(AudioManager __instance)
    {
        var timeManager = TimeManager.Instance;
        if (timeManager != null && !timeManager.IsPaused && Time.realtimeSinceStartup > nextBuildingContextSound)
        {
            // A candidate must be visible, have a BuildingSFX, differ from two excluded type
            // values, and differ from lastBuildingSound. The query is deferred, so the filter is
            // evaluated again each time it is enumerated.
            var visibleBuildings = MapGameplay.Instance.Level.GetStoredBuildings<Building>().Where(b => b.IsVisible && b.BuildingSFX != null &&
                b.Type != (BuildingType)148 && b.Type != (BuildingType)14 &&
                b.Type != lastBuildingSound);
            
            if (visibleBuildings.Any())
            {
                var building = visibleBuildings.PickOne();
                // useMulti is true here, so a type in multiBuildingAudioClips plays a clip from
                // its list instead of its own BuildingSFX; the sound is positioned at the
                // building's south corner cell.
                __instance.PlaySFX(resolveBuildingSfx(building, true), false, true, building.SouthCornerCell.ToWorldBuilding());
                lastBuildingSound = building.Type;
            }
            
            // Time between building sounds
            nextBuildingContextSound = Time.realtimeSinceStartup + 3f;
        }
        
        // Climate sounds run on their own 2-second timer, independent of whether a building sound
        // just played.
        if (timeManager != null && !timeManager.IsPaused && Time.realtimeSinceStartup > nextBackgroundContextSound)
        {
            // The level's Climate selects which shuffled list of loaded clips to draw from.
            var audioClip = backgroundAudioClips[MapGameplay.Instance.Level.Climate].PickOne();
            // Random.Range(0, 2) returns 0 or 1, so half the time the sound plays at the mouse
            // cell and otherwise up to 100 units away on each axis, for example with an offset of
            // (40, -75, 0).
            var sfxPosition = Isometric.MouseToCell().ToWorldBuilding() + (Random.Range(0, 2) != 0 ? Vector3.zero : new Vector3(Random.Range(-100f, 100f), Random.Range(-100f, 100f), 0));
            __instance.PlaySFX(audioClip, false, true, sfxPosition);
            
            // Time between background sounds
            nextBackgroundContextSound = Time.realtimeSinceStartup + 2f;
        }
    }
    
    /// <summary>
    /// Plays the resolved clip when the building info panel opens, with useMulti false: farms get
    /// their crop clip and other buildings their own BuildingSFX, and a null result plays nothing.
    /// </summary>
    [HarmonyPatch(typeof(BuildingInfos), "DisplayBuildingInfos")]
    [HarmonyPostfix]
    private static void DisplayBuildingInfosPatch(Building building)
    {
        var audioClip = resolveBuildingSfx(building);
        if (audioClip != null)
        {
            AudioManager.Instance.PlaySFX(audioClip);
        }
    }
    
    /// <summary>
    /// Only Dock1 makes a sound when the storage orders panel opens; other storage buildings stay
    /// silent.
    /// </summary>
    [HarmonyPatch(typeof(StorageOrdersUI), "DisplayStorageUI")]
    [HarmonyPostfix]
    private static void DisplayStorageUIPatch(InteractiveBuilding building)
    {
        if (building.Type == BuildingType.Dock1)
        {
            AudioManager.Instance.PlaySFX(building.BuildingSFX);
        }
    }
    
    /// <summary>
    /// Stops the music before the victory panel appears; returning true still lets the original
    /// DisplayVictoryPanel run afterwards.
    /// </summary>
    [HarmonyPatch(typeof(VictoryPanel), "DisplayVictoryPanel")]
    [HarmonyPrefix]
    private static bool DisplayVictoryPanelPatch()
    {
        AudioManager.Instance.RemoveMusic();
        return true;
    }
    
    /// <summary>
    /// Only animal walkers whose clip loaded play a sound; other walkers, and animals with no
    /// loaded entry, are ignored.
    /// </summary>
    [HarmonyPatch(typeof(WalkerInfos), "DisplayContentForWalker")]
    [HarmonyPostfix]
    private static void DisplayContentForWalkerPatch(WalkerBehavior walker)
    {
        if (walker is AnimalBehavior behavior)
        {
            var type = behavior.AnimalType;
            if (animalAudioClips.ContainsKey(type))
            {
                var audioClip = animalAudioClips[type];
                AudioManager.Instance.PlaySFX(audioClip);
            }
        }
    }


    /// <summary>
    /// Starts from the building's own BuildingSFX, or a clip from its multi list when useMulti is
    /// set. Meadow and Nile farms are then redirected by their produced good. For example, a farm
    /// producing Good.Figs maps to BuildingType.FigFarm; if a clip loaded for FigFarm, that clip
    /// (or one from FigFarm's multi list) replaces the starting value. Goods missing from
    /// farmGoodBuildings fall back to PamemerFarm.
    /// </summary>
    private static AudioClip resolveBuildingSfx(Building building, bool useMulti = false)
    {
        var sfx = resolveMultiBuildingSfx(building.Type, building.BuildingSFX, useMulti);
        if (building is MeadowFarmBuilding or NileFarmBuilding)
        {
            var producedGood = ((IProduceGood)building).ProducedGood;
            var farmBuildingType = farmGoodBuildings.GetValueOrDefault(producedGood, BuildingType.PamemerFarm);
            if (buildingAudioClips.ContainsKey(farmBuildingType))
            {
                sfx = resolveMultiBuildingSfx(farmBuildingType, buildingAudioClips[farmBuildingType], useMulti);
            }
        }

        return sfx;
    }
    
    /// <summary>
    /// Resources.Load returns null for a missing asset, so every caller checks for null and skips
    /// that name; the name is appended to Audio/SFX/ without a file extension.
    /// </summary>
    private static AudioClip LoadAudioClip(string fileName)
    {
        var audioClip = Resources.Load<AudioClip>("Audio/SFX/" + fileName);
        if (audioClip == null)
        {
            logger.LogInfo("Sound clip not found in resources: " + fileName);
        }
        return audioClip;
    }

    /// <summary>
    /// The static constructor runs before Awake can touch any static field, so all name tables
    /// exist before LoadAudioFiles reads them; the clip dictionaries start empty and are filled
    /// only by the Load methods.
    /// </summary>
    static PANESoundFixes()
    {
        // Single-clip table keyed by raw type values; its loaded clips are read only by the farm
        // redirection in resolveBuildingSfx.
        buildingAudioFileNames = new Dictionary<BuildingType, string>
        {
            {(BuildingType)129, "ENG_R"},
            {(BuildingType)123, "WELL_R"},
            {(BuildingType)126, "apothecary_r"},
            {(BuildingType)128, "EMBALM_R"},
            {(BuildingType)138, "taxfarm_r"},
            {(BuildingType)141, "school_scholar_r"},
            {(BuildingType)35, "LO_HUNT"},
            {(BuildingType)40, "ship_arrow"},
            {(BuildingType)46, "f_infantry_r"},
            {(BuildingType)55, "lo_carpenter"},
            {(BuildingType)56, "LO_STONE"},
            {(BuildingType)54, "LO_BRICK"},
            {(BuildingType)107, "tem_bast_s"},
            {(BuildingType)117, "tem_bast_r"},
            {(BuildingType)108, "tem_osiris_s"},
            {(BuildingType)118, "tem_osiris_r"},
            {(BuildingType)109, "tem_ptah_s"},
            {(BuildingType)119, "tem_ptah_r"},
            {(BuildingType)110, "TEM_RA_S"},
            {(BuildingType)120, "TEM_RA_R"},
            {(BuildingType)111, "tem_seth_s"},
            {(BuildingType)121, "tem_seth_r"},
            {(BuildingType)122, "FANFARE2"},
            // Food
            {(BuildingType)29, "barleyfarm"},
            {(BuildingType)26, "chickfarm"},
            {(BuildingType)28, "figfarm"},
            {(BuildingType)30, "FLAXFARM"},
            {(BuildingType)24, "wheatfarm"},
            {(BuildingType)31, "REEDFARM"},
            {(BuildingType)25, "lettucefarm"},
            {(BuildingType)27, "POMFARM"},
            // Resources
            {(BuildingType)96, "STONE_R"},
            {(BuildingType)94, "limestone"},
        };
        
        // Candidate lists for UpdatePatch; a type whose names all fail to load gets no entry and
        // falls back to the building's own BuildingSFX.
        multiBuildingAudioFileNames = new Dictionary<BuildingType, List<string>>
        {
            {BuildingType.Engineer, new List<string>{"ENG_R", "eng"}},
            {BuildingType.Embalmer, new List<string>{"EMBALM", "EMBALM_R"}},
            {BuildingType.TaxFarm, new List<string>{"TAXFARM", "taxfarm_r"}},
            {BuildingType.School2, new List<string>{"school_scribe", "school_scribe_r"}},
            {BuildingType.School3, new List<string>{"school_scholar", "school_scholar_r"}},
            {BuildingType.LyreMaker, new List<string>{"music_school", "music_school_r"}},
            {BuildingType.Colosseum, new List<string>{"bullfight", "MARKET2"}},
            {BuildingType.BastetTemple, new List<string>{"tem_bast_s", "SHR_BAST"}},
            {BuildingType.OsirisTemple, new List<string>{"tem_osiris_s", "shr_osiris"}},
            {BuildingType.PtahTemple, new List<string>{"tem_ptah_s", "SHR_PTAH"}},
            {BuildingType.RaTemple, new List<string>{"TEM_RA_S", "SHR_RA"}},
            {BuildingType.SethTemple, new List<string>{"tem_seth_s", "SHR_SETH"}},
            {BuildingType.MoorFlaxFarm, new List<string>{"FLAXFARM", "flaxfarm_r"}},
            {BuildingType.NileSoilFarm, new List<string>{"wheatfarm", "wheatfarm_r"}},
            {BuildingType.NileFruitFarm, new List<string>{"POMFARM", "pomfarm_r"}},
            // Government
            {BuildingType.Senate, new List<string>{"gov_man1_r", "GOV_MAN1", "GOV_MAN2"}},
            {BuildingType.Governance2, new List<string>{"gov_man1_r", "GOV_MAN1", "GOV_MAN2"}},
            {BuildingType.Governance1, new List<string>{"gov_man1_r", "GOV_MAN1", "GOV_MAN2"}},
            {BuildingType.Palace3, new List<string>{"palace", "PALACE1"}},
            {BuildingType.Palace2, new List<string>{"palace", "PALACE1"}},
            {BuildingType.Palace1, new List<string>{"palace", "PALACE1"}},
            // Resources
            {BuildingType.Pottery, new List<string>{"POTTERY", "pottery_r"}},
            // Military
            {BuildingType.RecruitingPost, new List<string>{"BARRACK", "barrack_r"}},
            {BuildingType.Dock1, new List<string>{"DOCK1", "DOCK1_R"}},
            {BuildingType.Granary2, new List<string>{"GRANARY1", "granary1_r"}},
            {BuildingType.Lumber, new List<string>{"LUMBER", "LUMBER_R"}},
            {BuildingType.Peasant, new List<string>{"PEASANT", "peasant_r"}},
            {BuildingType.NormalSoldier, new List<string>{"PEASANT", "peasant_r"}},
        };
        multiBuildingAudioClips = new Dictionary<BuildingType, List<AudioClip>>();

        backgroundAudioFileNames = new Dictionary<MapHumidity, List<string>>
        {
            {MapHumidity.Arid, new List<string>
            {
                "DESERT1",
                "DESERT3",
                "ROCK3",
                "ROCK4",
                "ROCK5",
                "STATUE1",
                "STATUE2",
                "STATUE3",
                "FLOOD1",
                "FLOOD2",
                "FLOOD3",
                "FLOOD4",
                "FLOOD5",
                "FLOOD6",
                "FARM1",
                "FARM2",
                "FARM3",
                "FOREST1",
                "FOREST2",
                "FOREST3",
                "FOREST4",
                "PARK1",
                "PARK2",
                "PARK3",
                "housing_r"
            }.Shuffle()},
            
            {MapHumidity.Normal, new List<string>
            {
                "FARM1",
                "FARM2",
                "FARM3",
                "FLOOD1",
                "FLOOD2",
                "FLOOD3",
                "FLOOD4",
                "FLOOD5",
                "FLOOD6",
                "FLOOD1",
                "FLOOD2",
                "FLOOD3",
                "FLOOD4",
                "FLOOD5",
                "FLOOD6",
                "FOREST1",
                "FOREST2",
                "FOREST3",
                "FOREST4",
                "PARK1",
                "PARK2",
                "PARK3",
                "ROCK3",
                "ROCK4",
                "ROCK5",
                "STATUE1",
                "STATUE2",
                "STATUE3",
                "WATER1",
                "WATER3",
                "WATER4",
                "WATER5",
                "WATER7",
                "housing_r"
            }.Shuffle()},
            
            {MapHumidity.Humid, new List<string>
            { 
                "FARM1",
                "FARM2",
                "FARM3",
                "FLOOD1",
                "FLOOD2",
                "FLOOD3",
                "FLOOD4",
                "FLOOD5",
                "FLOOD1",
                "FLOOD2",
                "FLOOD3",
                "FLOOD4",
                "FLOOD5",
                "FLOOD6",
                "FLOOD6",
                "FOREST1",
                "FOREST2",
                "FOREST3",
                "FOREST4",
                "PARK1",
                "PARK2",
                "PARK3",
                "STATUE1",
                "STATUE2",
                "STATUE3",
                "WATER1",
                "WATER3",
                "WATER4",
                "WATER5",
                "WATER7",
                "housing_r"
            }.Shuffle()}
        };
        backgroundAudioClips = new Dictionary<MapHumidity, List<AudioClip>>();
        
        // Maps the good a farm produces to the building type whose clip represents that farm.
        farmGoodBuildings = new Dictionary<Good, BuildingType>{
            {Good.Grain, BuildingType.MeadowFarm},//Good0. Barley crop
            {Good.Poultry, BuildingType.PoultryFarm},//Good4. Chicken crop
            {Good.Figs, BuildingType.FigFarm},//Good7. Figs crop
            {Good.MoorFlax, BuildingType.MoorFlaxFarm},//Good9. Flax crop
            {Good.NileGrain, BuildingType.NileSoilFarm},//Good13. Wheat crop
            {Good.Reed, BuildingType.ReedFarm},//Good15. Reed crop
            {Good.Lettuce, BuildingType.LettuceFarm},//Good17. Lettuce crop
            {Good.NileFruits, BuildingType.NileFruitFarm},//Good25. Pomegranate crop
        };
        
        buildingAudioClips = new Dictionary<BuildingType, AudioClip>
        {
            
        };
        
        animalAudioFileNames = new Dictionary<MapAnimalType, string>
        {
            {MapAnimalType.Antilope, "antelop_r"},
            {MapAnimalType.Asp, "asp_r"},
            {MapAnimalType.Duck, "BIRD_R"},
            {MapAnimalType.Crocodile, "CROC_R"},
            {MapAnimalType.Fish, "WATER6"},
            {MapAnimalType.Hippo, "HIPPO_R"},
            {MapAnimalType.Jackal, "HYENA_R"},
            {MapAnimalType.Lion, "lion_r"},
            {MapAnimalType.Sheep, "NO"},
            {MapAnimalType.Ostrich, "OSTRICH2"},
            {MapAnimalType.Scorpio, "scorpion_r"}
        };
        animalAudioClips = new Dictionary<MapAnimalType, AudioClip>();
        
        // Defaults for the two config options, which stay in place unless Awake reads
        // ModConfigs.json successfully.
        useOriginalNotificationSound = false;
        disableZoomFactorForSounds = false;
        
        musicModes = new List<MapMusicMode>
        {
            MapMusicMode.City,
            MapMusicMode.Military
        };
    }

    /// <summary>
    /// Each loader fills its own dictionary or field, so the order of these calls does not affect
    /// the result.
    /// </summary>
    private static void LoadAudioFiles()
    {
        LoadBuildingAudioClips();
        LoadAnimalAudioClips();
        LoadBackgroundAudioClips();
        LoadMultiBuildingAudioClips();
        LoadNotificationSFX();
    }

    /// <summary>
    /// Keys come from a dictionary, so Add never meets a duplicate here; names that fail to load
    /// are simply skipped.
    /// </summary>
    private static void LoadBuildingAudioClips()
    {
        foreach (var audioFilePair in buildingAudioFileNames)
        {
            var audioClip = LoadAudioClip(audioFilePair.Value);
            if (audioClip != null)
            {
                buildingAudioClips.Add(audioFilePair.Key, audioClip);
            }
        }
    }

    private static void LoadAnimalAudioClips()
    {
        foreach (var audioFilePair in animalAudioFileNames)
        {
            var audioClip = LoadAudioClip(audioFilePair.Value);
            if (audioClip != null)
            {
                animalAudioClips.Add(audioFilePair.Key, audioClip);
            }
        }
    }

    /// <summary>
    /// Builds one clip list per climate, keeping duplicates and skipping missing files; a climate
    /// whose list ends up empty is left out entirely.
    /// </summary>
    private static void LoadBackgroundAudioClips()
    {
        foreach (var audioFileListPair in backgroundAudioFileNames)
        {
            var audioClipList = new List<AudioClip>();
            foreach (var audioFile in audioFileListPair.Value)
            {
                var audioClip = LoadAudioClip(audioFile);
                if (audioClip != null)
                {
                    audioClipList.Add(audioClip);
                }
            }
            if (audioClipList.Count > 0)
            {
                backgroundAudioClips.Add(audioFileListPair.Key, audioClipList);
            }
        }
    }

    /// <summary>
    /// Same scheme for building types: missing files are dropped, and a type with no loaded clip
    /// gets no entry.
    /// </summary>
    private static void LoadMultiBuildingAudioClips()
    {
        foreach (var audioFileListPair in multiBuildingAudioFileNames)
        {
            var audioClipList = new List<AudioClip>();
            foreach (var audioFile in audioFileListPair.Value)
            {
                var audioClip = LoadAudioClip(audioFile);
                if (audioClip != null)
                {
                    audioClipList.Add(audioClip);
                }
            }
            if (audioClipList.Count > 0)
            {
                multiBuildingAudioClips.Add(audioFileListPair.Key, audioClipList);
            }
        }
    }

    /// <summary>
    /// Wraps defaultClip in a one-item list so both paths end in PickOne. When useMulti is false,
    /// or the type has no loaded list, the pick comes from that one-item list. Otherwise it comes
    /// from the type's list. A null defaultClip, as for a building without BuildingSFX, passes
    /// through unchanged in the one-item case.
    /// </summary>
    private static AudioClip resolveMultiBuildingSfx(BuildingType buildingType, AudioClip defaultClip, bool useMulti)
    {
        var defaultClipList = new List<AudioClip> {defaultClip};
        return (useMulti ? multiBuildingAudioClips.GetValueOrDefault(buildingType, defaultClipList) : defaultClipList).PickOne();
    }

    private static void LoadNotificationSFX()
    {
        notificationSFX = LoadAudioClip("FANFARE1");
    }

    /// <summary>
    /// Harmony injects NotificationsUI's private _notificationSFX field through the
    /// triple-underscore prefix; when the option is set, reflection overwrites that trigger's
    /// private _sfxClip with FANFARE1.
    /// </summary>
    [HarmonyPatch(typeof(NotificationsUI), "Init")]
    [HarmonyPostfix]
    private static void InitPatch(SFXTrigger ____notificationSFX)
    {
        if (useOriginalNotificationSound)
        {
            ____notificationSFX.GetType()
                .GetField("_sfxClip", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(____notificationSFX, notificationSFX);
        }
    }

    /// <summary>
    /// Prefix on every PlaySFX call, including the calls this class makes; with the option set it
    /// forces withZoomFactor to false, and returning true still runs the original.
    /// </summary>
    [HarmonyPatch(typeof(AudioManager), "PlaySFX")]
    [HarmonyPrefix]
    private static bool PlaySFXPatch(ref bool withZoomFactor)
    {
        if (disableZoomFactorForSounds)
        {
            withZoomFactor = false;
        }
        return true;
    }
    
    /// <summary>
    /// Replaces GetNextMusicClip entirely: every path returns false, so the original never runs,
    /// and on the early returns __result is left unset. ____mapMusicA and ____mapMusicM are the
    /// game's pools of city and military tracks, and tracks are removed from them as they are
    /// picked.
    /// </summary>
    [HarmonyPatch(typeof(AudioManager), "GetNextMusicClip")]
    [HarmonyPrefix]
    private static bool GetNextMusicClipPatch(AudioManager __instance, ref AudioClip __result,
        ref MapMusicMode ____musicMode, List<LevelMap.MapMusicData> ____mapMusicA, List<LevelMap.MapMusicData> ____mapMusicM)
    {
        var level = GlobalAccessor.Level;
        if (level is null)
        {
            return false;
        }

        // On each call the mode flips when the other mode has tracks, so city and military music
        // alternate; if the other mode is empty the current mode is kept, and if the current mode
        // is also empty no clip is returned.
        if (____musicMode == MapMusicMode.City && level.MapMusics[MapMusicMode.Military].Count > 0)
        {
            ____musicMode = MapMusicMode.Military;
        }
        else if (____musicMode == MapMusicMode.Military && level.MapMusics[MapMusicMode.City].Count > 0)
        {
            ____musicMode = MapMusicMode.City;
        }
        else if (level.MapMusics[____musicMode].Count == 0)
        {
            return false;
        }

        var populationManager = PopulationManager.Instance;
        var lastTotalPop = populationManager != null ? populationManager.TotalPopulation : 0;
        List<LevelMap.MapMusicData> musicList;
        
        switch (____musicMode)
        {
            case MapMusicMode.City:
            {
                // musicList refers to the field itself, so refilling it here refills the city pool
                // once all its tracks have been picked.
                musicList = ____mapMusicA;
                if (musicList.Count == 0)
                {
                    musicList.AddRange(level.MapMusics[____musicMode]);
                }

                break;
            }
            // Any non-City mode takes this branch while PopulationManager exists. A track
            // qualifies when MinPopulationThreshold <= population < MaxPopulationThreshold: with
            // 450 people, a 0–500 track qualifies and a 500–2000 track does not.
            case MapMusicMode _ when populationManager != null:
            {
                musicList = ____mapMusicM.Where(data =>
                        lastTotalPop >=  data.MinPopulationThreshold && lastTotalPop < data.MaxPopulationThreshold)
                    .ToList();

                // No remaining track fits the population, so the pool is reset to the level's full
                // list for this mode and filtered again; if nothing fits even then, the check
                // below returns no clip.
                if (musicList.Count == 0)
                {
                    ____mapMusicM.Clear();
                    ____mapMusicM.AddRange(level.MapMusics[____musicMode]);
                    musicList = ____mapMusicM.Where(data =>
                            lastTotalPop >=  data.MinPopulationThreshold && lastTotalPop < data.MaxPopulationThreshold)
                        .ToList();
                }

                break;
            }
            default:
            {
                // Without a PopulationManager the thresholds are ignored and the whole military
                // pool is used.
                musicList = ____mapMusicM;
                if (musicList.Count == 0)
                {
                    musicList.AddRange(level.MapMusics[____musicMode]);
                }

                break;
            }
        }

        if (musicList.Count == 0)
        {
            return false;
        }
        var mapMusicData = musicList.PickOne();
        
        // The pick is removed from its pool so a track does not repeat until the pool empties and
        // is refilled; the filtered military list is a separate copy, so the removal targets the
        // field directly.
        if (____musicMode == MapMusicMode.City)
        {
            ____mapMusicA.Remove(mapMusicData);
        }
        else
        {
            ____mapMusicM.Remove(mapMusicData);
        }

        // A track whose clip is not loaded yet is loaded on first pick, before it is returned.
        if (mapMusicData.Clip == null)
        {
            __instance.LoadMusicAudioClip(mapMusicData);
        }

        __result = mapMusicData.Clip;
        return false;
    }
}
