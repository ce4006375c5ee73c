/*
 * These tests check that the plugin lets a policeman at (0,0) claim the crocodile on the
 * neighbouring cell (1,0), attack it and kill it, and that a config switch turns this off. The
 * constructor sets up a time manager and a two-cell level holding the predator. DOTween is then
 * stepped by hand, so the attack and the kill can be checked at set moments.
 */
using DG.Tweening;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEPolicemanCanKillPredatorTests : PluginTest
    {
        private readonly PolicemanBehavior policeman = new GameObject("Policeman").AddComponent<PolicemanBehavior>();
        private readonly PredatorBehavior predator = new GameObject("Crocodile").AddComponent<PredatorBehavior>();

        public PANEPolicemanCanKillPredatorTests()
        {
            TimeManager.Instance = new GameObject("Time").AddComponent<TimeManager>();
            TimeManager.Instance.SpeedFactor = 2f;
            GlobalAccessor.Level = new LevelMap();
            Cell here = new Cell { Coordinates = new StaggeredCellCoord(0, 0) }, next = new Cell { Coordinates = new StaggeredCellCoord(1, 0) };
            next.Walkers.Add(predator);
            predator.CurrentCoord = new CellCoord(1, 0);
            GlobalAccessor.Level.Cells.AddRange(new[] { here, next });
        }

        [Fact]
        public void PolicemanClaimsAttacksAndKillsTheNearbyPredator()
        {
            Start<PANEPolicemanCanKillPredator.PANEPolicemanCanKillPredator>();
            // The private check is called through reflection; this is the point where the
            // policeman looks for nearby walkers and claims the predator.
            Call(policeman, "CheckOtherWalkersOnCell");
            Assert.Same(policeman, predator.HunterAttacker);

            PolicemanBehavior second = new GameObject("Policeman2").AddComponent<PolicemanBehavior>();
            Call(second, "CheckOtherWalkersOnCell");
            // A second policeman does not take over a predator that is already claimed.
            Assert.Same(policeman, predator.HunterAttacker);

            // A zero-length step starts the tween: the policeman attacks facing east toward (1,0),
            // and the predator is still alive.
            DOTween.ManualUpdate(0f, 0f);
            Assert.Equal(("Attack", Isometric.Direction.EAST), (policeman.CurrentAnimation, policeman.CurrentDirection));
            Assert.True(predator);

            // After half a second the predator has been destroyed and the policeman is walking
            // again.
            DOTween.ManualUpdate(0.5f, 0.5f);
            Assert.False(predator);
            Assert.Equal("Walking", policeman.CurrentAnimation);
            Assert.Equal(WalkerMovementMode.Walking, Get<WalkerMovementMode>(policeman, "_movementMode"));
        }

        [Fact]
        public void SwitchOffLeavesPredatorsAlone()
        {
            // The config is written before Start, so the plugin starts with the feature switched
            // off.
            WriteModConfigs("{\"PolicemanCanKillPredator\": false}");
            Start<PANEPolicemanCanKillPredator.PANEPolicemanCanKillPredator>();
            Call(policeman, "CheckOtherWalkersOnCell");
            Assert.Null(predator.HunterAttacker);
        }
    }
}
