/*
 * Starts the deprecated gift plugin and checks that the log says it is deprecated, is part of
 * PANEOverseerFixes and can be deleted.
 */
using Xunit;

namespace PANEMods.Tests
{
    public class PANEGiveGiftAfterVictoryTests : PluginTest
    {
        [Fact]
        public void StartLogsThatTheModIsDeprecated()
        {
            Start<PANEGiveGiftAfterVictory.PANEGiveGiftAfterVictory>();
            Assert.Contains("Plugin PANEGiveGiftAfterVictory is deprecated and part of PANEOverseerFixes mod! It can be safely deleted!", Log);
        }
    }
}
