// Stand-in for the game's building classes that the mods patch or read.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Building : MonoBehaviour { }

public class InteractiveBuilding : Building { }

public class House : InteractiveBuilding
{
    public int SpaceLeft;
}

public class UpgradableBuilding : InteractiveBuilding
{
    public bool Blooded;
    internal readonly HashSet<WalkerBehavior> _spawnedWalkers = new HashSet<WalkerBehavior>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckUpgradedWalkerSpawning() => _spawnedWalkers.Add(new GameObject("Walker").AddComponent<WalkerBehavior>());
}

public class AboveWaterConstraintSettings
{
    private int _maximumRange;

    public int MaximumRange
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _maximumRange;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckBridgeValidDirection() => true;
}
