/*
 * Staffing-based walker caps shared by the storage, dock, guild and gatherer patches, plus the
 * clamp applied to configured limits.
 */
using System;
using UnityEngine;
using HarmonyLib;
using I2.Loc.SimpleJSON;

namespace PANEStorageDeliveryFixes
{
	public partial class PANEStorageDeliveryFixes
	{
		// Scales the maximum walkers by the staffing percentage. No staff means no walkers.
		private static int GetAllowedMaxWalkers(InteractiveBuilding building, int defaultMax)
		{
			var limit = defaultMax;
			if (building.CurrentStaffing <= 0) {
				limit = 0;
			} else if (building.CurrentStaffing < building.MaxStaff) {
				// Example: 3 of 4 staff is 75 percent. A max of 2 gives 150, which rounds to 200
				// and allows 2, and a max of 4 gives 300 and allows 3. A max of 1 at 40 percent
				// gives 40, which rounds to 0.
				var percentWorkers = building.CurrentStaffing * 100 / building.MaxStaff;
				limit = RoundToNearestHundred(defaultMax * percentWorkers) / 100;
				if (defaultMax == 1 && limit == 0 && percentWorkers >= 50) {
					limit = 1;
				}
				logger.LogInfo($"Building {building.Type} has staffing {percentWorkers}. Default max: {defaultMax}. Allowed max walkers: {limit}.");
			}
			return limit;
		}

		private static int ClampDefaultMax(int value, int min, int max)
		{
			// A value of 0 or below falls back to max, and anything else is held between min and
			// max.
			if (value > 0) {
				return Mathf.Clamp(value, min, max);
			} 
			return max;
		}


		private static int GetAllowedMaxWalkersWithTimeDelay(InteractiveBuilding building, int defaultMax)
		{
			var allowedMax = GetAllowedMaxWalkers(building, defaultMax);
			// Understaffed buildings still get a walker every 4 days.
			if (allowedMax == 0 && building.CurrentStaffing > 0 && TimeManager.Instance.CurrentDay % 4 == 0) {
				logger.LogInfo($"Building {building.Type} has insufficient workers for swift deliveries. Generating walker every 4 days.");
				allowedMax = 1;
			}
			return allowedMax;
		}

		private static int RoundToNearestHundred(int value)
		{
			// Halves round up, so 150 becomes 200 and 149 becomes 100.
			int remainder = value % 100;
			if (remainder < 50) {
				return value - remainder;
			} else {
				return value + (100 - remainder);
			}
		}
	}
}
