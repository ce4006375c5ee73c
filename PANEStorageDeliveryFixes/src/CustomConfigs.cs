/*
 * Holds a single boolean setting that starts out false.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection.Emit;



namespace PANEStorageDeliveryFixes {
    public class CustomConfigs {
        public bool UseOriginalStorageYardWalkerCount = false;
    }
}
