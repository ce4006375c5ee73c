// Stand-in for the game's walkers (people and animals moving on the map).
using System.Runtime.CompilerServices;
using UnityEngine;

public class WalkerBehavior : MonoBehaviour
{
    public Building DestinationBuilding;
}

public class GoodDelivery
{
    public Good Type;
    public int Quantity;
}

public class CarrierBehavior : WalkerBehavior
{
    public GoodDelivery Delivery;
}

public class PredatorBehavior : WalkerBehavior
{
    private bool _fighting;
    private bool _pursuing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DailyUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pursue() => _pursuing = true;
}
