/*
 * With the blood-river plugin running, a house with Blooded set spawns no walker on its
 * upgraded-walker check, while one without it spawns one.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEBloodRiverFixTests : PluginTest
    {
        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void BloodedBuildingSpawnsNoWalkers(bool blooded, int walkers)
        {
            Start<PANEBloodRiverFix.PANEBloodRiverFix>();
            UpgradableBuilding building = new GameObject("House").AddComponent<UpgradableBuilding>();
            building.Blooded = blooded;

            building.CheckUpgradedWalkerSpawning();

            Assert.Equal(walkers, Get<HashSet<WalkerBehavior>>(building, "_spawnedWalkers").Count);
        }
    }
}
