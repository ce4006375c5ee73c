/*
 * Reads seven feature flags from ModConfigs.json in Awake, then applies every Harmony-annotated
 * static method in this class to the game. Each patch checks those shared static flags when it
 * runs. The patches change how notification history entries and fullscreen popups are laid out and
 * titled, rewrite localization keys and parameters for scripted events (troop requests, gifts,
 * invasions, crime waves, threats), add criminals who rob tombs, and adjust battle losses, trade
 * volumes and the map editor. Class-level tables map localization keys to deities, overseers,
 * roman numerals and theft messages. Reflection handles cached when the type loads reach private
 * game members that several patches call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using DG.Tweening;
using HarmonyLib;
using I2.Loc;
using I2.Loc.Pharaoh.Scripts.Managers.BattleSystem;
using I2.Loc.SimpleJSON;
using Pathfinding;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PANENotificationsTabImprovements {
	/// <summary>
	/// BepInEx finds the class through this attribute, builds it as a Unity component and calls
	/// Awake once. Awake is the only place the patches get applied.
	/// </summary>
	[BepInPlugin(ModGUID, ModName, VersionString)]
	public class PANENotificationsTabImprovements : BaseUnityPlugin {
		private const string ModGUID = "PANENotificationsTabImprovements";
		private const string ModName = "PANE_NotificationsTabImprovements";
		private const string VersionString = "0.0.1";
		/// <summary>
		/// Static so the static patch methods can log. Awake assigns it before any patch is
		/// applied, so every patch can assume it is set.
		/// </summary>
		private static ManualLogSource logger;
		
		/// <summary>
		/// These defaults apply only when ModConfigs.json is missing. When the file parses, each
		/// flag takes its key's value. If parsing fails partway through, flags already assigned
		/// keep the new values and the rest keep these defaults.
		/// </summary>
		private static bool enableOriginalNotificationsTabFormat = true;
		private static bool enableCampaignIncarnationsFlavor = false;
		private static bool enableGoodGroupNamesFlavor = false;
		private static bool autoRebuildScriptedBuildingCollapse = false;
		private static bool useOriginalRequestLatenessRules = true;
		private static bool enableTombRobbers = true;
		private static bool useBoldTextForNotificationTitle = false;
		
		/// <summary>
		/// Keyed by the level's CityName localization key. The value is a roman numeral appended to
		/// the family name by GetFamilyNameWithIncarnation. Some neighbouring missions share a
		/// numeral, for example #206 and #207 both give "VII". A city missing from the table gets
		/// no numeral.
		/// </summary>
		private static Dictionary<string, string> campaignIncarnations = new Dictionary<string, string>
		{
			{"Missions/#200_name", "I"},
			{"Missions/#201_name", "II"},
			{"Missions/#202_name", "III"},
			{"Missions/#203_name", "IV"},
			{"Missions/#204_name", "V"},
			{"Missions/#205_name", "VI"},
			{"Missions/#206_name", "VII"},
			{"Missions/#207_name", "VII"},
			{"Missions/#208_name", "VIII"},
			{"Missions/#209_name", "VIII"},
			{"Missions/#210_name", "IX"},
			{"Missions/#211_name", "X"},
			{"Missions/#212_name", "X"},
			{"Missions/#213_name", "XI"},
			{"Missions/#214_name", "XI"},
			{"Missions/#215_name", "XII"},
			{"Missions/#216_name", "XIII"},
			{"Missions/#217_name", "XIII"},
			{"Missions/#218_name", "XIV"},
			{"Missions/#219_name", "XV"},
			{"Missions/#220_name", "XV"},
			{"Missions/#221_name", "XVI"},
			{"Missions/#222_name", "XVI"},
			{"Missions/#223_name", "XVII"},
			{"Missions/#224_name", "XVII"},
			{"Missions/#225_name", "XVIII"},
			{"Missions/#226_name", "XVIII"},
			{"Missions/#227_name", "XIX"},
			{"Missions/#228_name", "XX"},
			{"Missions/#229_name", "XX"},
			{"Missions/#230_name", "XXI"},
			{"Missions/#231_name", "XXI"},
			{"Missions/#232_name", "XXII"},
			{"Missions/#233_name", "XXII"},
			{"Missions/#234_name", "XXIII"},
			{"Missions/#235_name", "XXIII"},
			{"Missions/#236_name", "XXIV"},
			{"Missions/#237_name", "XXIV"}
		};
		/// <summary>
		/// Read by NotificationFullscreenDisplayPrefix to set a popup's ConcernedGod from its title
		/// key. Any title not listed gets DeityName.None, which replaces whatever deity the context
		/// held before.
		/// </summary>
		private static Dictionary<string, DeityName> messageTitlesToGodDict = new Dictionary<string, DeityName>
		{
			{"Religion/#Blessing_Major_Bast_FullHouses", DeityName.Bast},
			{"Religion/#Blessing_Major_Bast_Title", DeityName.Bast},
			{"Religion/#Blessing_Major_Osiris_DoubleHarvest", DeityName.Osiris},
			{"Religion/#Blessing_Major_Osiris_PerfectFlood", DeityName.Osiris},
			{"Religion/#Blessing_Major_Osiris_Title", DeityName.Osiris},
			{"Religion/#Blessing_Major_Osiris_Title var", DeityName.Osiris},
			{"Religion/#Blessing_Major_Ptah_Storage", DeityName.Ptah},
			{"Religion/#Blessing_Major_Ptah_StorageFail", DeityName.Ptah},
			{"Religion/#Blessing_Major_Ptah_Title", DeityName.Ptah},
			{"Religion/#Blessing_Major_Ra_Kingdom", DeityName.Ra},
			{"Religion/#Blessing_Major_Ra_Title", DeityName.Ra},
			{"Religion/#Blessing_Major_Ra_Trade", DeityName.Ra},
			{"Religion/#Blessing_Major_Seth_Kill", DeityName.Seth},
			{"Religion/#Blessing_Major_Seth_Kill Event", DeityName.Seth},
			{"Religion/#Blessing_Major_Seth_Kill Event Cont", DeityName.Seth},
			{"Religion/#Blessing_Major_Seth_Title", DeityName.Seth},
			{"Religion/#Blessing_Minor_Bast_Festival", DeityName.Bast},
			{"Religion/#Blessing_Minor_Bast_Title", DeityName.Bast},
			{"Religion/#Blessing_Minor_Osiris_BetterFlood", DeityName.Osiris},
			{"Religion/#Blessing_Minor_Osiris_Title", DeityName.Osiris},
			{"Religion/#Blessing_Minor_Ptah_Stock", DeityName.Ptah},
			{"Religion/#Blessing_Minor_Ptah_Title", DeityName.Ptah},
			{"Religion/#Blessing_Minor_Ra_Kingdom", DeityName.Ra},
			{"Religion/#Blessing_Minor_Ra_Title", DeityName.Ra},
			{"Religion/#Blessing_Minor_Ra_Trade", DeityName.Ra},
			{"Religion/#Blessing_Minor_Seth_Protect", DeityName.Seth},
			{"Religion/#Blessing_Minor_Seth_Protect Cont", DeityName.Seth},
			{"Religion/#Blessing_Minor_Seth_Title", DeityName.Seth},
			{"Religion/#Blessing_Major_Seth_Kill_Event", DeityName.Seth},
			{"Religion/#Wrath_Major_Bast_Fire", DeityName.Bast},
			{"Religion/#Wrath_Major_Bast_Title", DeityName.Bast},
			{"Religion/#Wrath_Major_Osiris_DestroyFarm", DeityName.Osiris},
			{"Religion/#Wrath_Major_Osiris_NoFlood", DeityName.Osiris},
			{"Religion/#Wrath_Major_Osiris_Title", DeityName.Osiris},
			{"Religion/#Wrath_Major_Ptah_Storage", DeityName.Ptah},
			{"Religion/#Wrath_Major_Ptah_StorageFail", DeityName.Ptah},
			{"Religion/#Wrath_Major_Ptah_Title", DeityName.Ptah},
			{"Religion/#Wrath_Major_Ra_Kingdom", DeityName.Ra},
			{"Religion/#Wrath_Major_Ra_Title", DeityName.Ra},
			{"Religion/#Wrath_Major_Seth_Navy", DeityName.Seth},
			{"Religion/#Wrath_Major_Seth_NavyFail", DeityName.Seth},
			{"Religion/#Wrath_Major_Seth_Title", DeityName.Seth},
			{"Religion/#Wrath_Minor_Bast_FullHouses", DeityName.Bast},
			{"Religion/#Wrath_Minor_Bast_Title", DeityName.Bast},
			{"Religion/#Wrath_Minor_Osiris_Title", DeityName.Osiris},
			{"Religion/#Wrath_Minor_Osiris_WorstFlood", DeityName.Osiris},
			{"Religion/#Wrath_Minor_Ptah_Industry", DeityName.Ptah},
			{"Religion/#Wrath_Minor_Ptah_IndustryFail", DeityName.Ptah},
			{"Religion/#Wrath_Minor_Ptah_Title", DeityName.Ptah},
			{"Religion/#Wrath_Minor_Ra_Kingdom", DeityName.Ra},
			{"Religion/#Wrath_Minor_Ra_Title", DeityName.Ra},
			{"Religion/#Wrath_Minor_Ra_Trade", DeityName.Ra},
			{"Religion/#Wrath_Minor_Ra_Trade var", DeityName.Ra},
			{"Religion/#Wrath_Minor_Seth_Fort", DeityName.Seth},
			{"Religion/#Wrath_Minor_Seth_FortFail", DeityName.Seth},
			{"Religion/#Wrath_Minor_Seth_Title", DeityName.Seth}
		};
		/// <summary>
		/// Read by the same fullscreen prefix to set OverseerLink. When the result is not None,
		/// NotificationFullscreenDisplayPatch moves the overseer button into the title bar.
		/// </summary>
		private static Dictionary<string, Overseer> messageTitlesToOverseerLinkDict = new Dictionary<string, Overseer>
		{
			{"Events/#Notif_CompliancePossible_Title", Overseer.Overseer_Politics},
			{"Events/#Notif_NoWorkingDock_Title", Overseer.Overseer_Commerce},
			{"Events/#Notif_TroopsReturnVictorious_Title", Overseer.Overseer_Military},
			{"Events/#Notif_TroopsReturnDefeated_Title", Overseer.Overseer_Military},
			{"Events/#Notif_OutOfMoney_Title", Overseer.Overseer_Treasury},
			{"Events/#Notif_Debt_Title", Overseer.Overseer_Treasury},
			{"Events/#Notif_AttackCancelled_Title", Overseer.Overseer_Politics},
			{"Events/#Notif_DebtAnniversary_Title", Overseer.Overseer_Treasury},
			{"Events/#Notif_HighUnemployement_Title", Overseer.Overseer_Work},
			{"Events/#Notif_InsufficientWorkforce_Title", Overseer.Overseer_Work},
			{"Events/#Notif_PopulationMilestone_Title", Overseer.Overseer_Population},
			{"Religion/#Festival_Start_Grand_Title", Overseer.Overseer_Religion},
			{"Religion/#Festival_Start_Lavish_Title", Overseer.Overseer_Religion},
			{"Religion/#Festival_Start_Small_Title", Overseer.Overseer_Religion},
			{"Overseers/#Festival_Preparing", Overseer.Overseer_Religion},
			{"Events/#DistantBattle_City_Title", Overseer.Overseer_Politics},
			{"Events/#DistantBattle_Pharaoh_Title", Overseer.Overseer_Politics},
			{"Events/#EgyptianCityAttacked_City_Title", Overseer.Overseer_Politics},
			{"Events/#EgyptianCityAttacked_Pharaoh_Title", Overseer.Overseer_Politics},
			{"Events/#WagesUp_Title", Overseer.Overseer_Treasury},
			{"Events/#WagesDown_Title", Overseer.Overseer_Treasury},
			{"Events/#TradeRouteAvailable_Title", Overseer.Overseer_Commerce},
			{"Events/#TradeRouteShutsDown_Title", Overseer.Overseer_Commerce},
			{"Events/#PriceUp_Title", Overseer.Overseer_Commerce},
			{"Events/#PriceDown_Title", Overseer.Overseer_Commerce},
			{"Events/#DemandUp_Title", Overseer.Overseer_Commerce},
			{"Events/#DemandDown_Title", Overseer.Overseer_Commerce},
			{"Events/#Threat_City_Title", Overseer.Overseer_Politics},
			{"Events/#Threat_Pharaoh_Title", Overseer.Overseer_Politics},
			{"Events/#GreatFestival_City_Title", Overseer.Overseer_Politics},
			{"Events/#GreatFestival_Pharaoh_Title", Overseer.Overseer_Politics},
			{"Events/#GeneralRequest_City_Title", Overseer.Overseer_Politics},
			{"Events/#GeneralRequest_Pharaoh_Title", Overseer.Overseer_Politics},
			{"Events/#FamineRelief_City_Title", Overseer.Overseer_Politics},
			{"Events/#FamineRelief_Pharaoh_Title", Overseer.Overseer_Politics},
			{"Events/#KingdomRatingUp_Title", Overseer.Overseer_External_Work_Kingdom},
			{"Events/#KingdomRatingDown_Title", Overseer.Overseer_External_Work_Kingdom},
			{"Events/#Notif_TombRobberApprehended_Title", Overseer.Overseer_External_Work_Kingdom}
		};
		
		/// <summary>
		/// Private property setters, called by BattleExecutionPatch to overwrite the rolled warship
		/// and troop counts before a battle.
		/// </summary>
		private static MethodInfo setWarshipAmount = typeof(ScriptedEvent).GetMethod("set_WarshipAmount", BindingFlags.Instance | BindingFlags.NonPublic);
		private static MethodInfo setMilitaryAmount = typeof(ScriptedEvent).GetMethod("set_MilitaryAmount", BindingFlags.Instance | BindingFlags.NonPublic);
		
		/// <summary>
		/// Used by RobTargetPatch to choose the theft message for the robbed building type. Any
		/// type not listed falls back to the palace message.
		/// </summary>
		private static Dictionary<BuildingType,string> theftBuildingTitles = new Dictionary<BuildingType,string>
		{
			[BuildingType.PalaceS]="Events/#Notif_Theft_Palace",
			[BuildingType.PalaceM]="Events/#Notif_Theft_Palace",
			[BuildingType.PalaceL]="Events/#Notif_Theft_Palace",
			[BuildingType.MansionS]="Events/#Notif_Theft_Mansion",
			[BuildingType.MansionM]="Events/#Notif_Theft_Mansion",
			[BuildingType.MansionL]="Events/#Notif_Theft_Mansion",
			[BuildingType.HighTaxCollector]="Events/#Notif_Theft_TaxCollector",
			[BuildingType.CourtHouse]="Events/#Notif_Theft_CourtHouse"
		};
		
		/// <summary>
		/// Private House members read by SpawnCriminal: the robber prefab lives in the settings
		/// object, and the spawn point comes from the method.
		/// </summary>
		private static FieldInfo houseSettingsField = typeof(House).GetField("_settings",BindingFlags.Instance | BindingFlags.NonPublic);
		private static MethodInfo getCriminalSpawnPointMethod = typeof(House).GetMethod("GetCriminalSpawnPoint",BindingFlags.Instance | BindingFlags.NonPublic);
		private static List<string> invasionNotificationLocaleSources = new List<string> { "_EgyptianArmy_", "_PharaohArmy_", "_ForeignArmy_", "_Bedouin_" };
		/// <summary>
		/// Used when a gift chain triggers an event. If the gift was accepted, events in the
		/// positive list get reason variant 1 and events in the negative list get 3. For other
		/// resolutions the two lists swap roles. Every other event type gets variant 2.
		/// </summary>
		private static List<ScriptedEventType> giftChainPositiveEvents = new List<ScriptedEventType> { ScriptedEventType.GiftAppreciationPositive, ScriptedEventType.GiftGeneralRequestPositive, ScriptedEventType.GiftFamineReliefPositive, ScriptedEventType.EgyptianTroopsRequestVictory, ScriptedEventType.MilitaryAttack };
		private static List<ScriptedEventType> giftChainNegativeEvents = new List<ScriptedEventType> { ScriptedEventType.GiftAppreciationNegative, ScriptedEventType.GiftGeneralRequestPositive, ScriptedEventType.GiftFamineReliefPositive, ScriptedEventType.EgyptianTroopsRequestDefeat, ScriptedEventType.MilitaryAttack };
		
		/// <summary>
		/// The private TriggerEvent overload that takes (event id, from-instance id, fromSystem).
		/// ProcessRefusalPatch calls it to start the refuse or late chain of a gift request.
		/// </summary>
		private static MethodInfo triggerEventPrivateMethod = typeof(ScriptedEvent).GetMethod("TriggerEvent", BindingFlags.Instance | BindingFlags.NonPublic);
		/// <summary>
		/// Same scheme as the gift lists, applied to events chained from a finished invasion:
		/// variant 1 for the positive list, 3 for the negative list, 2 otherwise.
		/// </summary>
		private static List<ScriptedEventType> invasionChainPositiveEvents = new List<ScriptedEventType> { ScriptedEventType.EgyptianTroopsRequest, ScriptedEventType.GiftAppreciationPositive, ScriptedEventType.EgyptianTroopsRequestVictory};
		private static List<ScriptedEventType> invasionChainNegativeEvents = new List<ScriptedEventType> { ScriptedEventType.GiftAppreciationNegative, ScriptedEventType.GiftFamineReliefPositive, ScriptedEventType.EgyptianTroopsRequestDefeat};
		/// <summary>
		/// On the first notification of a request, PrepareContextLocalizationPostfixImpl swaps the
		/// first of these suffixes that the locale key ends with for "_Announcement". None of them
		/// is a trailing part of another, so at most one can match.
		/// </summary>
		private static List<string> notificationLocaleReplaceSuffixes = new List<string> { "_Reminder", "_Overdue", "_Warning", "_FirstReminder", "_LastReminder" };
		
		/// <summary>
		/// Private getters read by GetMapFromDynastyPatch to get the folder being scanned and
		/// whether it holds user maps.
		/// </summary>
		private static MethodInfo dynastyButtonFolderPathMethod = typeof(DynastyButton).GetMethod("get_FolderPath", BindingFlags.Instance | BindingFlags.NonPublic);
		private static MethodInfo isUserMapsFolderMethod = typeof(DynastyButton).GetMethod("get_IsUserMapsFolder", BindingFlags.Instance | BindingFlags.NonPublic);
		
		private void Awake() {
			logger = this.Logger;
			logger.LogInfo($"Plugin {ModGUID} is loaded!");
			// Load in the mod configuration keys.
			string modConfigPath = System.IO.Path.Combine(Application.dataPath, "../ModConfigs.json");
			// The config file is looked for one folder above Application.dataPath. If it is
			// absent, the field defaults stay as they are.
			if (File.Exists(modConfigPath)) {
				try {
					// Read and parse errors land in the catch below and are only logged, so a bad
					// file never stops the patches from being applied.
					JSONNode modConfigs = JSON.Parse(File.ReadAllText(modConfigPath));
					enableOriginalNotificationsTabFormat = modConfigs["EnableOriginalNotificationsTabFormat"].AsBool;
					enableCampaignIncarnationsFlavor = modConfigs["EnableCampaignIncarnationsFlavor"].AsBool;
					enableGoodGroupNamesFlavor = modConfigs["EnableGoodGroupNamesFlavor"].AsBool;
					autoRebuildScriptedBuildingCollapse = modConfigs["AutoRebuildScriptedBuildingCollapse"].AsBool;
					useOriginalRequestLatenessRules = modConfigs["UseOriginalRequestLatenessRules"].AsBool;
					enableTombRobbers = modConfigs["EnableTombRobbers"].AsBool;
					useBoldTextForNotificationTitle = modConfigs["UseBoldTextForNotificationTitle"].AsBool;
				} catch (Exception) {
					logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
				}
			}
			// Applies every HarmonyPatch-annotated method of this class. This must come after
			// logger is assigned, because many patches log as soon as they run.
			Harmony.CreateAndPatchAll(typeof(PANENotificationsTabImprovements));
			logger.LogInfo($"{ModGUID} applied!");
		}
		
		/// <summary>
		/// Runs after NotificationsUI.Init. When the history format flag is on, it gives the
		/// history panel and its scroll content a fixed 450 x 510 size.
		/// </summary>
		[HarmonyPatch(typeof(NotificationsUI),"Init")]
		[HarmonyPostfix]
		private static void InitPatch() {
			if(enableOriginalNotificationsTabFormat) {
				RectTransform notifHistoryRectTransform = GameObject.Find("Canvas/UI/NotificationSystem/NotificationHistory").GetComponent<RectTransform>();
				notifHistoryRectTransform.sizeDelta = new Vector2(450f,510f);
				
				RectTransform notifContentRectTransform = GameObject.Find("Canvas/UI/NotificationSystem/NotificationHistory/Generic_Scrollview/Viewport/Content").GetComponent<RectTransform>();
				notifContentRectTransform.sizeDelta = new Vector2(450f,510f);
			}
		}
		
		/// <summary>
		/// Replaces CreateHistory when the history format flag is on, and returns true when it is
		/// off so the game's method runs. Harmony fills the parameters named with four leading
		/// underscores from the NotificationsUI private fields of the same name. The method adds
		/// the entry newest-first, wires a click handler that opens the notification and recounts
		/// unread entries, and updates the unread badge.
		/// </summary>
		[HarmonyPatch(typeof(NotificationsUI),"CreateHistory")]
		[HarmonyPrefix]
		private static bool CreateHistoryPatch(
			NotificationsUI __instance,
			NotificationContext context,
			bool seen,
			Dictionary<NotificationContext, NotificationEntry> ____historyEntryPerContext,
			Transform ____notificationHistoryContainer,
			NotificationEntry ____notificationEntryPrefab,
			NotificationEntry ____lastSelectedEntry,
			CanvasGroup ____notifDisplay,
			TextMeshProUGUI ____notifCount,
			GameObject ____notificationHistory) {
			if (!enableOriginalNotificationsTabFormat) { return true; }
			// Moving the new entry to the first sibling slot puts the newest notification at the
			// top of the list.
			NotificationEntry entry = UnityEngine.Object.Instantiate(____notificationEntryPrefab, ____notificationHistoryContainer);
			entry.transform.SetAsFirstSibling();
			entry.IsHistory = true;
			entry.SetTitle(context);
			// Delegate.Combine adds this handler after any handler the prefab already had, without
			// replacing it.
			entry.OnClick = (Action)Delegate.Combine(entry.OnClick, new Action(delegate() {
				// The selected entry is read and written through reflection when the click
				// happens. The injected ____lastSelectedEntry parameter is a copy taken at
				// creation time and is not passed by ref, so assigning to it would not change the
				// field.
				FieldInfo lastSelectedEntryField = __instance.GetType().GetField("_lastSelectedEntry", BindingFlags.Instance | BindingFlags.NonPublic);
				NotificationEntry lastSelectedEntry = (NotificationEntry)lastSelectedEntryField.GetValue(__instance);
				if (lastSelectedEntry != null) { lastSelectedEntry.SetSelected(false); }
				lastSelectedEntryField.SetValue(__instance,entry);
				// Any<char>() is true for a non-empty locale key. Entries that have a body open a
				// popup. Entries without one are only marked as read.
				if (context.NotificationLocale.Any<char>()) {
					if (context.Type == NotificationType.Alert) {
						// Alerts go to the tutorial alert UI with a translated title and body. The
						// optional screenshot sprite is loaded from Resources only when a path is
						// set.
						TutorialManager.Instance.DisplayAlertUI(LocalizationManager.GetTranslation(context.Title, true, 0, true, false, null, null, true), context.ShowFullscreen, LocalizationManager.GetTranslation(context.NotificationLocale), string.IsNullOrEmpty(context.ScreenshotPath) ? null : Resources.Load<Sprite>(context.ScreenshotPath));
					} else {
						// Every other notification type opens through NotificationsUI's private
						// DisplayFullscreen.
						__instance.GetType().GetMethod("DisplayFullscreen",
							BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance,
							new object[] { context });
					}
				} else {
					entry.SetAsRead();
				}
				// Recounts the unseen entries across all contexts. The badge shows up to 9 and
				// then "9+" with a superscript plus: 12 unseen shows "9<sup>+</sup>" and 3 shows
				// "3".
				int entryCnt = ____historyEntryPerContext.Count(unreadEntry=>!unreadEntry.Value.Seen);
				____notifCount.text = entryCnt > 9 ? "9<sup>+</sup>" : entryCnt.ToString();
				// A count of zero fades the badge out over 0.1 s. Any other count fades it in over
				// 0.3 s.
				if (entryCnt <= 0) {
					____notifDisplay.DOFade(0f, 0.1f);
				} else {
					____notifDisplay.DOFade(1f, 0.3f);
				}
			}));
			// Dictionary.Add throws if the same context object is already registered, so each
			// context can create only one history entry.
			____historyEntryPerContext.Add(context, entry);
			// If the history panel is open, or the caller says the notification was already seen,
			// the entry starts as read and the badge is left alone.
			if (____notificationHistory.activeSelf || seen) {
				entry.SetAsRead();
				return false;
			}
			// Only alerts update the badge when they are created. Other types change the count
			// only through the click handler's recount.
			if (context.Type == NotificationType.Alert) {
				____notifDisplay.DOFade(1f, 0.3f);
				int entryCnt = ____historyEntryPerContext.Count(historyEntry=>!historyEntry.Value.Seen);
				____notifCount.text = entryCnt > 9 ? "9<sup>+</sup>" : entryCnt.ToString();
			}
			// Returning false makes Harmony skip the game's CreateHistory, so this body is the
			// whole behaviour while the flag is on.
			return false;
		}
		
		/// <summary>
		/// Runs after SetTitle and replaces the title text. It translates the title key, fills
		/// positional format parameters, then named locale parameters. History entries get a date
		/// prefix when the history format flag is on. The tooltip gets the same text.
		/// </summary>
		[HarmonyPatch(typeof(NotificationEntry),"SetTitle")]
		[HarmonyPostfix]
		private static void SetTitlePostfix(
			NotificationEntry __instance,
			NotificationContext context,
			TextMeshProUGUI ____notificationTitle,
			TooltipUser ____tooltip,
			List<string> ____formatParams,
			Dictionary<string, string> ____localeParams) {
			string title = LocalizationManager.GetTranslation(context.Title, true, 0, true, false, null, null, true);
			if (____formatParams != null && ____formatParams.Count > 0) {
				// FormatParams fill the positional {0}, {1}... placeholders. This runs before the
				// named parameters are applied.
				title = string.Format(title, ____formatParams.ToArray());
			}
			if (____localeParams != null && ____localeParams.Count > 0) {
				// ApplyLocalizationParams takes object values, so the string-to-string parameters
				// are copied into a new dictionary first.
				Dictionary<string,object> locParams = new Dictionary<string,object>();
				foreach(var kvp in ____localeParams) locParams.Add(kvp.Key,kvp.Value);
				LocalizationManager.ApplyLocalizationParams(ref title, locParams, true);
			}
			// A negative year counts as BC and is shown as its absolute value. For example,
			// TriggerYear -1250 is shown as 1250 with the BC suffix.
			string era = (context.TriggerYear < 0) ? ScriptLocalization.Menu._BC : ScriptLocalization.Menu._AD;
			string turnTitle = string.Format("{0} {1} {2}", TextInfosHelper.ConvertMonthToShortName(context.TriggerMonth), Mathf.Abs(context.TriggerYear), era);
			// A history entry reads "<short month> <year> <era>: <title>". Live popups and toasts
			// keep the bare title.
			string fullTitle = (enableOriginalNotificationsTabFormat && __instance.IsHistory ? $"{turnTitle}: " : string.Empty) + title;
			____notificationTitle.text = fullTitle;
			if (____tooltip != null) { ____tooltip.TooltipLocale = fullTitle; }
		}
		
		[HarmonyPatch(typeof(PoliticalOverseer),"Init")]
		[HarmonyPostfix]
		private static void PoliticalOverseerInitPostfix(TextMeshProUGUI ____headerTitleText) {
			// The Politics overseer header is formatted with the family name plus any campaign
			// numeral.
			____headerTitleText.text = string.Format(LocalizationManager.GetTranslation("Overseers/#Politics_Title"), GetFamilyNameWithIncarnation(GlobalAccessor.Level));
		}
		
		/// <summary>
		/// Returns "Family" or "Family VII". Trim removes the trailing space when the flag is off
		/// or the city has no numeral.
		/// </summary>
		private static string GetFamilyNameWithIncarnation(LevelMap level) {
			string incarnationName = enableCampaignIncarnationsFlavor ? campaignIncarnations.GetValueOrDefault(level.CityName, "") : "";
			return (GlobalAccessor.CurrentFamilyName + " " + incarnationName).Trim();
		}
				
		[HarmonyPatch(typeof(PopulationManager),"set_TotalPopulation")]
		[HarmonyPostfix]
		private static void PopulationManagerSetTotalPopulationPostfix(int value, ref PopulationManager.PopulationMilestone ____lastMilestone) {
			// Only when no milestone has been recorded yet and the new total is above 50,000
			// (exactly 50,000 does not count), _lastMilestone is set to the enum cast of
			// Int32.MaxValue.
			if(____lastMilestone == PopulationManager.PopulationMilestone.None && value > 50000) ____lastMilestone = (PopulationManager.PopulationMilestone)Int32.MaxValue;
		}
		
		/// <summary>
		/// Looks up the private Initialized getter on the building's runtime type each time it is
		/// called, then invokes it.
		/// </summary>
		private static bool isBuildingInitialized(Building building) => (bool) building.GetType().GetMethod("get_Initialized", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(building,new object[]{});
		
		/// <summary>
		/// With auto-rebuild on, this replaces the scripted random collapse. It picks a random
		/// initialized production building of the requested type, charges its repair cost to the
		/// treasury and to this year's construction spending, resets its production progress and
		/// returns its north corner cell. No candidate returns CellCoord.Invalid. With the flag
		/// off, the game's method runs.
		/// </summary>
		[HarmonyPatch(typeof(LevelManager),"DestroyRandomBuilding")]
		[HarmonyPrefix]
		private static bool DestroyRandomBuildingPatch(LevelManager __instance, BuildingType type, ref CellCoord __result)
		{
			// The return value is the inverse of the flag, so the game's destruction runs only
			// when auto-rebuild is off.
			bool ret = !autoRebuildScriptedBuildingCollapse;
			if(autoRebuildScriptedBuildingCollapse)
			{
				IEnumerable<ProductionBuilding> fireProductionBuildings = __instance.Productions.Where(p=>isBuildingInitialized(p) && p.Type == type);
				if(fireProductionBuildings.Count() == 0) { __result = CellCoord.Invalid; return ret; }
				// The Where query is enumerated again by each Count and ElementAt. Random.Range on
				// ints excludes the maximum, so the index falls in [0, count).
				int fbIndex = UnityEngine.Random.Range(0,fireProductionBuildings.Count());
				ProductionBuilding fireFallenBuilding = fireProductionBuildings.ElementAt(fbIndex);
				// The charge comes from GetBuildingRepairCost, the same formula
				// SetBattleDebensLost uses for simulated battle damage.
				int repairCost = GetBuildingRepairCost(fireFallenBuilding);
				MapGameplay.Instance.ChangeTreasury(-repairCost);
				GlobalAccessor.Level.ThisYearTreasuryData.Construction += repairCost;
				fireFallenBuilding.ProductionProgression = 0f;
				__result = fireFallenBuilding.NorthCornerCell;
			}
			return ret;
		}
		
		/// <summary>
		/// Runs before the fullscreen popup's Setup. It normalises all three parameter dictionaries
		/// in place, then sets the deity and overseer from the title tables. Returning true lets
		/// Setup run with the updated context.
		/// </summary>
		[HarmonyPatch(typeof(NotificationFullscreenDisplay),"Setup")]
		[HarmonyPrefix]
		private static bool NotificationFullscreenDisplayPrefix(NotificationContext context) {
			FixNotificationLocaleParams(context.LocaleParams);
			FixNotificationLocaleParams(context.TitleLocaleParams);
			FixNotificationLocaleParams(context.ReasonLocaleParams);
			// Reading Title goes through GetTitlePostfix, so this passes the patched title (for
			// example the road-blocked key) to the setter before the two table lookups use it.
			context.Title = context.Title;
			context.ConcernedGod = messageTitlesToGodDict.GetValueOrDefault(context.Title,DeityName.None);
			context.OverseerLink = messageTitlesToOverseerLinkDict.GetValueOrDefault(context.Title,Overseer.None);
			return true;
		}
		
		/// <summary>
		/// Edits the dictionary in place. It switches group-name keys to match the good-group flag,
		/// rewrites player_name to include the campaign numeral, and swaps an empty city_name for a
		/// generic term.
		/// </summary>
		private static void FixNotificationLocaleParams(Dictionary<string, string> localeParams) {
			// While a save is loading, Level is still null, and player_name could not be built.
			if(GlobalAccessor.Level == null) return; // Skip during deserialization
			if(localeParams != null && localeParams.Count > 0) {
				// Changes are collected in a separate dictionary, because writing to localeParams
				// while enumerating it would throw InvalidOperationException.
				Dictionary<string, string> updatedMappings = new Dictionary<string, string>();
				foreach(var kvp in localeParams) {
					if(!String.IsNullOrEmpty(kvp.Value)) {
						// With the flag on, "Names/#X" becomes "GroupNames/#X".
						if((enableGoodGroupNamesFlavor) && kvp.Value.StartsWith("Names/#")) { updatedMappings[kvp.Key] = $"Group{kvp.Value}"; }
						// With the flag off, Substring(5) removes the five characters "Group", so
						// "GroupNames/#X" goes back to "Names/#X".
						if((!enableGoodGroupNamesFlavor) && kvp.Value.StartsWith("GroupNames/#")) { updatedMappings[kvp.Key] = kvp.Value.Substring(5); }
					}
				}
				// Fix group name
				foreach(var kvp in updatedMappings) localeParams[kvp.Key] = kvp.Value;
				// Fix player name for campaign incarnations flavor
				if(localeParams.ContainsKey("player_name"))
					localeParams["player_name"] = GetFamilyNameWithIncarnation(GlobalAccessor.Level);
				// Ensure correct validity of city with handling of empty city name
				if(localeParams.ContainsKey("city_name")) {
					// A null or empty city name becomes the generic "Worldmap/#TheirCity" term, so
					// the placeholder always has a key to translate.
					string cityName = localeParams["city_name"];
					cityName = String.IsNullOrEmpty(cityName) ? "Worldmap/#TheirCity" : cityName;
					localeParams["city_name"] = cityName;
				}
			}					
		}
		

		/// <summary>
		/// Runs after each event check. A troop request with one month left that has already been
		/// reminded gets the private TriggerPopup again. When the lateness flag is on, a late
		/// request that was never reminded is queued for automatic refusal.
		/// </summary>
		[HarmonyPatch(typeof(EventManager),"CheckEventsTriggering")]
		[HarmonyPostfix]
		private static void CheckEventsTriggeringPostfix(EventManager __instance)
		{
			IEnumerable<ScriptedEvent> troopEvents = __instance.GetTroopRequestWithStatus();
			List<ScriptedEvent> lateEventsToRefuse = new List<ScriptedEvent>();
			foreach(ScriptedEvent troopReqEvent in troopEvents) {
				if(troopReqEvent.TimeRemaining == 1 && troopReqEvent.MonthsElapsed > 0) {
					// The false argument is passed straight to the private TriggerPopup.
					// TriggerPopupPatch later suppresses this popup once TimeRemaining reaches 0,
					// so the reminder fires only at one month left.
					__instance.GetType().GetMethod("TriggerPopup",BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance,new object[]{troopReqEvent,false});
				} else if(useOriginalRequestLatenessRules && troopReqEvent.IsLate && troopReqEvent.MonthsElapsed == 0) {
					logger.LogInfo("Auto refusing expired troop request.");
					lateEventsToRefuse.Add(troopReqEvent);
				}
			}
			// Refusals run in a second loop after the scan, so refusing never changes event state
			// while the game's troop-request sequence is being enumerated.
			foreach(ScriptedEvent lateTroopReqEvent in lateEventsToRefuse) {
				// MonthsElapsed is set equal to TimeRemaining before ProcessRefusal(true), which
				// refuses on the system's behalf.
				lateTroopReqEvent.MonthsElapsed = lateTroopReqEvent.TimeRemaining;
				lateTroopReqEvent.ProcessRefusal(true);
				logger.LogInfo($"Troop request resolution: {lateTroopReqEvent.Resolution}, LastResolution: {lateTroopReqEvent.LastResolution}");
			}
		}
		
		[HarmonyPatch(typeof(MapEditor),"OnDropdownEventFrequencyValueChangedCallback")]
		[HarmonyPostfix]
		private static void OnDropdownEventFrequencyValueChangedCallbackPatch(TMP_Dropdown ____frequencyDropdown, GameObject ____triggerDelayPart) {
			// The trigger-delay section is shown only while the frequency dropdown sits at index
			// 2.
			bool isTriggerDelayActive = ____frequencyDropdown.value == 2;
			____triggerDelayPart.SetActive(isTriggerDelayActive);
		}
		
		/// <summary>
		/// Replaces the base localization key. Troop requests use EgyptianCityAttacked for General
		/// or None reasons and DistantBattle otherwise. An AmountMax of -1 marks a chained victory
		/// and -2 a chained defeat; TriggerEventPatch sets these markers. Invasions with an army
		/// reason, and military attacks, use "Invasion_" plus the army type, for example
		/// "Invasion_Bedouin".
		/// </summary>
		[HarmonyPatch(typeof(EventManager),"GetEventLocalizationBaseKey")]
		[HarmonyPostfix]
		private static void GetEventLocalizationBaseKeyPostfix(ScriptedEvent ev, ref string __result)
		{
			if(ev.Type == ScriptedEventType.EgyptianTroopsRequest) {
				logger.LogInfo($"Reason: {ev.Reason}");
				// This relies on the declaration order of EventReason. Reasons declared after
				// Festival are treated as invasion-army reasons here and throughout the class.
				__result = ev.Reason == EventReason.General || ev.Reason == EventReason.None ? "EgyptianCityAttacked" : "DistantBattle";
				// Use different base keys for victory/defeat chained events, although content key will be the same
				if(ev.AmountMax == -1) {
					logger.LogInfo("Setting reason localization base key for chained victory event.");
					// A chained victory in a General or None city uses EgyptianCitySaved. Every
					// chained defeat uses DistantBattle.
					__result = ev.Reason == EventReason.General || ev.Reason == EventReason.None ? "EgyptianCitySaved" : "DistantBattle";
				} else if(ev.AmountMax == -2) {
					logger.LogInfo("Setting reason localization base key for chained defeat event.");
					__result = "DistantBattle";
				}
			} else if(ev.Type == ScriptedEventType.Invasion && ev.Reason > EventReason.Festival) {
				// Use different keys for different reason types
				__result = $"Invasion_{GetInvasionArmyType(ev)}";
			} else if(ev.Type == ScriptedEventType.MilitaryAttack) {
				__result = $"Invasion_{GetInvasionArmyType(ev)}";
			}
		}
		
		/// <summary>
		/// Replaces the game's method completely. It returns "_Pharaoh", "_City" or an empty
		/// suffix, and writes the related city through the ref parameter, which reflection callers
		/// read back from their argument array.
		/// </summary>
		[HarmonyPatch(typeof(EventManager),"GetCityDataAndSuffixLocalizationKey")]
		[HarmonyPrefix]
		private static bool GetCityDataAndSuffixLocalizationKeyPrefix(ScriptedEvent ev, ref WorldMapCityState relatedCity, ref string __result)
		{
			// The related city starts as null, and TryGetValue leaves it null when the id is
			// unknown or the type has no city.
			relatedCity = null;
			LevelMap level = GlobalAccessor.Level;
			ScriptedEventType type = ev.Type;
			__result = string.Empty;
			switch (type)
			{
				case ScriptedEventType.Request:
				case ScriptedEventType.GiftRequest:
				case ScriptedEventType.EgyptianTroopsRequest:
				case ScriptedEventType.TroopsSupportRequest:
				case ScriptedEventType.GiftAppreciationNegative:
				case ScriptedEventType.GiftAppreciationPositive:
				// Invasions, support requests and gift appreciations get a related city but fall
				// outside the second switch, so their suffix stays empty.
				case ScriptedEventType.Invasion:
				case ScriptedEventType.EgyptianTroopsRequestVictory:
				case ScriptedEventType.EgyptianTroopsRequestDefeat:
				case ScriptedEventType.ThreatAck:
					level.MapCityStates.TryGetValue(ev.RelatedCityId, out relatedCity);
					break;
			}
			switch (type)
			{
				case ScriptedEventType.Request:
				case ScriptedEventType.GiftRequest:
				case ScriptedEventType.EgyptianTroopsRequest:
				case ScriptedEventType.EgyptianTroopsRequestVictory:
				case ScriptedEventType.EgyptianTroopsRequestDefeat:
				case ScriptedEventType.ThreatAck:
					if (ev.Origin == EventOrigin.Pharaoh) { __result = "_Pharaoh"; } else { __result = "_City"; }
					// Ensure city chained request localization key calls are not overridden for victory/defeat events(the original logic overrides caller's intended
					// localization key for victory/defeat chained events).
					if(type == ScriptedEventType.EgyptianTroopsRequest) {
						// && binds tighter than ||. The suffix is cleared either for a chained
						// marker event (AmountMax < 0) with no connected troop request, or for any
						// troop request whose resolution is WarningIssued.
						if(ev.AmountMax < 0 && !HasConnectedTroopRequestEvents(ev) || ev.Resolution == ScriptedEventResolution.WarningIssued) {
							logger.LogInfo("Setting city data and suffix key for chained victory/defeat/troop request event.");
							__result = string.Empty;
						}
					}
					break;
			}
			return false;
		}
		
		[HarmonyPatch(typeof(EventManager),"CreatePopupContentForEvent")]
		[HarmonyPrefix]
		private static bool CreatePopupContentForEventPatch(EventManager __instance, ScriptedEvent currEvent)
		{
			// Popups created through the game's normal path never move the trigger month forward.
			// Only TriggerEventPatch passes true.
			CreatePopupContentForEventImpl(__instance,currEvent,false);
			return false;
		}
		
		/// <summary>
		/// Replaces the criminal's robbery. A tomb target costs kingdom rating: 10 for a prebuilt
		/// tomb, 5 for one the player built. Only a player-built tomb also costs money, and only
		/// when burial goods were sent there. Tomb robbery ignores the treasury minimum and debt
		/// checks. Any other target is robbed through StealFromBuilding only when the treasury is
		/// at or above the minimum, there is no debt and a destination exists.
		/// </summary>
		[HarmonyPatch(typeof(CriminalBehavior),"RobTarget")]
		[HarmonyPrefix]
		private static bool RobTargetPatch(CriminalBehavior __instance, MapGameplay ____mapGameplay, int ____minimalTreasuryForRobbery) {
			Building destinationBuilding = __instance.DestinationBuilding;
			if(destinationBuilding is Monument robbedTomb) {
				string notifTitle = "Events/#Notif_TheftBurialGoods_Prebuilt";
				int kingdomRatingLoss = 10;
				if(!robbedTomb.WasPreBuilt) {
					notifTitle = "Events/#Notif_TheftBurialGoods_Current";
					kingdomRatingLoss = 5;
					IEnumerable<BurialGood> burialGoods = ____mapGameplay.Level.WinCondition.BurialGoods.Where(b=>b.WasSentToTomb);
					if(burialGoods.Count() > 0) {
						// Take the good with the highest base buy price(there's artefacts with varying base buy prices, so harder to know them ahead of time)
						int robberyDebensTaken = burialGoods.Max(b=>____mapGameplay.Level.GoodImportExportPrice[b.Good].BuyPrice);
						logger.LogInfo($"Robbery burial theft amount: {robberyDebensTaken}");
						____mapGameplay.ChangeTreasury(-robberyDebensTaken);
						____mapGameplay.Level.ThisYearTreasuryData.Theft += robberyDebensTaken;
						____mapGameplay.Level.TheftThisYear += robberyDebensTaken;
						____mapGameplay.TheftInTheYear += 1;
					}
				}
				// The title is always the generic warning key. The specific tomb message goes in
				// the body.
				UIManager.Instance.DisplayNotification(new NotificationContext{
					TargetCoordinates=robbedTomb.EntryCoord,
					Title="Events/#Notif_Warning",
					NotificationLocale=notifTitle,
					Type=NotificationType.Error,
					SourceType=SourceType.Theft
				});
				____mapGameplay.KingdomRating -= kingdomRatingLoss;
				return false;
			}
			if (____mapGameplay.Treasury < ____minimalTreasuryForRobbery || ____mapGameplay.HasDebt || destinationBuilding == null) { return false; }
			string notifTitleDefault = "Events/#Notif_Warning";
			// Building types not in theftBuildingTitles fall back to the palace theft message.
			string notifLocale = theftBuildingTitles.GetValueOrDefault(destinationBuilding.Type,"Events/#Notif_Theft_Palace");
			____mapGameplay.StealFromBuilding(destinationBuilding);
			____mapGameplay.TheftInTheYear += 1;
			UIManager.Instance.DisplayNotification(new NotificationContext{
				TargetCoordinates=destinationBuilding.SouthCornerCell,
				Title=notifTitleDefault,
				NotificationLocale=notifLocale,
				Type=NotificationType.Error,
				SourceType=SourceType.Theft
			});
			return false;
		}
		
		/// <summary>
		/// Runs on every read of Title. A road-blocked source always gets the road-blocked title.
		/// An invasion whose a_foreign_army is the Egyptians key gets the Egyptian army title, and
		/// its ForeignArmy reason phrase is pinned to variant 2. Because of that, reading this
		/// getter can change ReasonLocale.
		/// </summary>
		[HarmonyPatch(typeof(NotificationContext),"get_Title")]
		[HarmonyPostfix]
		private static void GetTitlePostfix(NotificationContext __instance, ref string __result)
		{
			if(__instance.SourceType == SourceType.KingdomRoadBlocked) {
				__result="Events/#Notif_KingdomRoadBlocked_Title";
			} else if(__instance.SourceType == SourceType.Invasion && __instance.LocaleParams != null && __instance.LocaleParams.ContainsKey("a_foreign_army")
				&& __instance.LocaleParams["a_foreign_army"] == "Names/Army/Egyptians") {
				__result = "Events/#Invasion_EgyptianArmy_Title";
				// Ensure the correct reason phrase is used for the title
				if(__instance.ReasonLocale != null && __instance.ReasonLocale.StartsWith("Events/#Invasion_ForeignArmy_ReasonPhrase_")) __instance.ReasonLocale = $"Events/#Invasion_ForeignArmy_ReasonPhrase_2";
			}
		}		
		
		/// <summary>
		/// Replaces postponement. The event is marked Postponed with no months elapsed and moved
		/// three months ahead, or one month for a gift request. ProcessPostponedPostfix still runs
		/// afterwards, because Harmony runs postfixes even when a prefix skips the original.
		/// </summary>
		[HarmonyPatch(typeof(ScriptedEvent),"ProcessPostponed")]
		[HarmonyPrefix]
		private static bool ProcessPostponedPatch(ScriptedEvent __instance) {
			__instance.Resolution = ScriptedEventResolution.Postponed;
			__instance.MonthsElapsed = 0;
			Month month = __instance.TriggerMonth + 3;
			if(__instance.Type == ScriptedEventType.GiftRequest) { month = __instance.TriggerMonth + 1; }
			// Going past December moves to the next year and subtracts 12. For example, three
			// months after November lands in February of the following year.
			if (month > Month.December) {
				__instance.TriggerYear++;
				month -= 12;
			}
			__instance.TriggerMonth = month;
			// A gift request shows its Postponed popup right away, while its resolution is still
			// Postponed and before the postfix can clear it.
			if(__instance.Type == ScriptedEventType.GiftRequest) EventManager.Instance.CreatePopupContentForEvent(__instance);
			return false;
		}

		[HarmonyPatch(typeof(WalkerBehavior),"Die")]
		[HarmonyPrefix]
		private static bool CriminalDiePrefix(WalkerBehavior __instance, bool ____queuedForDeletion) {
			// Any Die call on a criminal headed for a monument counts as an apprehension, unless
			// the criminal is already queued for deletion. It gives +1 kingdom rating and an info
			// notification that bypasses filters. Returning true lets the death go ahead.
			if(!____queuedForDeletion && __instance.Type == WalkerType.Criminal) {
				if(__instance.DestinationBuilding is Monument) {
					logger.LogInfo("Tomb robber apprehended. Increasing kingdom rating.");
					MapGameplay.Instance.KingdomRating += 1;
					UIManager.Instance.DisplayNotification(new NotificationContext {
						TargetCoordinates = __instance.CurrentCoord,
						Title = "Events/#Notif_TombRobberApprehended_Title",
						NotificationLocale = "Events/#Notif_TombRobberApprehended_Content",
						Type = NotificationType.Info,
						OverseerLink = Overseer.Overseer_External_Work_Kingdom,
						ShowFullscreen = false,
						ByPassFilters = true,
					});
				}
			}
			return true;
		}		
		
		[HarmonyPatch(typeof(MapGameplay),"GetClosestRobberyTarget")]
		[HarmonyPostfix]
		private static void GetClosestRobberyTargetPostfix(CellCoord fromCoord, MapGameplay __instance, ref Building __result) {
			// SpawnCriminal reaches this postfix through MapGameplay.GetClosestRobberyTarget, so
			// ordinary criminals can also be redirected to a tomb.
			Monument robberyTomb = GetClosestMonumentRobberyTarget(fromCoord);
			if(robberyTomb != null) {
				if(__result == null) {
					logger.LogInfo($"No previous robbery target, so selecting monument robbery target: {robberyTomb.Type}");
					__result = robberyTomb;
				} else {
					// 3 out of 4 chances to prefer robbing a tomb
					if(UnityEngine.Random.Range(1,100) <= 75) {
						logger.LogInfo($"Selected monument robbery target: {robberyTomb.Type}");
						__result = robberyTomb;
					}
				}
			}
		}
		
		/// <summary>
		/// Handles the (NotificationContext, bool) overload. Chained troop-request markers are
		/// first turned back into victory or defeat events. Crime waves, victories, defeats and
		/// threat acknowledgements are then handled completely here and the game's code is skipped.
		/// Every other type runs the game's TriggerEvent.
		/// </summary>
		[HarmonyPatch(typeof(ScriptedEvent),"TriggerEvent",new Type[]{typeof(NotificationContext),typeof(bool)})]
		[HarmonyPrefix]
		private static bool TriggerEventPatch(ScriptedEvent __instance, NotificationContext ctx) {
			// Ensure troop request gets created with correct event type
			bool ret = true;
			if(__instance.Type == ScriptedEventType.EgyptianTroopsRequest && __instance.AmountMax < 0) {
				// The AmountMax marker chooses the type: -1 gives Victory and any other negative
				// value gives Defeat. The branches below restore the type and marker after ending,
				// so the stored event comes back through this path the next time it triggers.
				__instance.Type = __instance.AmountMax == -1 ? ScriptedEventType.EgyptianTroopsRequestVictory : ScriptedEventType.EgyptianTroopsRequestDefeat;
				logger.LogInfo($"Troop request event re-triggered as {__instance.Type}");
			}
			if(__instance.Type == ScriptedEventType.CrimeWave) {
				logger.LogInfo("Crime wave event triggered.");
				ctx.EventInstanceId = __instance.InstanceId;
				ctx.SourceType = SourceType.CrimeWaveGood;
				ctx.Title = "Events/#Notif_CrimeWave_Title";
				ctx.NotificationLocale = "Events/#Notif_CrimeWave_Content";
				ctx.TargetCoordinates = CellCoord.Invalid;
				// Only houses above shack level can produce crime-wave robbers.
				IEnumerable<House> eligibleHouses = GlobalAccessor.Level.GetStoredBuildings<House>(false).Where(h=>h.CurrentHouseLevel > HouseLevel.HOUSE_SHACK);
				// The +1 makes AmountMax reachable, because Random.Range excludes its integer
				// maximum: Min 2 and Max 4 give 2, 3 or 4. When Max is not above Min, exactly Min
				// robbers are used.
				int robbersRemaining = __instance.AmountMax > __instance.AmountMin ? UnityEngine.Random.Range(__instance.AmountMin, __instance.AmountMax + 1) : __instance.AmountMin;
				logger.LogInfo($"Generating {robbersRemaining} robbers for crime wave");
				if(eligibleHouses != null && eligibleHouses.Count() > 0) {
					while(robbersRemaining > 0) robbersRemaining -= GenerateRobbers(eligibleHouses,robbersRemaining);
					// The crime-wave notification points at the first eligible house. With no
					// eligible house it keeps CellCoord.Invalid and no robbers spawn.
					ctx.TargetCoordinates = eligibleHouses.First().SouthCornerCell;
				}
				IncrementTriggerTimelineByOneMonth(ctx);
				UIManager.Instance.DisplayNotification(ctx);
				__instance.State = ScriptedEventState.Finished;
				__instance.EndEvent(true);
				ret = false;
			} else if(__instance.Type == ScriptedEventType.EgyptianTroopsRequestVictory) {
				ctx.EventInstanceId = __instance.InstanceId;
				__instance.State = ScriptedEventState.Finished;
				ScriptedEvent connectedEvent = FindConnectedTroopRequestEvent(__instance);
				// A victory takes its resolution from the real connected troop request, or
				// WarningIssued when there is none. The popup builder counts WarningIssued as a
				// win.
				__instance.Resolution = connectedEvent != null ? connectedEvent.Resolution : ScriptedEventResolution.WarningIssued;
				logger.LogInfo($"Victory event triggered. Connected troop request resolution exists: {connectedEvent != null}, resolution: {__instance.Resolution}");
				CreatePopupContentForEventImpl(EventManager.Instance, __instance, true);
				__instance.EndEvent(true);
				// Type and marker are restored so that FindConnectedVictoryDefeatEvent can later
				// recognise this instance by its negative AmountMax.
				__instance.Type = ScriptedEventType.EgyptianTroopsRequest;
				__instance.AmountMax = -1;
				ret = false;
			} else if(__instance.Type == ScriptedEventType.EgyptianTroopsRequestDefeat) {
				ctx.EventInstanceId = __instance.InstanceId;
				__instance.State = ScriptedEventState.Finished;
				ScriptedEvent connectedEvent = FindConnectedTroopRequestEvent(__instance);
				// A defeat takes its resolution from the connected troop request, or Forfeited
				// when there is none. The popup builder counts Forfeited as a loss.
				__instance.Resolution = connectedEvent != null ? connectedEvent.Resolution : ScriptedEventResolution.Forfeited;
				logger.LogInfo($"Defeat event triggered. Connected troop request resolution exists: {connectedEvent != null}, resolution: {__instance.Resolution}");
				CreatePopupContentForEventImpl(EventManager.Instance, __instance, true);
				__instance.EndEvent(true);
				__instance.Type = ScriptedEventType.EgyptianTroopsRequest;
				__instance.AmountMax = -2;
				ret = false;
			} else if(__instance.Type == ScriptedEventType.ThreatAck) {
				logger.LogInfo("Threat acknowledge event triggered.");
				ctx.EventInstanceId = __instance.InstanceId;
				ctx.SourceType = SourceType.KingdomTroopsRequest;
				ctx.Title = "Events/#ThreatCompliance_Title";
				ctx.NotificationLocale = "Events/#ThreatCompliance_Content";
				ScriptedEvent reqEvent = FindConnectedRequestEvent(__instance);
				if(reqEvent != null) {
					// Forfeited appears as "Refuse" in the key and every other resolution uses its
					// enum name. An Accepted request from a city gives
					// "Events/ChainedEvents/#ThreatAccepted_City_ReasonPhrase_1", and a General
					// resolution uses phrase 3.
					string resolution = reqEvent.Resolution == ScriptedEventResolution.Forfeited ? "Refuse" : reqEvent.Resolution.ToString();
					object[] param = new object[] {reqEvent, null};
					// Calls the game's private method, which
					// GetCityDataAndSuffixLocalizationKeyPrefix replaces, to get the _City or
					// _Pharaoh suffix of the request.
					string reqEventQuantifier = (string)EventManager.Instance.GetType().GetMethod("GetCityDataAndSuffixLocalizationKey",
						BindingFlags.Instance | BindingFlags.NonPublic).Invoke(EventManager.Instance, param);
					string reasonQuantifier = reqEvent.Resolution == ScriptedEventResolution.General ? "3" : "1";
					ctx.ReasonLocale = $"Events/ChainedEvents/#Threat{resolution}{reqEventQuantifier}_ReasonPhrase_{reasonQuantifier}";
					// For goods where Merchandise.IsIndividualUnit is true, the amount is divided
					// by 100, so 500 is shown as 5.
					string reasonFormatParamString = Merchandise.IsIndividualUnit(reqEvent.GoodRequested) 
						? $"{reqEvent.Amount/100}" 
						: $"{reqEvent.Amount}";
					ctx.ReasonFormatParams = new List<string> { reasonFormatParamString };
					WorldMapCityState originCity;
					GlobalAccessor.Level.MapCityStates.TryGetValue(reqEvent.RelatedCityId,out originCity);
					// The greeting key is the Pharaoh rank plus one, so rank 0 gives
					// Events/#Greetings_1.
					Dictionary<string, string> reasonLocaleParams = new Dictionary<string, string> {
						{"city_name", originCity != null ? originCity.CityTermName : string.Empty},
						{"resource", reqEvent.GoodRequested == Good.Gold ? "Names/#Deben" :$"Names/#{reqEvent.GoodRequested}"},
						{"player_name", GlobalAccessor.CurrentFamilyName ?? "UnknownPlayer"},
						{"greeting", $"Events/#Greetings_{((int)GlobalAccessor.Level.PharaohRank + 1)}"}
					};
					// All three parameter slots point at one dictionary instance, so an in-place
					// edit made through any of them, such as FixNotificationLocaleParams, shows in
					// all three.
					ctx.ReasonLocaleParams = reasonLocaleParams;
					ctx.LocaleParams = reasonLocaleParams;
					ctx.TitleLocaleParams = reasonLocaleParams;
				} else {
					ctx.ReasonLocale = "Events/#ThreatCompliance_ReasonPhrase_1";
					Dictionary<string, string> reasonLocaleParams = new Dictionary<string, string> {
						{"player_name", GlobalAccessor.CurrentFamilyName ?? "UnknownPlayer"},
						{"greeting", $"Events/#Greetings_{((int)GlobalAccessor.Level.PharaohRank + 1)}"}
					};
					ctx.ReasonLocaleParams = reasonLocaleParams;
					ctx.LocaleParams = reasonLocaleParams;
					ctx.TitleLocaleParams = reasonLocaleParams;
				}
				__instance.State = ScriptedEventState.Finished;
				__instance.Resolution = ScriptedEventResolution.Accepted;
				IncrementTriggerTimelineByOneMonth(ctx);
				UIManager.Instance.DisplayNotification(ctx);
				__instance.EndEvent(true);
				ret = false;
			}
			return ret;
		}
		
		[HarmonyPatch(typeof(House),"SpawnCriminal")]
		[HarmonyPrefix]
		private static bool SpawnCriminalPatch(House __instance, LevelManager ____levelManager) {
			// Every house spawn goes through SpawnCriminal with its defaults: any target (tombs
			// included through the patched target search), and the house's crime risk reset.
			SpawnCriminal(__instance);
			return false;
		}
		
		[HarmonyPatch(typeof(WalkerBehavior),"SetupWalkerFromContext")]
		[HarmonyPrefix]
		private static bool SetupWalkerFromContextPatch(WalkerBehavior __instance, WalkerSpawner.Context context) {
			// Ensure that when creating a criminal after loading a saved map, the criminal can travel through dunes as needed
			if(context.FromDeserialization && __instance.Type == WalkerType.Criminal) {
				logger.LogInfo("Deserialization: Setting up criminal walker from deserialization.");
				Seeker walkerSeeker = __instance.GetComponent<Seeker>();
				if(walkerSeeker != null && __instance.DestinationBuilding is Monument) {
					logger.LogInfo("Deserialization: Setting up criminal to travel cross country.");
					walkerSeeker.traversableTags = 1091;
					walkerSeeker.graphMask = (GraphMask) 2;
				}
			}
			return true;
		}
		
		[HarmonyPatch(typeof(MapEditor),"AwakeUIEventDetail")]
		[HarmonyPostfix]
		private static void AwakeUIEventDetailPatch(MapEditor __instance, TMP_Dropdown ____fromCityDropdown, TMP_Dropdown ____targetCityDropdown, TMP_Dropdown ____eventTypeDropdown, ref List<ScriptedEventType> ____validTypes) {
			// Set the dropdown correctly
			LocalizeDropdown eventLocalizeDropdown = ____eventTypeDropdown.GetComponent<LocalizeDropdown>();
			// Every ScriptedEventType except None, in the order Enum.GetValues returns them (by
			// underlying value). Dropdown index i maps to ____validTypes[i], which
			// OnDropdownEventTypeValueChangedCallbackPatch depends on.
			____validTypes = Enum.GetValues(typeof(ScriptedEventType)).Cast<ScriptedEventType>().Except( new[] { ScriptedEventType.None } ).ToList();
			eventLocalizeDropdown._Terms.Clear();
			// Dropdown terms are built from the enum names, for example
			// "MapEditor/#EventType_CrimeWave", so each new enum member needs a matching
			// localization term.
			eventLocalizeDropdown._Terms.AddRange(____validTypes.Select(t=>$"MapEditor/#EventType_{Enum.GetName(typeof(ScriptedEventType), t)}"));
			eventLocalizeDropdown.UpdateLocalizationTMPro();
			____targetCityDropdown.interactable = true;
			
			// Add listener for first dropdown value change, since it's assigned only after the previous event type has loaded the target city dropdown
			____fromCityDropdown.onValueChanged.RemoveAllListeners();
			// RemoveAllListeners drops the game's handlers too. The only handler left runs when
			// the from-city value becomes 1: it reads the private _currentEvent and refills the
			// target-city dropdown from that event's RelatedCityId.
			____fromCityDropdown.onValueChanged.AddListener(delegate(int value) {
				if (value != 1) return;
				logger.LogInfo("From city dropdown value changed to 1.");
				ScriptedEvent currentEvent = (ScriptedEvent) __instance.GetType().GetField("_currentEvent",
					BindingFlags.Instance | BindingFlags.NonPublic).GetValue(__instance);
				__instance.GetType().GetMethod("UpdateDropdownFromCityId",
					BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] {currentEvent.RelatedCityId, ____targetCityDropdown});
			});
		}		
		
		/// <summary>
		/// Spawns one tomb-only robber per house, in enumeration order, without resetting the
		/// house's crime risk, and stops at maxRobbers. The count includes houses where
		/// SpawnCriminal spawned nothing.
		/// </summary>
		private static int GenerateRobbers(IEnumerable<House> houses, int maxRobbers) {
			int generated = 0;
			foreach(House house in houses) {
				logger.LogInfo("Spawning crime wave criminal from house");
				SpawnCriminal(house,true,false);
				generated++;
				if(generated >= maxRobbers) { break; }
			}
			return generated;
		}

		[HarmonyPatch(typeof(NotificationContext),"HasDifferentInfos")]
		[HarmonyPostfix]
		private static void HasDifferentInfosPostfix(NotificationContext __instance, ref bool __result) {
			// A context with no event instance (-1) that is not a coronation always reports
			// different infos, whatever the game's comparison found.
			if((__instance.EventInstanceId == -1) && (__instance.SourceType != SourceType.Coronation)) { __result = true; }
		}
		
		/// <summary>
		/// Candidate tombs are the prebuilt ones, or every tomb once any burial good has been sent.
		/// The flag check comes after this. Tombs are tried nearest first, and a private A* helper
		/// checks each one. The first tomb whose nearest reachable cell is exactly its entry is
		/// returned. The result is null when the flag is off or no tomb is reachable.
		/// </summary>
		private static Monument GetClosestMonumentRobberyTarget(CellCoord fromCoord) {
			Monument closestTomb = null;
			List<BurialGood> burialGoods = GlobalAccessor.Level.WinCondition.BurialGoods;
			bool anyBurialGoodsDispatched = burialGoods != null && burialGoods.Count > 0 && burialGoods.Any(b=>b.WasSentToTomb);
			// With bools, | gives the same result as || but always evaluates both sides.
			IEnumerable<Monument> tombTargets = LevelManager.Instance.Monuments.Where(m=>Monument.IsTomb(m.Type) && (m.WasPreBuilt | anyBurialGoodsDispatched));
			if(enableTombRobbers && tombTargets.Count() > 0) {
				// Order tombs by distance. Calling code only gets one target, so trying tombs until finding one with reachable access seems the most sane solution
				List<Monument> sortedTargets = tombTargets.OrderBy(m=>Isometric.Distance(fromCoord,m.EntryCoord)).ToList();
				Vector3 fromCoordVector = fromCoord.ToWorldAStar();
				foreach(Monument m in sortedTargets) {
					logger.LogInfo($"Monument: {m.Type}, Entry coord: {m.EntryCoord}");
					Vector3[] buildingInteractionCoords = new Vector3[]{m.EntryCoord.ToWorldAStar()};
					// Calls the private static AStarHelper method with the start point and a
					// single interaction point. If the returned cell differs from the entry, the
					// entry is treated as unreachable from fromCoord.
					CellCoord reachableCoord = (CellCoord)typeof(AStarHelper).GetMethod("ProcessComputeAndGetNearestBuildingCoord",BindingFlags.Static | BindingFlags.NonPublic).Invoke(
						null, new object[]{fromCoordVector, buildingInteractionCoords, true, true});
					if(m.EntryCoord == reachableCoord) {
						closestTomb = m;
						logger.LogInfo($"Robbery target is a tomb of type: {closestTomb.Type}");
						break;
					} else {
						logger.LogInfo($"Robbery target {m.Type} is not reachable. Trying next closest tomb.");
					}
				}
			}
			return closestTomb;
		}
		
		/// <summary>
		/// True when some template event of type Victory or Defeat has an EventId equal to any of
		/// the six links on currEvent. The popup builder uses this to hide the troop request's own
		/// popup.
		/// </summary>
		private static bool HasConnectedVictoryDefeatEvents(ScriptedEvent currEvent) {
			List<int> connectedEventIds = new List<int> { currEvent.AcceptEventId, currEvent.RefuseEventId, currEvent.ChainEventId,
				currEvent.VictoryEventId, currEvent.DefeatEventId, currEvent.LateEventId};
			return GlobalAccessor.Level.TemplateEvents.Any(s=>(s.Type == ScriptedEventType.EgyptianTroopsRequestVictory || s.Type == ScriptedEventType.EgyptianTroopsRequestDefeat)
				&& connectedEventIds.Contains(s.EventId));
		}
		
		/// <summary>
		/// Matches any connected EgyptianTroopsRequest, whether it is a real request or a marker
		/// event with a negative AmountMax.
		/// </summary>
		private static bool HasConnectedTroopRequestEvents(ScriptedEvent currEvent) { return FindLastConnectedEvent(currEvent,ScriptedEventType.EgyptianTroopsRequest) != null; }
		
		private static ScriptedEvent FindConnectedTroopRequestEvent(ScriptedEvent currEvent) {
			ScriptedEvent connectedEvent = FindLastConnectedEvent(currEvent, ScriptedEventType.EgyptianTroopsRequest);
			// A negative AmountMax marks a victory or defeat carrier, so only a real request with
			// AmountMax of 0 or more is returned.
			if(connectedEvent == null || connectedEvent.AmountMax < 0) return null;
			return connectedEvent;
		}
		
		private static ScriptedEvent FindConnectedVictoryDefeatEvent(ScriptedEvent currEvent) {
			ScriptedEvent connectedEvent = FindLastConnectedEvent(currEvent, ScriptedEventType.EgyptianTroopsRequest);
			// The mirror of FindConnectedTroopRequestEvent: only carriers with a negative
			// AmountMax are returned.
			if(connectedEvent == null || connectedEvent.AmountMax >= 0) return null;
			return connectedEvent;
		}

		[HarmonyPatch(typeof(EventManager),"PrepareContextLocalization")]
		[HarmonyPostfix]
		private static void PrepareContextLocalizationPostfix(EventManager __instance, ScriptedEvent currEvent, NotificationContext ctx) {
			// Exceptions are logged by message only and swallowed, so the context may already be
			// partly rewritten when one occurs.
			try {
				PrepareContextLocalizationPostfixImpl(__instance,currEvent,ctx);
			} catch(Exception ex) {
				logger.LogError("Error in PrepareContextLocalizationPostfix: "+ex.Message);
			}
		}
		
		/// <summary>
		/// Needs the house's private robber prefab and a valid spawn point, and does nothing
		/// without either. The destination is the nearest reachable tomb when targetOnlyTombs is
		/// set, or the patched general target search otherwise. A monument destination lets the
		/// walker cross open terrain, through both the seeker settings and the path's enabled tags.
		/// </summary>
		private static void SpawnCriminal(House house, bool targetOnlyTombs = false, bool resetHouseCrimeRisk = true) {
			HouseSettings houseSettings = (HouseSettings) houseSettingsField.GetValue(house);
			CellCoord spawnPoint = (CellCoord) getCriminalSpawnPointMethod.Invoke(house,new object[]{});
			if(houseSettings.RobberPrefab != null && spawnPoint != CellCoord.Invalid) {
				logger.LogInfo($"targetOnlyTombs: {targetOnlyTombs}");
				Building destination = targetOnlyTombs ? GetClosestMonumentRobberyTarget(spawnPoint) : MapGameplay.Instance.GetClosestRobberyTarget(spawnPoint);
				if(destination != null) {
					// Both callbacks capture this value. The spawn callback changes the seeker,
					// and the path callback sets the lowest enabled-tag bit.
					bool canGoCrossCountry = destination is Monument;
					WalkerSpawner.SpawnWalker(new WalkerSpawner.Context {
						WalkerPrefab = houseSettings.RobberPrefab,
						OriginCoord = spawnPoint,
						OriginBuilding = house,
						WalkerSpawnedCallback = (walker)=> {
							Seeker walkerSeeker = walker.GetComponent<Seeker>();
							if(walkerSeeker != null && canGoCrossCountry) {
								logger.LogInfo("Setting up criminal to travel cross country.");
								walkerSeeker.traversableTags = 1091;
								walkerSeeker.graphMask = (GraphMask) 2;
							}
							// The crime risk of the origin house is reset only for ordinary
							// spawns. Crime-wave robbers pass false so their houses keep their
							// risk.
							if(resetHouseCrimeRisk && walker.OriginBuilding is House) {
								logger.LogInfo("Resetting house crime risk.");
								House fromHouse = (House)walker.OriginBuilding;
								fromHouse.GetType().GetMethod("ResetHouseCrimeRisk",BindingFlags.Instance | BindingFlags.NonPublic).Invoke(fromHouse,new object[]{});
							}
						}
					}.SetDestinationSpawnPoint(destination), (abPath)=> {
						if(canGoCrossCountry)
							abPath.enabledTags |= 1;
					});
				}
			}
		}
		
		/// <summary>
		/// Builds and displays a popup for an event, using the game's private helpers, which are
		/// patched above, for the city suffix, base key and parameters. Troop requests and their
		/// victory or defeat carriers get fullscreen battle keys chosen by resolution. Other events
		/// get title and body keys made from base key, suffix and resolution.
		/// </summary>
		private static void CreatePopupContentForEventImpl(EventManager __instance, ScriptedEvent currEvent, bool incrementEventMonth)
		{
			LevelMap level = GlobalAccessor.Level;
			// Reflection writes the related-city out value back into locArgValues[1], which is
			// where connectedCity is read from below.
			object[] locArgValues = new object[] {currEvent, null};
			// Infers "_City" or "_Pharaoh"
			string cityCtxLocKey = (string) __instance.GetType().GetMethod("GetCityDataAndSuffixLocalizationKey",
				BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, locArgValues);
			WorldMapCityState connectedCity = (WorldMapCityState)locArgValues[1];
			// Normally base key for translation
			string eventLocalizationBaseKeyPrefix = (string) __instance.GetType().GetMethod("GetEventLocalizationBaseKey",
				BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] {currEvent});
			Dictionary<string, string> localeParams = (Dictionary<string, string>) __instance.GetType().GetMethod("ReadLocaParametersFromEvent",
				BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] {currEvent, level, false});
			string notifTitleBaseLocKey = string.Empty;
			string notifBodyBaseLocKey = string.Empty;
			string notifReasonBaseLocKey = string.Empty;
			List<string> notifReasonFormatParams = new List<string>();
			SourceType notifSourceType = SourceType.None;
			bool showFullscreen = false;
			if(currEvent.Type == ScriptedEventType.EgyptianTroopsRequest) {
				// Random.Range(0,3) returns 0 to 2, so the reason phrase variant is 1 to 3.
				int reasonVariant = 1 + UnityEngine.Random.Range(0,3);
				showFullscreen = true;
				// connectedCity comes from the suffix lookup and is null when the city id is
				// unknown; such a city counts as not incorporated.
				if(connectedCity?.Status == CityStatus.Incorporated) {
					// An incorporated city gets DistantBattleWon for the General, WarningIssued or
					// Accepted resolutions, and DistantBattleLost for Refused or Forfeited. Any
					// other resolution leaves all keys empty.
					if(currEvent.Resolution == ScriptedEventResolution.General || currEvent.Resolution == ScriptedEventResolution.WarningIssued || currEvent.Resolution == ScriptedEventResolution.Accepted) {
						notifTitleBaseLocKey = "Events/#DistantBattleWon_Title";
						notifBodyBaseLocKey = "Events/#DistantBattleWon_Content";
						notifReasonBaseLocKey = $"Events/#DistantBattleWon_ReasonPhrase_{reasonVariant}";
						notifSourceType = SourceType.KingdomRatingIncreased;
					} else if(currEvent.Resolution == ScriptedEventResolution.Refused || currEvent.Resolution == ScriptedEventResolution.Forfeited) {
						notifTitleBaseLocKey = "Events/#DistantBattleLost_Title";
						notifBodyBaseLocKey = "Events/#DistantBattleLost_Content";
						notifReasonBaseLocKey = $"Events/#DistantBattleLost_ReasonPhrase_{reasonVariant}";
						notifSourceType = SourceType.KingdomRatingDecreased;
					}
				} else {
					if(currEvent.Resolution == ScriptedEventResolution.General || currEvent.Resolution == ScriptedEventResolution.WarningIssued || currEvent.Resolution == ScriptedEventResolution.Accepted) {
						notifTitleBaseLocKey = "Events/#EgyptianCitySaved_Title";
						notifBodyBaseLocKey = "Events/#EgyptianCitySaved_Content";
						notifReasonBaseLocKey = $"Events/#EgyptianCitySaved_ReasonPhrase_{reasonVariant}";
						notifSourceType = SourceType.KingdomRatingIncreased;
					} else if(currEvent.Resolution == ScriptedEventResolution.Refused || currEvent.Resolution == ScriptedEventResolution.Forfeited) {
						notifTitleBaseLocKey = "Events/#DistantBattleLost_Title";
						notifBodyBaseLocKey = "Events/#DistantBattleLost_Content";
						notifReasonBaseLocKey = $"Events/#DistantBattleLost_ReasonPhrase_{reasonVariant}";
						notifSourceType = SourceType.KingdomRatingDecreased;
					}
				}
				// The waiting-month threshold fills {0} in the reason phrase.
				notifReasonFormatParams.Add(currEvent.WaitingMonthThreshold.ToString());
			} else if(currEvent.Type == ScriptedEventType.EgyptianTroopsRequestVictory || currEvent.Type == ScriptedEventType.EgyptianTroopsRequestDefeat) {
				logger.LogInfo($"City: {currEvent.RelatedCityId}");
				// Victory or defeat
				int reasonVariant = 1 + UnityEngine.Random.Range(0,3);
				showFullscreen = true;
				if(currEvent.Resolution == ScriptedEventResolution.Refused || currEvent.Resolution == ScriptedEventResolution.Forfeited) {
					notifTitleBaseLocKey = "Events/#DistantBattleLost_Title";
					notifBodyBaseLocKey = "Events/#DistantBattleLost_Content";
					notifReasonBaseLocKey = $"Events/#DistantBattleLost_ReasonPhrase_{reasonVariant}";
					notifSourceType = SourceType.KingdomRatingDecreased;
				} else if (currEvent.Resolution == ScriptedEventResolution.General || currEvent.Resolution == ScriptedEventResolution.WarningIssued || currEvent.Resolution == ScriptedEventResolution.Accepted) {
					// A win in a General or None city uses EgyptianCitySaved keys, and any other
					// reason uses DistantBattleWon. Every loss uses DistantBattleLost.
					string originKeyPrefix = (currEvent.Reason == EventReason.General || currEvent.Reason == EventReason.None) ? "EgyptianCitySaved" : "DistantBattleWon";
					notifTitleBaseLocKey = $"Events/#{originKeyPrefix}_Title";
					notifBodyBaseLocKey = $"Events/#{originKeyPrefix}_Content";
					notifReasonBaseLocKey = $"Events/#{originKeyPrefix}_ReasonPhrase_{reasonVariant}";
					notifSourceType = SourceType.KingdomRatingIncreased;
				}
			} else {
				// Normal translations based on event
				string eventLocalizationBaseKey = $"{eventLocalizationBaseKeyPrefix}{cityCtxLocKey}";
				string eventLocalizationTitleSuffix = "Title";
				string eventLocalizationMsgSuffix = "Content";
				string eventQuantityNegativeLocale = currEvent.GoodRequested == Good.Gold ? "Cash" : string.Empty;
				if (currEvent.Resolution == ScriptedEventResolution.Accepted) { eventLocalizationMsgSuffix = $"{eventQuantityNegativeLocale}Accepted"; }
				else if (currEvent.Resolution == ScriptedEventResolution.Postponed) {eventLocalizationMsgSuffix = "Postponed";}
				else if (currEvent.Resolution == ScriptedEventResolution.Refused) {eventLocalizationMsgSuffix = "Refused";}
				notifTitleBaseLocKey = $"Events/#{eventLocalizationBaseKey}_{eventLocalizationTitleSuffix}";
				notifBodyBaseLocKey = $"Events/#{eventLocalizationBaseKey}_{eventLocalizationMsgSuffix}";
			}
			// The amount fills {0} and the waiting threshold {1}. For individual-unit goods the
			// amount is divided by 100.
			string eventAmount = Merchandise.IsIndividualUnit(currEvent.GoodRequested)
				? $"{currEvent.Amount/100}"
				: $"{currEvent.Amount}";
			List<string> formatParams = new List<string>{eventAmount, currEvent.WaitingMonthThreshold.ToString()};
			NotificationContext notificationContext = new NotificationContext {
				AsPopup = true,
				SourceType=notifSourceType,
				ShowFullscreen = showFullscreen,
				Title=notifTitleBaseLocKey,
				NotificationLocale=notifBodyBaseLocKey,
				FormatParams=formatParams,
				LocaleParams=localeParams,
				ReasonLocale=notifReasonBaseLocKey,
				ReasonFormatParams=notifReasonFormatParams,
				ReasonLocaleParams=localeParams,
				EventInstanceId=currEvent.InstanceId
			};
			// Only the victory and defeat branches of TriggerEventPatch pass true, which dates the
			// popup to next month.
			if(incrementEventMonth) IncrementTriggerTimelineByOneMonth(notificationContext);
			// A troop request linked to victory or defeat template events shows no popup of its
			// own, because those events show one when they trigger.
			if(!(currEvent.Type == ScriptedEventType.EgyptianTroopsRequest && HasConnectedVictoryDefeatEvents(currEvent)))
				UIManager.Instance.DisplayNotification(notificationContext);
		}
		
		/// <summary>
		/// Dates the context one month after the current game month, not after the context's own
		/// date. December moves to January of the next year.
		/// </summary>
		private static void IncrementTriggerTimelineByOneMonth(NotificationContext ctx) {
			ctx.TriggerYear = TimeManager.Instance.CurrentYear;
			ctx.TriggerMonth = (Month)(TimeManager.Instance.CurrentMonth+1);
			if (ctx.TriggerMonth > Month.December) {
				ctx.TriggerYear += 1;
				ctx.TriggerMonth = Month.January;
			}
		}
		
		/// <summary>
		/// Takes the last instantiated event that has a resolution and whose InstanceId equals
		/// currEvent.FromEventInstanceId. If that match has a different type, the result is null,
		/// even when an earlier match has the right type.
		/// </summary>
		private static ScriptedEvent FindLastConnectedEvent(ScriptedEvent currEvent, ScriptedEventType type) {
			ScriptedEvent connectedEvent = GlobalAccessor.Level.InstantiatedEvents.LastOrDefault(s => s.Resolution != ScriptedEventResolution.None && s.InstanceId == currEvent.FromEventInstanceId && s.InstanceId != ScriptedEvent.s_InvalidId);
			if(connectedEvent == null || connectedEvent.Type != type) return null;
			return connectedEvent;
		}
		private static ScriptedEvent FindConnectedRequestEvent(ScriptedEvent currEvent) {
			return FindLastConnectedEvent(currEvent, ScriptedEventType.Request);
		}

		/// <summary>
		/// Runs after an event is prepared and reads several event fields in a different role. For
		/// a festival request, MilitaryArmyMax chooses the deity. For requests and gift requests,
		/// the warship min and max choose the related city. It also sets the gift retry counter and
		/// puts floors under waiting thresholds and delays.
		/// </summary>
		[HarmonyPatch(typeof(ScriptedEvent),"Prepare")]
		[HarmonyPostfix]
		private static void PreparePostfix(ScriptedEvent __instance) {
			// Religious festival deity handling
			if(__instance.Type == ScriptedEventType.Request && __instance.Reason == EventReason.Festival) {
				// The value is clamped to 0 to 4 before the cast, and it also sets the private
				// LastDeity.
				int deity = Mathf.Clamp(__instance.MilitaryArmyMax,0,4);
				__instance.FestivalDeity = (DeityName) deity;
				__instance.GetType().GetMethod("set_LastDeity",BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance,new object[]{__instance.FestivalDeity});
				logger.LogInfo($"Passed value: {__instance.MilitaryArmyMax}, God festival event deity: {__instance.FestivalDeity}");
			}
			// Select related city for events that would have empty city name otherwise
			if(__instance.Type == ScriptedEventType.Request || __instance.Type == ScriptedEventType.GiftRequest) {
				if(__instance.MilitaryWarshipMin > 0 && __instance.MilitaryWarshipMax >= __instance.MilitaryWarshipMin) {
					List<int> validCityIds = GlobalAccessor.Level.MapCityStates.Values.Where(c=>c.Enabled && c.Status != CityStatus.Inactive).Select(c=>c.CityId).ToList();
					validCityIds.Sort();
					// MilitaryWarshipMin and Max are a 1-based range into the sorted ids of
					// enabled, active cities. With Min 2, Max 5 and ids [4,7,9], the range is
					// indices 1 to 2, so city 7 or 9 is chosen.
					int clampedMinIndex = __instance.MilitaryWarshipMin - 1;
					int clampedMaxIndex = Mathf.Min(__instance.MilitaryWarshipMax,validCityIds.Count);
					int randIndex = UnityEngine.Random.Range(clampedMinIndex,clampedMaxIndex);
					logger.LogInfo($"Valid city IDs: {String.Join(", ",validCityIds)}, min: {__instance.MilitaryWarshipMin}, max: {__instance.MilitaryWarshipMax}, random: {randIndex}");
					if(validCityIds.Count > 0) {
						__instance.RelatedCityId = validCityIds[randIndex];
						logger.LogInfo($"Selected city ID: {__instance.RelatedCityId}");
					}
				}
			}
			if(__instance.Type == ScriptedEventType.GiftRequest) {
				// MilitaryArmyMin serves as the gift request's retry counter.
				// ProcessPostponedPostfix and StartDeserializationFromPostfix read it.
				__instance.MilitaryArmyMin = 2;
			}

			// Ensure time limit is adjusted correctly for request events without a reset to ensure that when request events are late, the time limit isn't reset
			if(__instance.Type == ScriptedEventType.Request) {
				ScriptedEvent templateEvent = GlobalAccessor.Level.TemplateEvents.FirstOrDefault(e=>e.EventId == __instance.EventId);
				if(templateEvent != null) {
					logger.LogInfo($"Resetting waiting month threshold for request event: {__instance.EventId} from template event.");
					// The threshold is taken from the template, with a floor of 2. When the
					// lateness flag is on, UpdateLateStatusPatch later raises it to 24 for
					// requests that are not late.
					__instance.WaitingMonthThreshold = Mathf.Max(2,templateEvent.WaitingMonthThreshold);
				}
			}

			// Ensure timeout length
			if(__instance.Type == ScriptedEventType.EgyptianTroopsRequest && __instance.WaitingMonthThreshold <= 1) {
				logger.LogWarning($"Troop request event {__instance.EventId} has 0 waiting month threshold. Setting it to 2.");
				__instance.WaitingMonthThreshold = 2;
			}
			
			// Don't let invasion event be initialized with 0 delay because you won't see the event until the next timeline
			if(__instance.Type == ScriptedEventType.Invasion || __instance.Type == ScriptedEventType.MilitaryAttack) {
				if(__instance.InvasionDelay <= 0) {
					logger.LogWarning($"Invasion event {__instance.EventId} has 0 delay. Setting it to 1.");
					__instance.InvasionDelay = 1;
				}
			}
			
			// Ensure that triggered events that don't have historical events for the same year due to missing the current month don't have 0 delay
			if(__instance.Frequency == EventFrequency.OnTrigger && __instance.Delay <= 0) {
				logger.LogWarning($"Triggered event {__instance.EventId} has 0 delay. Setting it to 1.");
				__instance.Delay = 1;
			}
		}
		
		[HarmonyPatch(typeof(MapEditor),"OpenEventDetailPanel")]
		[HarmonyPostfix]
		private static void OpenEventDetailPanelPatch(ScriptedEvent scriptedEvent) {
			GameObject eventTypeTitleGO = GameObject.Find("Canvas/Panel_EventDetail/Bkg/GlobalParams/EventTypePart/EventTypeTitle");
			if(eventTypeTitleGO != null) {
				TextMeshProUGUI eventDetailTitle = eventTypeTitleGO.GetComponent<TextMeshProUGUI>();
				string eventTypeTitle = LocalizationManager.GetTranslation("MapEditor/#Event_Type",true,0,true,false,null,null,true);
				eventDetailTitle.text = $"[{scriptedEvent.EventId}] {eventTypeTitle}";
			}
			// Reposition and resize event detail panel for more room for additional map editor events
			GameObject eventDetailPanelGO = GameObject.Find("Canvas/Panel_EventDetail");
			if(eventDetailPanelGO != null) {
				eventDetailPanelGO.transform.localScale = new Vector3(.81f,.81f,1f);
				eventDetailPanelGO.transform.localPosition = new Vector3(0f,99f,0);
			}
		}
		
		/// <summary>
		/// Copies the festival god from LocaleParams into ReasonLocaleParams. This has no effect
		/// when both point at the same dictionary.
		/// </summary>
		private static void FixGodNamesInNotification(NotificationContext context) {
			if (context.LocaleParams != null && context.ReasonLocaleParams != null && context.LocaleParams.ContainsKey("god")) {
				logger.LogInfo("God festival deity: "+context.LocaleParams["god"]);
				context.ReasonLocaleParams["god"] = context.LocaleParams["god"];
			}
		}

		private static ScriptedEvent FindConnectedGiftEvent(ScriptedEvent currEvent) { return FindLastConnectedEvent(currEvent,ScriptedEventType.GiftRequest); }
		
		/// <summary>
		/// Runs a sequence of key rewrites in order, and later steps can overwrite earlier ones.
		/// First the notification suffixes are adjusted, then festival gods are copied and invasion
		/// reasons fixed. After that come the reason phrases for events chained from a victory,
		/// defeat or troop request, then from an invasion, then from a gift. When several chains
		/// apply, the gift one is written last and wins.
		/// </summary>
		private static void PrepareContextLocalizationPostfixImpl(EventManager __instance, ScriptedEvent currEvent, NotificationContext ctx) {
			if( (currEvent.Type == ScriptedEventType.Request || currEvent.Type == ScriptedEventType.EgyptianTroopsRequest) 
				&& currEvent.MonthsElapsed <= 0 && !currEvent.IsLate) {
				string locale = ctx.NotificationLocale;
				
				foreach(string suffix in notificationLocaleReplaceSuffixes) {
					if(locale.EndsWith(suffix)) {
						// On the first showing, for example "X_Warning" becomes "X_Announcement".
						ctx.NotificationLocale = locale.Replace(suffix,$"_Announcement");
						break;
					}
				}
			}
			
			if( currEvent.Type == ScriptedEventType.EgyptianTroopsRequest
				&& currEvent.MonthsElapsed > 0 && currEvent.TimeRemaining == 1) {
				// A troop request that has been reminded and has one month left shows its last
				// reminder.
				ctx.NotificationLocale = ctx.NotificationLocale.Replace("_Announcement","_LastReminder");
			}
			
			if( (currEvent.Type == ScriptedEventType.Invasion || currEvent.Type == ScriptedEventType.MilitaryAttack)  
				&& currEvent.MonthsElapsed <= 0 && currEvent.TimeRemaining <= 1) {
				// An invasion or attack with no months elapsed and at most one remaining shows its
				// last alert.
				ctx.NotificationLocale = ctx.NotificationLocale.Replace("_Announcement","_LastAlert");
			}
			
			if( currEvent.Type == ScriptedEventType.GiftRequest 
				&& currEvent.Resolution == ScriptedEventResolution.Postponed  
				&& currEvent.GoodRequested != Good.Gold && ctx.NotificationLocale.EndsWith("_LastChance")
				&& CommerceManager.Instance.GetTotalFreeSpaceGood(currEvent.GoodRequested) >= currEvent.Amount) {
				// A postponed non-gold gift in its last-chance state becomes "_Granted" once
				// storage has free room for the full amount.
				ctx.NotificationLocale = ctx.NotificationLocale.Replace("_LastChance","_Granted");
			}
			
			if(currEvent.Type == ScriptedEventType.Request && currEvent.Reason == EventReason.Festival) {
				logger.LogInfo($"God festival event triggered. Deity: {currEvent.FestivalDeity}");
				FixGodNamesInNotification(ctx);
			}
			
			if(currEvent.Type == ScriptedEventType.Invasion && currEvent.Reason > EventReason.Festival) {
				string armyType = GetInvasionArmyType(currEvent);
				if(ctx.ReasonLocale != null && ctx.ReasonLocale.StartsWith("Events/#Invasion")) {
					// There's no reason translations prefixed with ChainedEvents for this invasion, so ensure the chain target event processor
					// uses the proper localization keys with random choice between the two vairants
					if (armyType == "EgyptianArmy" || armyType == "PharaohArmy") {
						logger.LogInfo("Current invasion reason locale: "+ctx.ReasonLocale);
						// Random.Range(1,3) on ints gives 1 or 2, one for each of the two
						// NoReasonPhrase variants.
						string variant = UnityEngine.Random.Range(1,3).ToString();
						ctx.ReasonLocale = $"Events/#Invasion_{armyType}_NoReasonPhrase_{variant}";
						logger.LogInfo("Reset invasion reason locale: "+ctx.ReasonLocale);
					}
				}
			}
			
			// Check for and fix non-matching translations of egyptian city cities and non-matching translations on victory/defeat chained events
			ScriptedEvent chainedVictoryDefeatEvent = FindConnectedVictoryDefeatEvent(currEvent);
			// Ensure request-related chained event content is displayed properly on victory/defeat events
			chainedVictoryDefeatEvent = chainedVictoryDefeatEvent == null ? FindConnectedTroopRequestEvent(currEvent) : chainedVictoryDefeatEvent;
			if (chainedVictoryDefeatEvent != null) {
				string locJustification = (string)__instance.GetType().GetMethod("GetEventLocalizationBaseKey",
					BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] {chainedVictoryDefeatEvent});
				// The base key gets the resolution appended unless it is EgyptianCitySaved, so a
				// refused distant battle becomes "DistantBattleRefused".
				locJustification = locJustification + (locJustification == "EgyptianCitySaved" ? "" : chainedVictoryDefeatEvent.Resolution.ToString());
				object[] param = new object[] {chainedVictoryDefeatEvent, null};
				string chainedEventQuantifier = (string)__instance.GetType().GetMethod("GetCityDataAndSuffixLocalizationKey",
					BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, param);
				// Use a random variant for victory/defeat reason
				int variant = 1 + UnityEngine.Random.Range(1,3);
				string originKeyPrefix = "EgyptianCitySaved" + chainedVictoryDefeatEvent.Resolution.ToString();
				// Any "EgyptianCitySaved<Resolution>" in the current reason becomes plain
				// "EgyptianCitySaved", and an EgyptianCitySaved reason has its _Pharaoh and _City
				// suffixes removed.
				if(ctx.ReasonLocale.Contains(originKeyPrefix)) {
					logger.LogInfo($"Reason phrase {ctx.ReasonLocale} has EgyptianCitySaved with resolution. Correcting it.");
					ctx.ReasonLocale = ctx.ReasonLocale.Replace(originKeyPrefix,"EgyptianCitySaved");
				}
				if(ctx.ReasonLocale.Contains("EgyptianCitySaved_Pharaoh") || ctx.ReasonLocale.Contains("EgyptianCitySaved_City")) {
					logger.LogInfo($"Reason phrase {ctx.ReasonLocale} has EgyptianCitySaved with Pharaoh or City. Correcting it.");
					ctx.ReasonLocale = ctx.ReasonLocale.Replace("_Pharaoh","").Replace("_City","");
				}
				string startingReason = ctx.ReasonLocale;
				string reasonPhrasePrefix = $"Events/ChainedEvents/#{locJustification}{chainedEventQuantifier}_ReasonPhrase_";
				string chainTargetReasonPhrase = $"{reasonPhrasePrefix}{variant}";
				logger.LogInfo($"Setting reason phrase from chained event: current reason: {startingReason}, new reason: {chainTargetReasonPhrase}");
				// A key counts as translated when GetTranslation returns something other than the
				// key itself.
				bool isStartingReasonTranslated = startingReason != LocalizationManager.GetTranslation(startingReason,true,0,true,false,null,null,true);
				// An existing translated ChainedEvents reason is kept. Otherwise the new key is
				// used if it translates. If it doesn't, the old reason stays if it translates, and
				// the reason is empty if it doesn't.
				if(startingReason.StartsWith("Events/ChainedEvents") && isStartingReasonTranslated) {
					logger.LogInfo("Reason phrase already set for chained event, so not changing.");
				} else if(chainTargetReasonPhrase != LocalizationManager.GetTranslation(chainTargetReasonPhrase,true,0,true,false,null,null,true)) {
					logger.LogInfo($"Using new reason phrase for chained event: {chainTargetReasonPhrase}");
					ctx.ReasonLocale = chainTargetReasonPhrase;
				} else {
					logger.LogError($"New reason phrase not found for chained event: {chainTargetReasonPhrase}");
					ctx.ReasonLocale = isStartingReasonTranslated ? startingReason : string.Empty;
				}
			}
			// Check for and fix non-matching translations of invaders for chained events
			ScriptedEvent chainedInvasionEvent = FindConnectedInvasionEvent(currEvent);
			if (chainedInvasionEvent != null) {
				string chainedInvasionArmyLocale = GetInvasionArmyLocaleKey(chainedInvasionEvent,__instance,GlobalAccessor.Level);
				
				// Add  the correct "a_foreign_army" to the locale params for the message so it's easier to look it up when calling ApplyLocalizationParams in NotificationFullscreenDisplay.Setup
				Dictionary<string, string> localeParams = ctx.ReasonLocaleParams != null ? ctx.ReasonLocaleParams : new Dictionary<string, string>();
				// OverseerInfoWindow.Setup and HelpMessageWindow.Setup does a null check, so this can be overridden from localeParams without an exception
				// When ChainedEvents are used with clauses that use {A_foreign_army} for Invasion events instead of {a_foreign_army}, the incorrect translation is given
				// since this placeholder key is always preset, so this has to be overridden.
				localeParams["a_foreign_army"] = chainedInvasionArmyLocale;
				ctx.ReasonLocaleParams = localeParams;
				
				// The variant follows the invasion chain lists: 1 for the positive list, 3 for the
				// negative list, 2 otherwise. A Bedouin invader then overrides the army key,
				// giving for example "Events/ChainedEvents/#Invasion_Bedouin_ReasonPhrase_3".
				int reasonVariant = 2;
				if(invasionChainPositiveEvents.Contains(currEvent.Type)) reasonVariant = 1;
				else if(invasionChainNegativeEvents.Contains(currEvent.Type)) reasonVariant = 3;
				
				string invasionReasonTypeKey = chainedInvasionArmyLocale == "Names/Army/Egyptians" ? "EgyptianArmy"
										: (chainedInvasionArmyLocale == "Names/Army/Pharaoh" ? "PharaohArmy" : "ForeignArmy");
				// Use at least one dedicated translation for bedouins
				invasionReasonTypeKey = chainedInvasionEvent.IsBedouin ? "Bedouin" : invasionReasonTypeKey;
				string chainedInvasionLocaleKeyPrefix = $"Events/ChainedEvents/#Invasion_{invasionReasonTypeKey}_ReasonPhrase_{reasonVariant}";
				// For event:appreciation, overrides to use a dedicated reason phrase with 'Invasion_City' for every type of army
				if(currEvent.Type == ScriptedEventType.GiftGeneralRequestPositive) chainedInvasionLocaleKeyPrefix = $"Events/ChainedEvents/#Invasion_City_Appreciation";
				else if(currEvent.Type == ScriptedEventType.GiftRequest) chainedInvasionLocaleKeyPrefix = $"Events/ChainedEvents/#Invasion_{currEvent.Origin}_Appreciation";
				logger.LogInfo($"Setting reason phrase for chained event from invasion: {chainedInvasionLocaleKeyPrefix}, currEventType: {currEvent.Type}");
				ctx.ReasonLocale = chainedInvasionLocaleKeyPrefix;
			}
			// Check for and fix non-matching translations of goods/cities for chained events
			ScriptedEvent chainedGiftEvent = FindConnectedGiftEvent(currEvent);
			if (chainedGiftEvent != null) {
				ScriptedEventResolution chainedEventResolution = chainedGiftEvent.Resolution;
				string resolution = string.Empty;
				// Accepted and General both count as Accepted. Postponed, None and WarningIssued
				// produce no chained gift reason.
				if(chainedEventResolution == ScriptedEventResolution.Accepted || chainedEventResolution == ScriptedEventResolution.General) resolution = "Accepted";
				else if(chainedEventResolution == ScriptedEventResolution.Refused) resolution = "Refused";
				else if(chainedEventResolution == ScriptedEventResolution.Forfeited) resolution = "Forfeited";
				
				if(!String.IsNullOrEmpty(resolution)) {
					int reasonVariant = 2;
					List<ScriptedEventType> positiveEvents = resolution == "Accepted" ? giftChainPositiveEvents : giftChainNegativeEvents;
					List<ScriptedEventType> negativeEvents = resolution == "Accepted" ? giftChainNegativeEvents : giftChainPositiveEvents;
				
					// For example, a refused gift followed by GiftAppreciationNegative finds that
					// type in the swapped positive list and gives
					// "Events/ChainedEvents/#GiftRefused_ReasonPhrase_1".
					if(positiveEvents.Contains(currEvent.Type)) reasonVariant = 1;
					else if(negativeEvents.Contains(currEvent.Type)) reasonVariant = 3;
				
					string chainedGiftLocaleKeyPrefix = $"Events/ChainedEvents/#Gift{resolution}_ReasonPhrase_{reasonVariant}";
					logger.LogInfo($"Setting reason phrase for chained event from gift event: {chainedGiftLocaleKeyPrefix}");
					ctx.ReasonLocale = chainedGiftLocaleKeyPrefix;
					WorldMapCityState connectedCity;
					GlobalAccessor.Level.MapCityStates.TryGetValue(chainedGiftEvent.RelatedCityId,out connectedCity);
					Dictionary<string, string> localeParams = ctx.ReasonLocaleParams != null ? ctx.ReasonLocaleParams : new Dictionary<string, string>();
					localeParams["resource"] = chainedGiftEvent.GoodRequested == Good.Gold ? "Names/#Deben" :$"Names/#{chainedGiftEvent.GoodRequested}";
					localeParams["city_name"] = connectedCity != null ? connectedCity.CityTermName : string.Empty;
					ctx.ReasonLocaleParams = localeParams;
					// The raw gift amount fills {0} here, without the division by 100 used
					// elsewhere.
					ctx.ReasonFormatParams = new List<string> { chainedGiftEvent.Amount.ToString() };
				}
			}
		}
		
		[HarmonyPatch(typeof(MapEditor),"PushModalPanel")]
		[HarmonyPrefix]
		private static bool PushModalPanelPatch(GameObject panel) {
			// Suppress the statue building validation popup
			bool ret = true;
			// Any modal whose PopUpValidation description text contains "Buildings/#Statue" is not
			// pushed. All other panels pass through.
			PopUpValidation popupValidation = panel != null ? panel.GetComponent<PopUpValidation>() : null;
			if(popupValidation != null && popupValidation.Description != null && popupValidation.Description.text != null && popupValidation.Description.text.Contains("Buildings/#Statue")) {
				logger.LogInfo("Statue building validation popup detected, so not showing.");
				ret = false;
			}
			return ret;
		}
		
		[HarmonyPatch(typeof(LevelManager),"KingdomRoadIntegrityResult")]
		[HarmonyPrefix]
		private static bool KingdomRoadIntegrityResultPatch(Pathfinding.Path p) {
			// Replaces the game's handler in every case. An empty vectorPath raises an obstruction
			// notification at the cell of the last node found, or CellCoord.Invalid when none was
			// found. A non-empty path does nothing.
			logger.LogInfo($"Kingdom road integrity result patch. Path count: {p.vectorPath.Count}");
			if(p.vectorPath.Count == 0) {
				CellCoord breakagePoint = p.path.Count > 0 ? ((Vector3)p.path.Last().position).ToCellCoord() : CellCoord.Invalid;
				UIManager.Instance.DisplayNotification(new NotificationContext{
					Title = "Events/#Notif_KingdomRoadObstructed_Title",
					NotificationLocale = "Events/#Notif_KingdomRoadObstructed_Content",
					Type = NotificationType.Error,
					TargetCoordinates = breakagePoint,
					ShowFullscreen = false,
					SourceType = SourceType.KingdomRoadBroken
				});
			}
			return false;
		}
		
		[HarmonyPatch(typeof(LevelMap),"ProcessBuildingDeserialization")]
		[HarmonyFinalizer]
		private static Exception ProcessBuildingDeserializationFinalizer(Exception __exception) {
			// The exception is logged with its stack trace. Returning null tells Harmony not to
			// rethrow it, so it never reaches the caller.
			if(__exception != null) {
				logger.LogError("Error processing building deserialization: " + __exception.Message);
				logger.LogError(__exception.StackTrace);
			}
			return null;
		}

		[HarmonyPatch(typeof(EventManager),"ReadLocaParametersFromEvent")]
		[HarmonyPostfix]
		private static void ReadLocaParametersFromEventPostfix(Dictionary<string,string> __result, ScriptedEvent source, LevelMap level, bool isPrevEvent)
		{
			// Runs after the game builds the parameters. For army reasons it replaces
			// a_foreign_army, the same way GetInvasionArmyLocaleKey does, and the two mappings
			// must stay in step. The logging indexer expects the game to have already set the key.
			if(source.Type == ScriptedEventType.Invasion || source.Type == ScriptedEventType.MilitaryAttack) {
				if(source.Reason > EventReason.Festival) {
					logger.LogInfo($"LocaleParams: Setting army type for event: {source.Type}, reason: {source.Reason}, isBedouin: {source.IsBedouin}");
					logger.LogInfo("Previous army type: "+__result["a_foreign_army"]);
					string armyType = source.Reason == EventReason.Invasion ? "Names/Army/Egyptians" : (source.Reason == EventReason.InvasionHighNavy ? "Names/Army/Pharaoh" : $"Names/Army/{level.PharaohEnemy}");
					armyType = source.IsBedouin ? "Names/#ArmyBedouin" : armyType;
					__result["a_foreign_army"] = armyType;
					logger.LogInfo("New army type: "+__result["a_foreign_army"]);
				}
			}
		}
		
		[HarmonyPatch(typeof(ScriptedEvent),"BattleExecution")]
		[HarmonyPrefix]
		private static bool BattleExecutionPatch(ScriptedEvent __instance, BattleManager battleManager) {
			// Override to ensure the correct army style and name of invaders
			bool ret = true;
			// For army reasons this replaces battle setup. The enemy is Nomads for a Bedouin
			// invasion, Egyptian for the Invasion or InvasionHighNavy reasons, and the level's
			// usual enemy otherwise.
			if(__instance.Reason > EventReason.Festival) {
				ret = false;
				logger.LogInfo($"BattleExecution: Overriding army type for event: {__instance.Type}, reason: {__instance.Reason}, isBedouin: {__instance.IsBedouin}");
				PharaohEnemy invasionEnemy = GlobalAccessor.Level.PharaohEnemy;
				if(__instance.IsBedouin) invasionEnemy = PharaohEnemy.Nomads;
				else if(__instance.Reason == EventReason.Invasion || __instance.Reason == EventReason.InvasionHighNavy) invasionEnemy = PharaohEnemy.Egyptian;
				logger.LogInfo($"Resolved enemy army: {invasionEnemy}");
				EnemyArmySetting invasionEnemySettings = EventManager.Instance.invasionSettings.invaderSettings[invasionEnemy];
				if(__instance.IsMilitaryNaval) {
					// Naval warships are rolled from Min to Max inclusive. The religion effect
					// cuts both counts to two thirds with a floor of 1, using integer division: 10
					// becomes 6 and 1 stays 1.
					setWarshipAmount.Invoke(__instance,new object[]{ UnityEngine.Random.Range(__instance.MilitaryWarshipMin, __instance.MilitaryWarshipMax + 1) });
					// Reduce troop counts when the religion effect kills enemy troops
					if(ReligionEventProcessor.KillEnemyTroop) { setWarshipAmount.Invoke(__instance,new object[] {Math.Max(1,2 * __instance.WarshipAmount / 3)}); }
				}
				if(ReligionEventProcessor.KillEnemyTroop) { setMilitaryAmount.Invoke(__instance,new object[]{Math.Max(1,2 * __instance.MilitaryAmount / 3)}); }

				battleManager.ExecuteBattle(__instance.MilitaryAmount, __instance.WarshipAmount, invasionEnemySettings, invasionEnemy, __instance.IsMilitaryNaval);
			}
			return ret;
		}
		
		private static ScriptedEvent FindConnectedInvasionEvent(ScriptedEvent currEvent) {
			// Like FindLastConnectedEvent, but it requires the Finished state instead of a
			// resolution, and it only accepts Invasion.
			ScriptedEvent invasionEvent = GlobalAccessor.Level.InstantiatedEvents.LastOrDefault(s => s.State == ScriptedEventState.Finished && s.InstanceId == currEvent.FromEventInstanceId && s.InstanceId != ScriptedEvent.s_InvalidId);
			if(invasionEvent== null || invasionEvent.Type != ScriptedEventType.Invasion) return null;
			return invasionEvent;
		}
		
		/// <summary>
		/// Returns the army fragment used in "Invasion_&lt;type&gt;" keys. Bedouin takes priority,
		/// then the two Egyptian reasons, then the level's enemy: Nomads gives Bedouin, Egyptian
		/// gives EgyptianArmy, and anything else gives ForeignArmy.
		/// </summary>
		private static string GetInvasionArmyType(ScriptedEvent ev) {
			string resolvedInvasionType = string.Empty;
			if(ev.IsBedouin) resolvedInvasionType = "Bedouin"; 
			else if(ev.Reason == EventReason.Invasion)	resolvedInvasionType = "EgyptianArmy"; 
			else if(ev.Reason == EventReason.InvasionHighNavy) resolvedInvasionType = "PharaohArmy"; 
			else resolvedInvasionType = (GlobalAccessor.Level.PharaohEnemy == PharaohEnemy.Nomads ? "Bedouin" : (GlobalAccessor.Level.PharaohEnemy == PharaohEnemy.Egyptian ? "EgyptianArmy" :"ForeignArmy"));
			return resolvedInvasionType;
		}

		[HarmonyPatch(typeof(ScriptedEvent),"ProcessPostponed")]
		[HarmonyPostfix]
		private static void ProcessPostponedPostfix(ScriptedEvent __instance) {
			// Works with ProcessPostponedPatch. The counter starts at 2, so the first postponement
			// clears the resolution back to None and drops the counter to 1. A second postponement
			// keeps the Postponed resolution.
			if(__instance.Type == ScriptedEventType.GiftRequest) {
				if(__instance.MilitaryArmyMin >= 2) {
					__instance.Resolution = ScriptedEventResolution.None;
					__instance.MilitaryArmyMin = 1;
				}
			}
		}
		
		[HarmonyPatch(typeof(ScriptedEvent),"ProcessRefusal")]
		[HarmonyPrefix]
		private static bool ProcessRefusalPatch(ScriptedEvent __instance, bool fromSystem) {
			bool ret = true;
			// For gift requests only. A system refusal (timeout) marks the gift Forfeited and
			// starts the LateEventId chain. A player refusal marks it Refused, shows the popup and
			// starts the RefuseEventId chain. The gift's own InstanceId is passed on, so chained
			// events can find it through FromEventInstanceId.
			if(__instance.Type == ScriptedEventType.GiftRequest) {
				ret = false;
				if (fromSystem) {
					logger.LogInfo("Gift event forfeited. Marking as lost and triggering defeat event if present.");
					__instance.Resolution = ScriptedEventResolution.Forfeited;
					triggerEventPrivateMethod.Invoke(__instance,new object[]{__instance.LateEventId,__instance.InstanceId,fromSystem});
				} else {
					logger.LogInfo("Gift event refused. Triggering refuse event if present.");
					__instance.Resolution = ScriptedEventResolution.Refused;
					EventManager.Instance.CreatePopupContentForEvent(__instance);
					triggerEventPrivateMethod.Invoke(__instance,new object[]{__instance.RefuseEventId,__instance.InstanceId,fromSystem});
				}
			}
			return ret;
		}
		
		[HarmonyPatch(typeof(MapEditor),"OnDropdownEventTypeValueChangedCallback")]
		[HarmonyPostfix]
		private static void OnDropdownEventTypeValueChangedCallbackPatch(
			TMP_Dropdown ____eventTypeDropdown,
			List<ScriptedEventType> ____validTypes,
			GameObject ____triggerDelayPart,
			GameObject ____targetCityPart,
			TMP_Dropdown ____targetCityDropdown,
			GameObject ____hasManyGoodsPart,
			GameObject ____amountPart,
			GameObject ____citiesPart,
			GameObject ____reasonPart,
			TMP_Dropdown ____reasonDropdown,
			GameObject ____fromCityPart,
			TMP_Dropdown ____fromCityDropdown,
			GameObject ____armyParams,
			GameObject ____onLatenessLink) {

			// The index lines up with ____validTypes because AwakeUIEventDetailPatch filled both
			// from the same list. The sections below are only switched on; the game's callback has
			// already run.
			ScriptedEventType currentEventType = ____validTypes[____eventTypeDropdown.value];
			if (currentEventType == ScriptedEventType.Invasion) {
				____triggerDelayPart.SetActive(true);
				____reasonPart.SetActive(true);
				____reasonDropdown.interactable = true;
			} else if(currentEventType == ScriptedEventType.GiftAppreciationPositive || currentEventType == ScriptedEventType.GiftAppreciationNegative) {
				____hasManyGoodsPart.SetActive(true);
			} else if (currentEventType == ScriptedEventType.CrimeWave) {
				____amountPart.SetActive(true);
			} else if(currentEventType == ScriptedEventType.EgyptianTroopsRequestVictory || currentEventType == ScriptedEventType.EgyptianTroopsRequestDefeat) {
				____citiesPart.SetActive(true);
				____reasonPart.SetActive(true);
				____reasonDropdown.interactable = true;
				____targetCityPart.SetActive(true);
				____fromCityPart.SetActive(true);
				____fromCityDropdown.interactable = true;
				____triggerDelayPart.SetActive(true);
			} else if(currentEventType == ScriptedEventType.Request || currentEventType == ScriptedEventType.GiftRequest) { ____armyParams.SetActive(true); }
			if(currentEventType == ScriptedEventType.GiftRequest) ____onLatenessLink.gameObject.SetActive(true);
			
			List<string> eventReasonStrings = new List<string> {
				"MapEditor/#Reason_General",
				"MapEditor/#Reason_GodFestival",
				"MapEditor/#Reason_Famine",
				"MapEditor/#Reason_ConstructionProject",
				"MapEditor/#Reason_Threat"
			};
			// Troop-request types get two reasons and invasions get five plain labels. Every other
			// type gets the general list of five reason terms.
			switch (currentEventType) {
				case ScriptedEventType.EgyptianTroopsRequestVictory:
				case ScriptedEventType.EgyptianTroopsRequestDefeat:
				case ScriptedEventType.EgyptianTroopsRequest:
					eventReasonStrings = new List<string> {"MapEditor/#Reason_EgyptianCity","MapEditor/#Reason_DistantBattle"};
					break;
				case ScriptedEventType.Invasion:
					eventReasonStrings = new List<string> {"None","Auto","Egyptian Army","Pharaoh's Army","Foreign Army"};
					break;
			}
			LocalizeDropdown reasonLocalizeDropdown = ____reasonDropdown.GetComponent<LocalizeDropdown>();
			reasonLocalizeDropdown._Terms.Clear();
			reasonLocalizeDropdown._Terms.AddRange(eventReasonStrings);
			reasonLocalizeDropdown.UpdateLocalizationTMPro();
			
			____targetCityDropdown.interactable = true;
		}
		
		/// <summary>
		/// Adds a bypass-filter alert dated next month that the city is under attack, then returns
		/// true so the game still processes the invasion.
		/// </summary>
		[HarmonyPatch(typeof(ScriptedEvent),"ProcessInvasion")]
		[HarmonyPrefix]
		private static bool ProcessInvasionPatch(ScriptedEvent __instance)
		{
			string armyType = GetInvasionArmyLocaleKey(__instance, EventManager.Instance,GlobalAccessor.Level);
			string resolvedInvasionType = GetInvasionArmyType(__instance);
			NotificationContext ctx = new NotificationContext {
				Title = $"Events/#Invasion_{resolvedInvasionType}_Title",
				NotificationLocale = $"Events/#Invasion_{resolvedInvasionType}_CityAttackedAlert",
				LocaleParams = new Dictionary<string, string> {
					{"player_name", GlobalAccessor.CurrentFamilyName ?? "UnknownPlayer"},
					{"greeting", $"Events/#Greetings_{((int)GlobalAccessor.Level.PharaohRank + 1)}"},
					{"a_foreign_army",armyType}
				},
				SourceType = SourceType.Invasion,
				ShowFullscreen = false,
				ByPassFilters = true
			};
			IncrementTriggerTimelineByOneMonth(ctx);
			UIManager.Instance.DisplayNotification(ctx);
			return true;
		}
		
		private static string GetInvasionArmyLocaleKey(ScriptedEvent invasionEvent, EventManager eventManager, LevelMap level) {
			// Forces "Names/Army/Egyptians" when reason is Invasion
			string armyType = string.Empty;
			// Army reasons are mapped directly. Any other reason reads a_foreign_army from the
			// game's parameter builder, whose postfix leaves those reasons unchanged.
			if(invasionEvent.Reason > EventReason.Festival) {
				armyType = invasionEvent.Reason == EventReason.Invasion ? "Names/Army/Egyptians" : (invasionEvent.Reason == EventReason.InvasionHighNavy ? "Names/Army/Pharaoh" : $"Names/Army/{level.PharaohEnemy}");
				armyType = invasionEvent.IsBedouin ? "Names/#ArmyBedouin" : armyType;
			} else {
				Dictionary<string, string> locaParameters = (Dictionary<string, string>) eventManager.GetType().GetMethod("ReadLocaParametersFromEvent",
					BindingFlags.Instance | BindingFlags.NonPublic).Invoke(eventManager, new object[] {invasionEvent, level, false});	
				armyType = locaParameters["a_foreign_army"];
			}
			return armyType;
		}
		
		[HarmonyPatch(typeof(ScriptedEvent),"StartDeserializationFrom")]
		[HarmonyPostfix]
		private static void StartDeserializationFromPostfix(ScriptedEvent __instance) {
			// A gift request loaded with no resolution and no counter gets the same starting
			// counter of 2 that PreparePostfix sets.
			if(__instance.Type == ScriptedEventType.GiftRequest && __instance.Resolution == ScriptedEventResolution.None && __instance.MilitaryArmyMin <= 0) {
				logger.LogInfo("Gift event unresolved. Setting retry counter to 2.");
				__instance.MilitaryArmyMin = 2;
			}
		}

		
		/// <summary>
		/// Replaces the map list. User-map folders are scanned with ScanForMaps and other folders
		/// with ScanForContent. Each map that loads gets its path recorded in MapPath.
		/// </summary>
		[HarmonyPatch(typeof(DynastyButton),"GetMapFromDynasty")]
		[HarmonyPrefix]
		private static bool GetMapFromDynastyPatch(DynastyButton __instance, ref List<LevelMap> __result) {
			string folderPath = (string) dynastyButtonFolderPathMethod.Invoke(__instance,new object[]{});
			if(string.IsNullOrEmpty(folderPath)) __result = new List<LevelMap>();
			bool isUserMapsFolder = (bool) isUserMapsFolderMethod.Invoke(__instance,new object[]{});
			List<string> scannedMapPaths = isUserMapsFolder ? FileManager.ScanForMaps(folderPath, false).ToList() : FileManager.ScanForContent(folderPath, true, null).ToList();

			List<LevelMap> levelMapList = new List<LevelMap>();
			if (scannedMapPaths.Count > 0) {
				foreach (string path in scannedMapPaths) {
					LevelMap mapData = FileManager.GetMapData(path, !isUserMapsFolder);
					if (mapData != null) {
						levelMapList.Add(mapData);
						mapData.MapPath = path;
					}
				}
			}
			__result = levelMapList;
			return false;
		}
		
		[HarmonyPatch(typeof(LevelMap),"get_MapPath")]
		[HarmonyPostfix]
		private static void GetMapPathPostfix(LevelMap __instance, ref string __result) {
			if(GlobalAccessor.CurrentMode == GlobalAccessor.GameMode.Pharaoh) return;
			// Skipping two frames (this postfix and the patched getter) reaches the getter's
			// caller. When that caller is a StartSerializationInto method, only "MapName.<map
			// extension>" is returned instead of the full path.
			StackFrame frame = new StackFrame(2,false);
			MethodBase methodBase = frame.GetMethod();
			if(methodBase.Name.Contains("StartSerializationInto")) {
				// Ensures that when saving a map while using the map editor from a custom map or last saved map, will ensure that on the next time loading the map file in Story Mode,
				// that the map isn't protected
				logger.LogInfo("Ignore full map path from being saved.");
				__result = __instance.MapName + "." + SerializationSettings.MapExtension;
			}
		}
		
		[HarmonyPatch(typeof(LevelMap),"LoadMap")]
		[HarmonyPostfix]
		private static void LoadMapPatch(LevelMap __result, string savePath) {
			logger.LogInfo("Loaded map from path: "+savePath);
			// Only loads from a file with the map extension take this branch. The starting year is
			// reset to the map's current year and MapPath records the load path.
			if(__result != null && savePath.EndsWith(SerializationSettings.MapExtension)) {
				logger.LogInfo("Setting map path to source pmap for custom map.");
				__result.StartingYear = __result.CurrentYear;
				__result.MapPath = savePath;
			}
		}
		
		[HarmonyPatch(typeof(EventManager),"TriggerPopup")]
		[HarmonyPrefix]
		private static bool TriggerPopupPatch(ScriptedEvent scriptedEvent) {
			// Suppress another event popup for the same troop request if time is zero.
			bool ret = true;
			// Once a troop request that has been reminded has no time left, no further popup is
			// sent for it. Together with CheckEventsTriggeringPostfix, this means the extra
			// reminder happens only at one month left.
			if(scriptedEvent.Type == ScriptedEventType.EgyptianTroopsRequest && scriptedEvent.TimeRemaining <= 0 && scriptedEvent.MonthsElapsed > 0) {
				logger.LogInfo("Not sending redundant notification popup for expired troop request.");
				ret = false;
			}
			return ret;
		}
		
		[HarmonyPatch(typeof(ScriptedEvent),"UpdateLateStatus")]
		[HarmonyPrefix]
		private static bool UpdateLateStatusPatch(ScriptedEvent __instance) {
			// With the flag on, a request that is not yet late gets a 24-month threshold before
			// the game's lateness check runs, replacing the template value set in PreparePostfix.
			if(useOriginalRequestLatenessRules && __instance.Type == ScriptedEventType.Request && !__instance.IsLate) __instance.WaitingMonthThreshold = 24;
			return true;
		}
		
		[HarmonyPatch(typeof(ScriptedEvent),"TriggerEvent",new Type[]{typeof(NotificationContext),typeof(bool)})]
		[HarmonyPostfix]
		private static void TriggerEventPostfix(ScriptedEvent __instance, NotificationContext ctx) {
			// Set the notification to indicate a 24 month deadline if original request lateness rules are enabled.
			if(useOriginalRequestLatenessRules && __instance.Type == ScriptedEventType.Request && __instance.TimeRemaining <= 0) {
				logger.LogInfo("Setting time limit to 24 months for late request notification.");
				ctx.TimeUntilElapsing = 24;
			}
		}
		
		[HarmonyPatch(typeof(TradeVolumeExtensions),"GetDecrease")]
		[HarmonyPrefix]
		private static bool GetDecreasePatch(TradeVolume volume, ref TradeVolume __result) {
			// Make overly high trade resource volumes not immediately go to low
			if(volume == TradeVolume.High) __result = TradeVolume.Normal;
			else if(volume == TradeVolume.Normal) __result = TradeVolume.Low;
			else __result = TradeVolume.None;
			return false;
		}
		
		[HarmonyPatch(typeof(TradeVolumeExtensions),"GetIncrease")]
		[HarmonyPrefix]
		private static bool GetIncreasePatch(TradeVolume volume, ref TradeVolume __result) {
			// Make overly low trade resource volumes not immediately go to high
			if(volume == TradeVolume.None) __result = TradeVolume.Low;
			else if(volume == TradeVolume.Low) __result = TradeVolume.Normal;
			else __result = TradeVolume.High;
			return false;
		}
		
		[HarmonyPatch(typeof(BattleManager),"DestroyRandomBuildings")]
		[HarmonyPrefix]
		private static bool DestroyRandomBuildingsPatch(BattleManager __instance, BattleResults ____battleResults) {
			bool ret = true;
			// With auto-rebuild on, buildings are destroyed only when the battle is not a defeat.
			// SetBattleDebensLost charges simulated repair costs for a defeat instead.
			if(autoRebuildScriptedBuildingCollapse) ret = ____battleResults.Result != BattleResultState.Defeat;
			return ret;
		}
		
		/// <summary>
		/// The building's CurrentCost(0f), plus the difficulty's remove cost for each occupied
		/// cell. A cost of 100 on 4 cells with a remove cost of 2 gives 108.
		/// </summary>
		private static int GetBuildingRepairCost(Building building) { return (int) building.CurrentCost(0f) + (building.OccupiedCoords.Count * GlobalAccessor.GameplaySettings.GetRemoveCost(GlobalAccessor.Level.CurrentDifficulty)); }
		
		[HarmonyPatch(typeof(BattleResultsScreen),"ComputeFlavorText")]
		[HarmonyPostfix]
		private static void ComputeFlavorTextPostfix(BattleResultsScreen __instance, BattleResults battleResults, ref string __result) {
			// The simulated loss is filled in first, so that a defeat with debens lost replaces
			// the flavor text with the translated message showing city and amount.
			SetBattleDebensLost(battleResults);
			logger.LogInfo($"Battle result: {battleResults.Result}, debens lost: {battleResults.DebensLost}");
			if(battleResults.Result == BattleResultState.Defeat && battleResults.DebensLost > 0) {
				Dictionary<string, object> locaParameters = new Dictionary<string, object>
				{
					{"city_name",LocalizationManager.GetTranslation(GlobalAccessor.Level.CityName)},
					{"debens",battleResults.DebensLost.ToString()}
				};
				string translatedMessage = LocalizationManager.GetTranslation("Menu/#Battle_Victory_DebensLost");
				LocalizationManager.ApplyLocalizationParams(ref translatedMessage, locaParameters, true);
				__result = translatedMessage;
			}
		}
		
		/// <summary>
		/// Restyles the fullscreen popup after Setup. The content text is cleaned of double spaces
		/// in a single Replace pass, so four spaces become two, not one. It also shows
		/// kingdom-rating and forfeited-gift illustrations, the deben sprite for gold, and moves
		/// the overseer button into the title bar.
		/// </summary>
		[HarmonyPatch(typeof(NotificationFullscreenDisplay),"Setup")]
		[HarmonyPostfix]
		private static void NotificationFullscreenDisplayPatch(NotificationContext context, ref Sprite ____kingdomDecreaseIllu, ref Sprite ____kingdomIncreaseIllu, ref Image ____illuImage, GameObject ____buttonBackground,
			Button ____overseerButton, GameObject ____overseerPart, TextMeshProUGUI ____titleText, TextMeshProUGUI ____dateText, TextMeshProUGUI ____contentText, GameObject ____giftDetails, TextMeshProUGUI ____goodName) {

			// This flag only recolors the title and date white.
			if(useBoldTextForNotificationTitle) {
				____titleText.color = Color.white;
				____dateText.color = Color.white;
			}
			
			// Cleanup extra double spaces in popup content
			____contentText.text = ____contentText.text.Replace("  "," ");
			// Show the kingdom rating illustration for kingdom rating increases and decreases
			if(context.SourceType == SourceType.KingdomRatingIncreased) {
				____illuImage.sprite = ____kingdomIncreaseIllu;
				____illuImage.gameObject.SetActive(true);
			} else if(context.SourceType == SourceType.KingdomRatingDecreased) {
				____illuImage.sprite = ____kingdomDecreaseIllu;
				____illuImage.gameObject.SetActive(true);
			}
			
			if(context.Type == NotificationType.Message) {
				// Forfeited gift messages show the rating-decrease picture and hide the gift
				// details.
				if(context.NotificationLocale == "Events/#Gift_City_Forfeited" || context.NotificationLocale == "Events/#Gift_Pharaoh_Forfeited") {
					____illuImage.sprite = ____kingdomDecreaseIllu;
					____illuImage.gameObject.SetActive(true);
					____giftDetails.SetActive(false);
				}
			}
			
			// Show the deben sprite and name for gold
			if(context.Type == NotificationType.Message) {
				// For gold, the good name becomes a TextMeshPro sprite tag followed by the
				// translated deben name.
				if(context.EventGood == Good.Gold) {
					string debenName = "Deben";
					string debenNameTranslated = LocalizationManager.GetTranslation($"Names/#{debenName}");
					____goodName.text = $"<sprite name=\"{debenName}\">{debenNameTranslated}";
				}
			}
			
			// Attach the overseer to the top of the window, like it is normally positioned in the original game
			if(context.OverseerLink != Overseer.None) {
				// A fixed local position next to the title. Which children get hidden depends on
				// the prefab's child order.
				____overseerButton.transform.SetParent(____titleText.transform.parent);
				____overseerButton.transform.localPosition = new Vector3(-414f, 4f, 0f);
				____overseerButton.transform.GetChild(0).gameObject.SetActive(false);
				____overseerButton.transform.GetChild(1).gameObject.SetActive(false);
				____overseerPart.transform.GetChild(0).gameObject.SetActive(false);
				____buttonBackground.SetActive(false);
			}
		}
		
		/// <summary>
		/// Called before buildings are destroyed, so with auto-rebuild on, a defeat's cost is
		/// estimated instead. If (player - enemy) / player is below 0.25 (equal scores give 0),
		/// collapse and fire counts are rounded up from the destroyable total. Military-protected
		/// buildings are then removed, and that many random buildings' repair costs are added up.
		/// </summary>
		private static void SetBattleDebensLost(BattleResults battleResults) {
			logger.LogInfo($"Battle result: {battleResults.Result}");
			if(autoRebuildScriptedBuildingCollapse && battleResults.Result == BattleResultState.Defeat) {
				// Since this code path is reached prior to actualy destorying buildings, real damage has to be simulated when not taking DestroyRandomBuildings path
				// via other means.
				float scoreDiffRatio = (battleResults.PlayerScore - battleResults.EnemyScore) / battleResults.PlayerScore;
				logger.LogInfo($"scoreDiffRatio: {scoreDiffRatio}");
				float scoreDiffPercentThreshold = 0.25f;
				if(scoreDiffRatio < scoreDiffPercentThreshold) {
					// Get resulting new building list count after collapse and fire are generated
					List<Building> destroyableBuildings = GlobalAccessor.Level.GetMilitaryDestroyableBuildings();
					// For example, 40 destroyable buildings with 10% collapse and 5% fire give 4 +
					// 2 = 6 buildings. The counts are taken before protected buildings are
					// removed.
					int collapseNum = Mathf.CeilToInt(destroyableBuildings.Count() * GlobalAccessor.BattleManager.BattleSettings.DeafeatBuildingPercentCollapse);
					int catchFireNum = Mathf.CeilToInt(destroyableBuildings.Count() * GlobalAccessor.BattleManager.BattleSettings.DeafeatBuildingPercentFire);
					int totalBuildingRedux = collapseNum + catchFireNum;
					logger.LogInfo($"Max total buildings: {totalBuildingRedux}, collapseNum: {collapseNum}, catchFireNum: {catchFireNum}");
					foreach(Cell cell in GlobalAccessor.Level.Cells) {
						if(cell.Building != null && cell.militaryProtected && destroyableBuildings.Contains(cell.Building))
							destroyableBuildings.Remove(cell.Building);
					}
					logger.LogInfo($"Destroyable buildings count: {destroyableBuildings.Count}");
					// Find repair cost of debens lost from building damage
					if(destroyableBuildings.Count > 0) {
						int repairCost = 0;
						// Each pick is removed from the list, so no building is charged twice, and
						// the loop stops early if the list runs out.
						for(int i = 0; i < totalBuildingRedux && destroyableBuildings.Count > 0; i++) {
							Building actualDestroyedBuilding = destroyableBuildings[UnityEngine.Random.Range(0,destroyableBuildings.Count())];
							destroyableBuildings.Remove(actualDestroyedBuilding);
							int actualDestroyedBuildingCost = GetBuildingRepairCost(actualDestroyedBuilding);
							repairCost += actualDestroyedBuildingCost;
							logger.LogInfo($"Building virtually destroyed: {actualDestroyedBuilding.Type}, repair cost: {actualDestroyedBuildingCost}");
						}
						logger.LogInfo($"Total repair cost: {repairCost}");
						battleResults.DebensLost = repairCost;
					}
				}
			}
		}
		
		[HarmonyPatch(typeof(CommerceManager),"set_ExportVolumeModifier")]
		[HarmonyPostfix]
		private static void set_ExportVolumeModifierPostfix(ref int ____exportVolumeMonthCountdown) {
			// Set Ra city trade volume bonus duration to 12 months
			logger.LogInfo("Setting Ra trade volume bonus duration to 12 months");
			// Every time the modifier is set, whatever its value, the countdown restarts at 12
			// months.
			____exportVolumeMonthCountdown = 12;
		}
		
		[HarmonyPatch(typeof(WorldMapCityState),"PurgeUnusedTradedRessources")]
		[HarmonyPrefix]
		private static bool PurgeUnusedTradedRessourcesPatch(WorldMapCityState __instance) {
			logger.LogInfo("Ignoring purging unused traded resources.");
			// Returning false skips the purge every time, so unused traded resources are never
			// removed.
			return false;
		}
		
		[HarmonyPatch(typeof(MapEditor),"Awake")]
		[HarmonyPostfix]
		private static void AwakePatch(ref int ____maximumLuxury, ref int ____maximumFood) {
			// Set maximum food and luxury resources in the map editor. Technically the tooltips aren't correct, but the original game footprint just doesn't allow satisfying room to have space above and below it
			____maximumFood = 8;
			____maximumLuxury = 8;
			
			// Add the ability to create buildings side-by-side(link color indicates error, but game object placement is successful)
			Dictionary<BuildingType, List<BuildingType>> linkBuildingBuildings = (Dictionary<BuildingType, List<BuildingType>>) typeof(MapEditor).GetField("s_LinkBuildingBuildings",BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			linkBuildingBuildings.Remove(BuildingType.Fountain);
			linkBuildingBuildings[BuildingType.Barracks] = new List<BuildingType>{BuildingType.Tower,BuildingType.MilitaryFortS,BuildingType.MilitaryFortL};
			linkBuildingBuildings[BuildingType.Tower] = new List<BuildingType>{BuildingType.Barracks,BuildingType.MilitaryFortS,BuildingType.MilitaryFortL};
			linkBuildingBuildings[BuildingType.MilitaryFortS] = new List<BuildingType>{BuildingType.Barracks,BuildingType.Tower,BuildingType.MilitaryFortL};
			linkBuildingBuildings[BuildingType.MilitaryFortL] = new List<BuildingType>{BuildingType.Barracks,BuildingType.Tower,BuildingType.MilitaryFortS};
			
			linkBuildingBuildings[BuildingType.Hospital] = new List<BuildingType>{BuildingType.ScribeSchool,BuildingType.ScribeAcademy,BuildingType.ScribeUniversity};
			linkBuildingBuildings[BuildingType.ScribeSchool] = new List<BuildingType>{BuildingType.Hospital,BuildingType.ScribeAcademy,BuildingType.ScribeUniversity};
			linkBuildingBuildings[BuildingType.ScribeAcademy] = new List<BuildingType>{BuildingType.Hospital,BuildingType.ScribeSchool,BuildingType.ScribeUniversity};
			linkBuildingBuildings[BuildingType.ScribeUniversity] = new List<BuildingType>{BuildingType.Hospital,BuildingType.ScribeSchool,BuildingType.ScribeAcademy};
			
			linkBuildingBuildings[BuildingType.Bar] = new List<BuildingType>{BuildingType.Theater,BuildingType.Amphitheater,BuildingType.Colosseum};
			linkBuildingBuildings[BuildingType.Theater] = new List<BuildingType>{BuildingType.Bar,BuildingType.Amphitheater,BuildingType.Colosseum};
			linkBuildingBuildings[BuildingType.Amphitheater] = new List<BuildingType>{BuildingType.Bar,BuildingType.Theater,BuildingType.Colosseum};
			linkBuildingBuildings[BuildingType.Colosseum] = new List<BuildingType>{BuildingType.Bar,BuildingType.Theater,BuildingType.Amphitheater};
		}
	}
}
