/*
 * Starts the predator plugin and checks predator behavior: with it on, a daily update clears the
 * fighting flag and Pursue leaves pursuing false, while its config switch set to false lets Pursue
 * set the flag again.
 */
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEFriendlyPredatorsTests : PluginTest
    {
        private readonly PredatorBehavior predator = new GameObject("Crocodile").AddComponent<PredatorBehavior>();

        [Fact]
        public void PredatorsNeverFightNorPursue()
        {
            Start<PANEFriendlyPredators.PANEFriendlyPredators>();
            // Fighting is set beforehand so the test can see the daily update clear it.
            Set(predator, "_fighting", true);

            predator.DailyUpdate();
            predator.Pursue();

            Assert.False(Get<bool>(predator, "_fighting"));
            Assert.False(Get<bool>(predator, "_pursuing"));
        }

        [Fact]
        public void SwitchOffLetsPredatorsPursue()
        {
            WriteModConfigs("{\"EnableFriendlyPredators\": false}");
            Start<PANEFriendlyPredators.PANEFriendlyPredators>();
            predator.Pursue();
            Assert.True(Get<bool>(predator, "_pursuing"));
        }
    }
}
