/*
 * On load, saves the BepInEx logger into the logger field and logs a deprecation notice.
 */
using BepInEx;

namespace PANEGiveGiftAfterVictory;

public partial class PANEGiveGiftAfterVictory : BaseUnityPlugin
{
    /// <summary>
    /// Unity calls Awake once, when the plugin component starts up.
    /// </summary>
    private void Awake()
    {
        logger = Logger;
        logger.LogInfo("Plugin PANEGiveGiftAfterVictory is deprecated and part of PANEOverseerFixes mod! It can be safely deleted!");
    }
}
