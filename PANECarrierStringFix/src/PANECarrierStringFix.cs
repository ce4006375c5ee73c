/*
 * A BepInEx plugin that uses Harmony to rework the text and portraits the game shows for walkers.
 * On load it reads optional flags and portrait images from files one level above the game's data
 * folder and keeps them in static fields, which every patch reads later. Prefix patches fully
 * replace the carrier delivery and itinerary strings, and another remaps two house types before
 * the building icon lookup. Two postfixes on DisplayContentForWalker rewrite the info panel's
 * goods, action text, portrait and job title after the game has filled it. A postfix on the
 * selection update opens that panel for walkers clicked on cells without a building, or on the
 * ring of cells around them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using I2.Loc;
using I2.Loc.SimpleJSON;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PANECarrierStringFix
{
    /// <summary>
    /// Every Harmony patch is a static method of this class, so the single CreateAndPatchAll call
    /// in Awake registers them all.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANECarrierStringFix : BaseUnityPlugin
    {
        private const string ModGUID = "PANE.Carrier.String.Fix";
        private const string ModName = "PANECarrierStringFix";
        private const string VersionString = "1.0.0";

        /// <summary>
        /// Static so the static patch methods can reach it; it is assigned at the start of Awake
        /// before anything logs.
        /// </summary>
        private static ManualLogSource logger;

        /// <summary>
        /// Config values and sprites are loaded before patching, so no patch can run with half-set
        /// fields. If the config file is absent, both flags stay false and all three sprites stay
        /// null, so every patch falls back to its default texts and portraits.
        /// </summary>
        private void Awake()
        {
            logger = Logger;
            // Resolved relative to Application.dataPath, so the file sits beside the game's data
            // folder rather than inside it.
            string configPath = Path.Combine(Application.dataPath, "../ModConfigs.json");
            if (File.Exists(configPath))
            {
                try
                {
                    // Any exception in this block, including one while reading images, is reported
                    // as an invalid JSON file; fields assigned before the failing line keep their
                    // new values.
                    JSONNode modConfigs = JSON.Parse(File.ReadAllText(configPath));
                    enableGoodGroupNamesFlavor = modConfigs["EnableGoodGroupNamesFlavor"].AsBool;
                    replaceSoldierPortraits = modConfigs["ReplaceSoldierPortraits"].AsBool;
                    // Sprites are loaded only when the config file exists. CreateSpriteFromPath
                    // returns null for a missing image, which WalkPortraitImagePatch treats as
                    // "keep the borrowed game portrait".
                    infantrySprite = CreateSpriteFromPath("InfantryPortrait", Path.Combine(Application.dataPath,
                        "../ModResources/Icons/infantry-portrait.png"));
                    archerSprite = CreateSpriteFromPath("ArcherPortrait", Path.Combine(Application.dataPath,
                        "../ModResources/Icons/archer-portrait.png"));
                    charioteerSprite = CreateSpriteFromPath("CharioteerPortrait", Path.Combine(Application.dataPath,
                        "../ModResources/Icons/charioteer-portrait.png"));
                }
                catch (Exception)
                {
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }

            logger.LogInfo($"Plugin {ModGUID} is loaded! EnableGoodGroupNamesFlavor: {enableGoodGroupNamesFlavor}");
            // Both postfixes on WalkerInfos.DisplayContentForWalker are applied; they change
            // different panel elements, so neither overwrites the other's work.
            Harmony.CreateAndPatchAll(typeof(PANECarrierStringFix));
            logger.LogInfo("PANECarrierStringFix applied!");
        }

        /// <summary>
        /// Goods that, with group names on and a quantity of exactly one unit, switch to a
        /// "_Singular" name key, the same as stone goods other than sandstone.
        /// </summary>
        private static HashSet<Good> singularNonStoneGoods = new HashSet<Good>
        {
            Good.Wheat,
            Good.Clay,
            Good.Iron,
            Good.Marble,
            Good.Wood
        };

        /// <summary>
        /// When true, good names come from GroupNames/ keys instead of Names/, and stone goods stop
        /// using the stone-specific carrier templates. Only Awake changes it.
        /// </summary>
        private static bool enableGoodGroupNamesFlavor = false;

        /// <summary>
        /// Reflection handle to the walker's private movement mode, fetched once when the class
        /// loads and read in DisplayContentForWalkerPatch.
        /// </summary>
        private static FieldInfo walkerMovementMode = AccessTools.Field(typeof(WalkerBehavior), "_movementMode");

        /// <summary>
        /// Walker types skipped by the generic from/to branch in DisplayContentForWalkerPatch, so
        /// the text set by their own branches or by the game is kept.
        /// </summary>
        private static HashSet<WalkerType> carrierWalkers = new HashSet<WalkerType>
        {
            WalkerType.Carrier,
            WalkerType.BazaarBuyer,
            WalkerType.BazaarMerchant,
            WalkerType.MaterialGatherer,
            WalkerType.Peddler,
            WalkerType.WineSeller,
            WalkerType.TrainingCamel,
            WalkerType.Ferry
        };

        /// <summary>
        /// Harmony injects the private _emptyCartLocale field through the four-underscore parameter
        /// name. Returning false means the game's own method never runs, so this must produce the
        /// whole string.
        /// </summary>
        [HarmonyPatch(typeof(CarrierBehavior), "GetDeliveryDescription")]
        [HarmonyPrefix]
        private static bool GetDeliveryDescriptionPatch(CarrierBehavior __instance, LocalizedString ____emptyCartLocale, ref string __result)
        {
            // Replacement for base game implementation
            __result = ____emptyCartLocale;
            // A missing delivery or a quantity of zero or less keeps the empty-cart text.
            if (__instance.Delivery != null && __instance.Delivery.Quantity > 0f)
            {
                // Individual units are stored at 100 per unit: a quantity of 300 displays as 3,
                // and exactly 100 counts as singular.
                bool individualUnit = __instance.Delivery.IsIndividualUnit();
                float toDisplayMultiplier = individualUnit ? 0.01f : 1f;
                Good type = __instance.Delivery.Type;
                // Only used for the "_Singular" lookup below; the main name lookup builds its
                // prefix again from the same flag.
                string key = enableGoodGroupNamesFlavor ? "GroupNames" : "Names";
                // GoldBar is the one good whose translation key differs from its enum name.
                string goodKey = type == Good.GoldBar ? "GoldIngot" : type.ToString();
                string goodNameText = enableGoodGroupNamesFlavor ?
                    LocalizationManager.GetTranslation($"GroupNames/#{goodKey}", true)
                    : LocalizationManager.GetTranslation($"Names/#{goodKey}", true);
                string itineraryText = LocalizationManager.GetTranslation("Walkers/#Carrier_Content");
                bool stoneResource = __instance.Delivery.IsStone() && type != Good.Sandstone;
                bool singular = individualUnit ? __instance.Delivery.Quantity == 100f : __instance.Delivery.Quantity == 1f;
                // Without group names, stone goods use their own templates, chosen by count. With
                // group names, a singular stone good or listed good swaps its name instead; for
                // example, Wood with quantity 1 becomes GroupNames/#Wood_Singular.
                if (stoneResource && !enableGoodGroupNamesFlavor)
                {
                    itineraryText = singular ? LocalizationManager.GetTranslation("Walkers/#Carrier_Content_Stone")
                        : LocalizationManager.GetTranslation("Walkers/#Carrier_Content_Stone_Plural");
                }
                else if (singular)
                {
                    if ((stoneResource || singularNonStoneGoods.Contains(type)) && enableGoodGroupNamesFlavor)
                    {
                        goodNameText = LocalizationManager.GetTranslation($"{key}/#{type}_Singular");
                    }
                }

                // The template receives the count as {0} and the good name as {1}; FloorToInt
                // truncates, so 250 individual units shows as 2.
                string text = string.Format(itineraryText, Mathf.FloorToInt(toDisplayMultiplier * __instance.Delivery.Quantity), goodNameText);
                string goodName = type == Good.GoldBar ? "Gold" : type.ToString();
                // The TextMeshPro sprite tag uses "Gold" for GoldBar, unlike the "GoldIngot"
                // translation key.
                __result = $"<sprite name=\"{goodName}\"> {text}";
            }
            return false;
        }

        /// <summary>
        /// Runs after the game has filled the panel, so any element not assigned here keeps the
        /// game's value.
        /// </summary>
        [HarmonyPatch(typeof(WalkerInfos), "DisplayContentForWalker")]
        [HarmonyPostfix]
        private static void DisplayContentForWalkerPatch(
            WalkerBehavior walker,
            GameObject ____carryPart,
            TextMeshProUGUI ____carryGoodsText,
            GameObject ____currentActionPart,
            TextMeshProUGUI ____actionText
        )
        {
            // Applied to every walker before any branching.
            ____carryGoodsText.alignment = TextAlignmentOptions.Center;
            // Read once and used in three places: the generic from/to branch, the barge waiting
            // test and the roaming switch.
            WalkerMovementMode movementMode = (WalkerMovementMode)walkerMovementMode.GetValue(walker);
            // A bazaar buyer counts as returning when it has no destination or is headed back to
            // its origin. Returning lists goods with quantities and no prefix; going out lists
            // them after the "buying" prefix without quantities.
            if (walker is BazaarBuyerBehavior bazaarBuyerBehavior)
            {
                bool returning = walker.DestinationBuilding == null || walker.DestinationBuilding == walker.OriginBuilding;
                // With no reserved stocks, the game's carried-goods text is left as it is.
                if (bazaarBuyerBehavior.ReservedStocks.Count > 0)
                {
                    string itemText = string.Empty;
                    foreach (Merchandise stock in bazaarBuyerBehavior.ReservedStocks)
                    {
                        Good type = stock.Type;
                        string prefix = returning ? string.Empty : LocalizationManager.GetTranslation("Walkers/#bazaarbuyer_buying");
                        string stockText = GetGoodText(type, Mathf.FloorToInt(stock.Quantity), returning);
                        // Each reserved stock is appended in turn, after a comma. The prefix is
                        // dropped when it is empty, because Trim removes the leading space.
                        itemText += (itemText.Length > 0 ? ", " : "") + $"{prefix} {stockText}".Trim();
                    }

                    ____carryGoodsText.text = itemText;
                    ____carryPart.SetActive(true);
                }

                // Origin falls back to "Unknown" and destination falls back to origin; the
                // ReturningTo template is also given both values, and an unused argument is
                // ignored by string.Format.
                string origin = (bazaarBuyerBehavior.OriginBuilding != null ? bazaarBuyerBehavior.OriginBuilding.TypeName : null) ?? "Unknown";
                string destination = (bazaarBuyerBehavior.DestinationBuilding != null ? bazaarBuyerBehavior.DestinationBuilding.TypeName : null) ?? origin;
                string translationKey = returning
                    ? "Walkers/#Carrier_ReturningTo"
                    : "Walkers/#Carrier_GoingFromTo";
                string text = LocalizationManager.GetTranslation(translationKey);
                ____actionText.text = string.Format(text, origin, destination);
                ____currentActionPart.SetActive(true);
            }
            else if (walker is CarrierBehavior carrierBehavior)
            {
                // Only a carrier with a pending storage pickup and a destination has its goods
                // line replaced, with no quantity shown. This branch does not return, but carriers
                // are in carrierWalkers, so the generic branch below skips them.
                if (carrierBehavior.GettingMaximumFromStorage > 0 && carrierBehavior.DestinationBuilding != null)
                {
                    string prefix = LocalizationManager.GetTranslation("Walkers/#Carrier_GettingGoods");
                    string stockText = GetGoodText(
                        carrierBehavior.Delivery.Type,
                        carrierBehavior.GettingMaximumFromStorage,
                        false
                    );
                    ____carryGoodsText.text = $"{prefix} {stockText}".Trim();
                }
            }

            // The bazaar buyer branch above also falls through; its type is in carrierWalkers, so
            // its text is not overwritten here.
            if (movementMode == WalkerMovementMode.Constant && !carrierWalkers.Contains(walker.Type))
            {
                string origin = GetBuildingName(walker.OriginBuilding);
                string destination = GetBuildingName(walker.DestinationBuilding);
                // A walker with no destination, or one whose name resolves to empty, is shown as
                // heading back to its origin.
                destination = string.IsNullOrEmpty(destination) ? origin: destination;
                
                // Will return an empty string if the building became null since walker spawned
                if (origin == string.Empty)
                {
                    return;
                }

                // Same returning test as for bazaar buyers, applied to the building references
                // rather than the resolved names.
                string translationKey = walker.DestinationBuilding == null || walker.DestinationBuilding == walker.OriginBuilding
                    ? "Walkers/#Carrier_ReturningTo"
                    : "Walkers/#Carrier_GoingFromTo";
                string text = LocalizationManager.GetTranslation(translationKey);
                ____actionText.text = string.Format(text, origin, destination);
                ____currentActionPart.SetActive(true);
                return;
            }

            // Every fishing template is formatted with the origin's type name as {0}; any state
            // not listed falls to the Blocked text.
            if (walker is FishingBoat fishingBoat)
            {
                string text = string.Empty;
                
                if (fishingBoat.State == FishingBoat.FishingState.DeepFishing || fishingBoat.State == FishingBoat.FishingState.Fishing)
                    text = LocalizationManager.GetTranslation("Walkers/#FishingBoat_Fishing");
                else if (fishingBoat.State == FishingBoat.FishingState.ReturnNoLoad)
                    text = LocalizationManager.GetTranslation("Walkers/#Carrier_ReturningTo");
                else if (fishingBoat.State == FishingBoat.FishingState.Unloading)
                    text = LocalizationManager.GetTranslation("Walkers/#FishingBoat_Unloading");
                else if (fishingBoat.State == FishingBoat.FishingState.WaitingForCarrier)
                    text = LocalizationManager.GetTranslation("Walkers/#FishingBoat_WaitingForCarrier");
                else text = LocalizationManager.GetTranslation("Walkers/#FishingBoat_Blocked");
                ____actionText.text = string.Format(text, fishingBoat.OriginBuilding.TypeName);
                ____currentActionPart.SetActive(true);
                return;
            }

            // The cast requires the destination to be a DockBuilding or null. No dock means
            // returning. A dock holding another boat means waiting, if this boat is queued and
            // pathfinding, or heading otherwise. Being the docked boat means trading.
            if (walker is TradeBoatBehavior boatBehavior)
            {
                string text = string.Empty;
                DockBuilding dockBuilding = (DockBuilding)boatBehavior.DestinationBuilding;
                
                if (dockBuilding == null)
                {
                    text = "Walkers/#Barge_Returning";
                }
                else if (dockBuilding.GetDockedBoat() != boatBehavior)
                {
                    // The private _queueOrder field is found by reflection on each call and
                    // unboxed to bool.
                    FieldInfo queueOrderField = boatBehavior.GetType().GetField("_queueOrder", BindingFlags.Instance | BindingFlags.NonPublic);
                    if ((bool)queueOrderField.GetValue(boatBehavior) && movementMode == WalkerMovementMode.AStarSearch)
                    {
                        text = "Walkers/#Barge_Waiting";
                    }
                    else
                    {
                        text = "Walkers/#Barge_Heading";
                    }
                }
                else
                {
                    text = "Walkers/#Barge_Trading";
                }

                // The branches above store keys, not text, so translation happens once here.
                ____actionText.text = LocalizationManager.GetTranslation(text);
                ____currentActionPart.SetActive(true);
                return;
            }

            // The private _harvestDone property is read through its getter by reflection. When
            // done, the gatherer is shown returning with its carried amount; otherwise as
            // gathering the material for its building.
            if (walker is GathererBehavior gathererBehavior)
            {
                bool harvestingDone = (bool)gathererBehavior.GetType().GetMethod("get__harvestDone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(gathererBehavior, new object[] { });
                string text = string.Empty;
                // Unlike GetGoodText, this name lookup has no GoldBar remapping.
                Good material = gathererBehavior.RawMaterial.Type;
                string materialName = enableGoodGroupNamesFlavor ?
                    LocalizationManager.GetTranslation($"GroupNames/#{material}", true)
                    : LocalizationManager.GetTranslation($"Names/#{material}", true);
                if (harvestingDone)
                {
                    text = string.Format(LocalizationManager.GetTranslation("Walkers/#Carrier_ReturningTo"), gathererBehavior.OriginBuilding.TypeName);
                    string stockText = GetGoodText(
                        material,
                        Mathf.FloorToInt(gathererBehavior.RawMaterial.Quantity),
                        true
                    );
                    ____carryGoodsText.text = stockText;
                    ____carryPart.SetActive(true);
                }
                else
                {
                    text = string.Format(LocalizationManager.GetTranslation("Walkers/#Gatherer_Gathering"), gathererBehavior.OriginBuilding.TypeName, materialName);
                }

                ____actionText.text = text;
                ____currentActionPart.SetActive(true);
                return;
            }

            // The private _state is compared by enum name, so only a state named exactly
            // "GoingBack" counts as returning. The carried line always shows 100 meat and is not
            // read from the hunter.
            if (walker is HunterBehavior hunterBehavior)
            {
                bool goingBack = hunterBehavior.GetType().GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(hunterBehavior).ToString() == "GoingBack";
                string text = string.Empty;
                Good material = Good.Meat;
                string materialName = enableGoodGroupNamesFlavor ?
                    LocalizationManager.GetTranslation($"GroupNames/#{material}", true)
                    : LocalizationManager.GetTranslation($"Names/#{material}", true);
                if (goingBack)
                {
                    text = string.Format(LocalizationManager.GetTranslation("Walkers/#Carrier_ReturningTo"), hunterBehavior.OriginBuilding.TypeName);
                    string stockText = GetGoodText(
                        material,
                        100,
                        true
                    );
                    ____carryGoodsText.text = stockText;
                    ____carryPart.SetActive(true);
                }
                else
                {
                    text = string.Format(LocalizationManager.GetTranslation("Walkers/#Hunter_Hunting"), hunterBehavior.OriginBuilding.TypeName, materialName);
                }

                ____actionText.text = text;
                ____currentActionPart.SetActive(true);
                return;
            }

            // The roaming modes share one text, set only when an origin exists; other modes keep
            // the game's text.
            switch (movementMode)
            {
                case WalkerMovementMode.AreaConstrainedRandom:
                case WalkerMovementMode.Wander:
                case WalkerMovementMode.AreaConstrained:
                case WalkerMovementMode.Attack:
                    if (walker.OriginBuilding != null)
                    {
                        string text = LocalizationManager.GetTranslation("Walkers/#Roaming");
                        ____actionText.text = string.Format(text, walker.OriginBuilding.TypeName);
                        ____currentActionPart.SetActive(true);
                    }

                    return;
            }
        }

        /// <summary>
        /// Builds "&lt;sprite&gt; quantity name", with the quantity bold and white. For Wood, 12
        /// and true the result holds the Wood sprite, a bold 12 and the translated name. With
        /// showQuantity false, the inner Trim drops the leading space. The quantity is printed as
        /// given, with no division by 100.
        /// </summary>
        private static string GetGoodText(Good good, int quantity, bool showQuantity) {
            string goodName = LocalizationManager.GetTranslation(
                (enableGoodGroupNamesFlavor ? "GroupNames" : "Names") + "/#" + (good == Good.GoldBar ? "GoldIngot" : good.ToString()),
                true
            );
            string stockText = ((showQuantity ? $"<color=#ffffff><b>{quantity.ToString()}</b></color>" : "") + " " + goodName).Trim();
            return $"<sprite name=\"{(good == Good.GoldBar ? "Gold" : good.ToString())}\"> {stockText}".Trim();
        }

        /// <summary>
        /// Harmony passes the private locale fields and _returning by ref. Returning false replaces
        /// the game's itinerary text completely.
        /// </summary>
        [HarmonyPatch(typeof(CarrierBehavior), "GetItineraryDescription")]
        [HarmonyPrefix]
        private static bool GetItineraryDescriptionPrefix(
            CarrierBehavior __instance,
            ref bool ____returning,
            ref LocalizedString ____returningToFromLocale,
            ref LocalizedString ____waitingForPlaceLocale,
            ref LocalizedString ____goingFromToLocale,
            ref string __result
        )
        {
            Building originBuilding = __instance.OriginBuilding;
            string origin = "Unknown";
            if (originBuilding != null)
            {
                // Nile and meadow farms name themselves after their meta farm when that reference
                // is a Building; a null type name there falls back to "Unknown".
                if (originBuilding is NileFarmBuilding nileFarmBuilding && nileFarmBuilding.MetaFarmReference is Building metaFarmReference)
                {
                    origin = metaFarmReference.TypeName ?? origin;
                }
                else if (originBuilding is MeadowFarmBuilding meadowFarmBuilding && meadowFarmBuilding.MetaFarmReference is Building metaFarmReference2)
                {
                    origin = metaFarmReference2.TypeName ?? origin;
                }
                else
                {
                    origin = originBuilding.TypeName;
                }
            }

            // Returning uses the destination name, or the origin when the destination is null.
            // Otherwise, a null destination means the carrier is waiting for a place.
            if (____returning)
            {
                __result = string.Format(____returningToFromLocale, origin, __instance.DestinationBuilding?.TypeName ?? origin);
            }
            else if (__instance.DestinationBuilding == null)
            {
                __result = string.Format(____waitingForPlaceLocale, origin);
            }
            else
            {
                __result = string.Format(____goingFromToLocale, origin, __instance.DestinationBuilding.TypeName);
            }

            return false;
        }

        /// <summary>
        /// Changes the argument by ref and returns true, so the game's method runs with the
        /// remapped type: both house types get the SmallResidence icon.
        /// </summary>
        [HarmonyPatch(typeof(UISettings), "GetBuildingIcon")]
        [HarmonyPrefix]
        private static bool GetBuildingIconPatch(ref BuildingType buildingType)
        {
            if (buildingType == BuildingType.CommonHouse || buildingType == BuildingType.LevelTwoHouse)
                buildingType = BuildingType.SmallResidence;
            return true;
        }

        /// <summary>
        /// Returns an empty string for a null building, which DisplayContentForWalkerPatch uses to
        /// stop before writing text. Farms resolve to their meta farm name, as in the itinerary
        /// prefix.
        /// </summary>
        private static string GetBuildingName(Building building)
        {
            if (building == null)
                return string.Empty;
            string originName = building.TypeName;
            if (building is NileFarmBuilding nileFarm && nileFarm.MetaFarmReference is Building metaFarm)
                originName = metaFarm.TypeName ?? originName;
            else if (building is MeadowFarmBuilding meadowFarm && meadowFarm.MetaFarmReference is Building metaFarm2)
                originName = metaFarm2.TypeName ?? originName;
            return originName;
        }

        /// <summary>
        /// Runs after each selection update; a click over any UI element is ignored so panels are
        /// not opened through the interface.
        /// </summary>
        [HarmonyPatch(typeof(MapGameplay), "Update_SelectionFlow")]
        [HarmonyPostfix]
        private static void WalkerSelectionPatch(StaggeredCellCoord ____currMouseCoord)
        {
            if (EventSystem.current.IsPointerOverGameObject())
                return;
            if (MouseHelper.GetMouseButtonPressed(GlobalAccessor.s_LeftClick, false))
            {
                Cell cell = GlobalAccessor.Level.GetCell(____currMouseCoord);
                // Only cells without a building are handled here; clicks on buildings are left to
                // the game.
                if (cell != null && !cell.HasBuilding)
                {
                    List<Cell> surroundingCells = GlobalAccessor.Level.GetSurroundingCells(cell, 1);
                    if (cell.HasWalkers)
                    {
                        // When the clicked cell has walkers, it returns even if none is picked, so
                        // neighbours are only searched when this cell is empty.
                        WalkerBehavior walkerBehavior = cell.Walkers.PickOne<WalkerBehavior>();
                        if (walkerBehavior != null)
                        {
                            UIManager.Instance.OpenWalkerInfo(walkerBehavior);
                        }

                        return;
                    }

                    // The first neighbouring cell, in the order returned by GetSurroundingCells,
                    // that yields a walker wins.
                    foreach (Cell surroundingCell in surroundingCells)
                    {
                        if (surroundingCell.HasWalkers)
                        {
                            WalkerBehavior surroundingWalker = surroundingCell.Walkers.PickOne<WalkerBehavior>();
                            if (surroundingWalker != null)
                            {
                                UIManager.Instance.OpenWalkerInfo(surroundingWalker);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Custom portraits loaded in Awake; null means no file was found and the game portrait
        /// stays.
        /// </summary>
        private static Sprite infantrySprite = null;
        private static Sprite archerSprite = null;
        private static Sprite charioteerSprite = null;
        private static bool replaceSoldierPortraits = false;

        /// <summary>
        /// Shares its target with DisplayContentForWalkerPatch but touches only the portrait image
        /// and the job title.
        /// </summary>
        [HarmonyPatch(typeof(WalkerInfos), "DisplayContentForWalker")]
        [HarmonyPostfix]
        private static void WalkPortraitImagePatch(WalkerBehavior walker, Image ____walkerPortraitImg, TextMeshProUGUI ____walkerJob)
        {
            // Animals get the portrait from their own settings.
            if (walker is AnimalBehavior)
            {
                ____walkerPortraitImg.sprite = walker.Settings.WalkerPortraitSprite;
            }

            // The panel image is reused between walkers, so the tint is reset here to stop an
            // earlier soldier tint from carrying over.
            ____walkerPortraitImg.color = Color.white;
            // Ferries are never changed. The first step borrows game portraits with a tint; a
            // loaded custom sprite then overrides it and restores white. Priest maps to the
            // infantry image, Warrior to archer and Archer to charioteer.
            if (!walker.IsFerry && replaceSoldierPortraits)
            {
                if (walker.Type == WalkerType.Warrior || walker.Type == WalkerType.Archer)
                {
                    // Warriors and archers borrow the Soldier prefab's portrait with a slight red
                    // tint.
                    ____walkerPortraitImg.sprite = GlobalAccessor.GameplaySettings.WalkerPrefabs[WalkerType.Soldier].GetComponent<WalkerBehavior>().Settings.WalkerPortraitSprite;
                    ____walkerPortraitImg.color = new Color(1f, 0.9f, 0.9f, 1f);
                }
                else if (walker.Type == WalkerType.Priest)
                {
                    // Priests borrow the EgyptianMercenary portrait with a yellow tint.
                    ____walkerPortraitImg.sprite = GlobalAccessor.GameplaySettings.WalkerPrefabs[WalkerType.EgyptianMercenary].GetComponent<WalkerBehavior>().Settings.WalkerPortraitSprite;
                    ____walkerPortraitImg.color = new Color(1f, 0.9f, 0.3f, 1f);
                }

                if (walker.Type == WalkerType.Priest && infantrySprite != null)
                {
                    ____walkerPortraitImg.sprite = infantrySprite;
                    ____walkerPortraitImg.color = Color.white;
                }
                else if (walker.Type == WalkerType.Warrior && archerSprite != null)
                {
                    ____walkerPortraitImg.sprite = archerSprite;
                    ____walkerPortraitImg.color = Color.white;
                }
                else if (walker.Type == WalkerType.Archer && charioteerSprite != null)
                {
                    ____walkerPortraitImg.sprite = charioteerSprite;
                    ____walkerPortraitImg.color = Color.white;
                }
            }
            // Criminals headed to a Monument get the tomb robber job title, whatever their type.
            if (walker is CriminalBehavior && walker.DestinationBuilding is Monument)
            {
                ____walkerJob.text = LocalizationManager.GetTranslation("Walkers/#tombrobber");
            }
        }

        /// <summary>
        /// Returns null when the file is absent. LoadImage replaces the texture's size with the
        /// image's own size, so the constructor's dimensions do not limit the sprite.
        /// </summary>
        private static Sprite CreateSpriteFromPath(string name, string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            byte[] data = File.ReadAllBytes(path);
            Texture2D texture = new Texture2D(255, 479);
            texture.name = name;
            texture.LoadImage(data);
            // Apply(true) recomputes mipmaps from the loaded pixels before the sprite is built.
            texture.Apply(true);
            // The rect covers the whole loaded image, and Vector2.one places the pivot at the
            // top-right corner.
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                Vector2.one
            );
        }
    }
}
