/*
 * Sets the partial plugin class's BepInEx identity from three constants and holds a static log
 * source shared across the class.
 */
using BepInEx;
using BepInEx.Logging;

namespace PANEGiveGiftAfterVictory;

[BepInPlugin(ModGUID, ModName, VersionString)]
public partial class PANEGiveGiftAfterVictory
{
    private const string ModGUID = "PANEGiveGiftAfterVictory";
    private const string ModName = "PANE_GiveGiftAfterVictory";
    private const string VersionString = "0.0.1";

    private static ManualLogSource logger;
}
