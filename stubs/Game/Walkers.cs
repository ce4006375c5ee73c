// Stand-in for the game's walkers (people, animals and boats moving on the map).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using I2.Loc;
using UnityEngine;

public enum WalkerType
{
    Carrier, BazaarBuyer, BazaarMerchant, MaterialGatherer, Peddler, WineSeller, TrainingCamel, Ferry, Warrior, Archer, Priest, Soldier, EgyptianMercenary,
    Booth, Bazaarman, BeerMerchant, Entertainer, Actor, Charioteer, Clerk
}

public enum WalkerMovementMode { Idle, Constant, AStarSearch, AreaConstrainedRandom, Wander, AreaConstrained, Attack }

public class WalkerSettings
{
    public Sprite WalkerPortraitSprite;
}

public class WalkerBehavior : MonoBehaviour
{
    public Building DestinationBuilding;
    public Building OriginBuilding;
    public WalkerType Type;
    public WalkerSettings Settings = new WalkerSettings();
    public bool IsFerry;
    private WalkerMovementMode _movementMode;

    public void ChangeDestination(CellCoord destination, bool a, bool b, bool c, Building building)
    {
        DestinationBuilding = building;
        _movementMode = WalkerMovementMode.AStarSearch;
    }
}

public class CarrierBehavior : WalkerBehavior
{
    public Merchandise Delivery;
    public MonumentWorkingTicket Ticket;
    public int GettingMaximumFromStorage;
    private bool _returning;
    private LocalizedString _emptyCartLocale = "Walkers/#Carrier_EmptyCart";
    private LocalizedString _returningToFromLocale = "Walkers/#Carrier_ReturningTo";
    private LocalizedString _waitingForPlaceLocale = "Walkers/#Carrier_WaitingForPlace";
    private LocalizedString _goingFromToLocale = "Walkers/#Carrier_GoingFromTo";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetDeliveryDescription() => _emptyCartLocale;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetItineraryDescription() => _goingFromToLocale;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ComputeAndUpdateDestinationBuilding() { }
}

public class BazaarBuyerBehavior : WalkerBehavior
{
    public List<Merchandise> ReservedStocks = new List<Merchandise>();
}

public class FishingBoat : WalkerBehavior
{
    public enum FishingState { Fishing, DeepFishing, ReturnNoLoad, Unloading, WaitingForCarrier, Blocked }

    public FishingState State;
}

public class TradeBoatBehavior : WalkerBehavior
{
    private bool _queueOrder;
}

public class GathererBehavior : WalkerBehavior
{
    public Merchandise RawMaterial;
    private bool _harvestDone { get; set; }
}

public class HunterBehavior : WalkerBehavior
{
    private enum HunterState { Hunting, GoingBack }

    private HunterState _state;
}

public class AnimalBehavior : WalkerBehavior { }

public class PredatorBehavior : AnimalBehavior
{
    private bool _fighting;
    private bool _pursuing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DailyUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pursue() => _pursuing = true;
}

public class CriminalBehavior : WalkerBehavior { }
