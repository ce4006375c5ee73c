/*
 * A BepInEx plugin that uses Harmony to change how the game handles employment notifications and
 * building staffing. The workforce check is replaced so that it runs only every third month.
 * Low-workforce popups are throttled: a static day counter is advanced by the notifications UI's
 * daily update and reset whenever a low-workforce popup is let through. The other patches stop
 * citizen spawning at zero population, and they use reflection to set building overlay flags for
 * missing resources and missing workers.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;

namespace PANEEmploymentNotificationFixes
{
	[BepInPlugin(ModGUID, ModName, VersionString)]
	public class PANEEmploymentNotificationFixes : BaseUnityPlugin
	{
		private const string ModGUID = "PANEEmploymentNotificationFixes";
		private const string ModName = "PANE_EmploymentNotificationFixes";
		private const string VersionString = "0.0.1";

		private static ManualLogSource logger;
		/// <summary>
		/// Starts at the month duration so that the first low-workforce notification passes the
		/// throttle without waiting.
		/// </summary>
		private static int daysSinceLastEmploymentNotification = TimeManager.s_MonthDuration;
		/// <summary>
		/// Resolved once by reflection and then shared by both overlay patches to reach each
		/// building's private problem map.
		/// </summary>
		private static FieldInfo problemRiskMapField = typeof(Building).GetField("_problemRiskMap", BindingFlags.NonPublic | BindingFlags.Instance);

		void Awake()
		{
			// Kept in a static field because all patch methods are static.
			logger = Logger;

			logger.LogInfo("Plugin PANEEmploymentNotificationFixes is loaded!");
			// Applies every Harmony-attributed method declared in this class.
			Harmony.CreateAndPatchAll(typeof(PANEEmploymentNotificationFixes));
			logger.LogInfo("PANEEmploymentNotificationFixes applied!");
		}

		[HarmonyPatch(typeof(WorkforceManager), "MonthlyUpdate")]
		[HarmonyPrefix]
		private static bool MonthlyUpdatePatch(WorkforceManager __instance)
		{
			// The original method is skipped on every path, so the month and population checks
			// here decide everything, for example months 3, 6 and 9 pass but month 4 does nothing.
			if (TimeManager.Instance.CurrentMonth % 3 != 0 || PopulationManager.Instance.TotalPopulation <= 0) return false;
			// High unemployment takes precedence: with a ratio of 0.25, only that popup is shown,
			// even if the workforce is also short.
			if (__instance.UnemploymentRatio > 0.2f)
			{
				UIManager.Instance.DisplayNotification(new NotificationContext()
				{
					Title = "Events/#Notif_HighUnemployement_Title",
					NotificationLocale = "Events/#Notif_HighUnemployement_Content",
					Type = NotificationType.PopupOptional,
					SourceType = SourceType.PopulationHighUnemployment,
					OverseerLink = Overseer.Overseer_Work
				});
			}
			else if (__instance.UnenmploymentOrNeededWorkforce < -20)
			{
				UIManager.Instance.DisplayNotification(new NotificationContext()
				{
					Title = "Events/#Notif_InsufficientWorkforce_Title",
					NotificationLocale = "Events/#Notif_InsufficientWorkforce_Content",
					Type = NotificationType.PopupOptional,
					SourceType = SourceType.PopulationLowWorkforce,
					OverseerLink = Overseer.Overseer_Work
				});
			}

			// Skip original logic
			return false;
		}

		[HarmonyPatch(typeof(NotificationsUI), "ShowAndRegisterNotification")]
		[HarmonyPrefix]
		private static bool ShowAndRegisterNotificationPatch(NotificationContext context)
		{
			bool result = true;
			if (context.SourceType == SourceType.PopulationLowWorkforce)
			{
				// A low-workforce popup is suppressed until a full month of days has passed since
				// the last one shown; other notification types always pass.
				if (daysSinceLastEmploymentNotification < TimeManager.s_MonthDuration) result = false;
				else daysSinceLastEmploymentNotification = 0;
			}

			return result;
		}

		[HarmonyPatch(typeof(NotificationsUI), "DailyUpdate")]
		[HarmonyPostfix]
		private static void DailyUpdatePatch()
		{
			// Capped at the month duration, so the counter stops growing once the throttle has
			// reopened.
			if (daysSinceLastEmploymentNotification < TimeManager.s_MonthDuration) daysSinceLastEmploymentNotification++;
		}

		[HarmonyPatch(typeof(InteractiveBuilding), "SpawnCitizen")]
		[HarmonyPrefix]
		private static bool SpawnCitizenPatch()
		{
			// Don't spawn citizen if population 0
			return PopulationManager.Instance.TotalPopulation > 0;
		}

		[HarmonyPatch(typeof(InteractiveBuilding), "CheckWalkerSpawning")]
		[HarmonyPostfix]
		private static void CheckWalkerSpawningPatch(InteractiveBuilding __instance, ref bool ____shouldBeActive, Good ____lastMissingGoodForSpawn)
		{
			// Calls the building's private goods check through reflection on every patched call.
			bool haveGoodsToSpawnWalker = (bool)__instance.GetType().GetMethod("HaveGoodsToSpawnWalker", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { });

			if (!haveGoodsToSpawnWalker)
			{
				____shouldBeActive = false;
				// Only building types in the game's resource-indicator set get the resource
				// overlay flag updated.
				if (Building.s_resourcesForSpawnIndicatorBuildings.Contains(__instance.Type))
				{
					// The resource is flagged as missing only if no carrier is already delivering
					// the last missing good to this building.
					bool resourceMissing = !WorkforceManager.Instance.AllWalkers.Any(w => w is CarrierBehavior carrier && w.DestinationBuilding == __instance && carrier.Delivery.Type == ____lastMissingGoodForSpawn);
					((System.Collections.Generic.Dictionary<OverlayProblems, bool>)problemRiskMapField.GetValue(__instance))[OverlayProblems.ResourceMissing] = resourceMissing;
				}
			}
		}

		[HarmonyPatch(typeof(InteractiveBuilding), "DailyUpdate")]
		[HarmonyPostfix]
		private static void ProblemsOverlayPatch(InteractiveBuilding __instance)
		{
			// Buildings that take no staff (MaxStaff 0) never show the worker icon.
			bool needWorker = __instance.CurrentStaffing == 0 && __instance.MaxStaff > 0;

			// Adds worker icon above building sprite
			((System.Collections.Generic.Dictionary<OverlayProblems, bool>)problemRiskMapField.GetValue(__instance))[OverlayProblems.NeedWorker] = needWorker;
		}

		/// <summary>
		/// Sets the minimum functional staff value so that buildings shut down completely when there are no workers around,
		/// rather than continuing to function at 30% efficiency no matter what (which breaks a lot of things mechanically)
		/// </summary>
		[HarmonyPatch(typeof(InteractiveBuilding), "CheckSurroundingWorkforceAccess")]
		[HarmonyPrefix]
		private static bool CheckSurroundingWorkforceAccessPatch(InteractiveBuilding __instance, ref int ____minFunctionalStaff)
		{
			// With a minimum of one, a staffable building with zero workers stops working
			// entirely; returning true lets the original check run with that minimum.
			if (__instance.MaxStaff > 0) ____minFunctionalStaff = 1; // for staffable buildings either there is enough staff or stuff broke
			return true;
		}
	}
}
