// Stand-in for the game's walkers (people and animals moving on the map).
using System.Runtime.CompilerServices;
using UnityEngine;

public class WalkerBehavior : MonoBehaviour { }

public class PredatorBehavior : WalkerBehavior
{
    private bool _fighting;
    private bool _pursuing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DailyUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pursue() => _pursuing = true;
}
