// Stand-in for the game's walkers (people, animals and boats moving on the map).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using I2.Loc;
using UnityEngine;

public enum WalkerType
{
    Carrier, BazaarBuyer, BazaarMerchant, MaterialGatherer, Peddler, WineSeller, TrainingCamel, Ferry, Warrior, Archer, Priest, Soldier, EgyptianMercenary,
    Booth, Bazaarman, BeerMerchant, Entertainer, Actor, Charioteer, Clerk, MuleTrade, Policeman,
    BARGE, JOB, TAXMAN, TEACHER, BRIEF_TAX, INSPECTOR, Cart, Gatherer, Juggler, Musician, Dancer, Criminal
}

public enum WalkerMovementMode { Idle, Walking, Constant, AStarSearch, AreaConstrainedRandom, Wander, AreaConstrained, Attack }

public class WalkerSettings
{
    public string ConditionLocalesPrefix;
    public Sprite WalkerPortraitSprite;
}

public class WalkerBehavior : MonoBehaviour
{
    public Building DestinationBuilding;
    public Building OriginBuilding;
    public WalkerType Type;
    private WalkerSettings _walkerSettings = new WalkerSettings();
    public WalkerSettings Settings => _walkerSettings;
    public bool IsFerry;
    public CellCoord CurrentCoord;
    public Isometric.Direction CurrentDirection;
    public string CurrentAnimation;
    private WalkerMovementMode _movementMode;
    private bool _switchAsFerry;
    private Pathfinding.Seeker _seeker;
    private bool _lastConditionWasSpecific;
    private float _life = 100f;
    private float _maxLife = 100f;
    private float _maxTaxCoverageSeen;
    private float _maxCollapsingRiskSeen;
    private BattleManager _battleManager;
    private WorkforceManager _workforceManager;
    private MapGameplay _mapGameplay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetGenericCondition() => _walkerSettings.ConditionLocalesPrefix + "_g01";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetSpecificCondition() => string.Empty;

    // Every building the walker passes hears of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyNeighborhood(HashSet<Building> buildings)
    {
        foreach (Building building in buildings) building.OnWalkerPassedBy(Type);
    }

    private LevelMap _level => GlobalAccessor.Level;

    public void SwitchMovementToIdle() => _movementMode = WalkerMovementMode.Idle;
    public void RemoveWalker() => Destroy(gameObject);
    private bool _queuedForDeletion;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(bool showCorpse)
    {
        _queuedForDeletion = true;
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupWalkerFromContext(WalkerSpawner.Context context)
    {
        OriginBuilding = context.OriginBuilding;
        DestinationBuilding = context.DestinationBuilding;
        CurrentCoord = context.OriginCoord;
    }

    protected virtual void CheckOtherWalkersOnCell() { }
    private void CheckFerry() { }
    private void UpdateLandWaterScale() { }
    private void ChangeAnimation(string animation, bool loop) => CurrentAnimation = animation;
    private void ChangeSpriteOrientation_Boat(Isometric.Direction direction, bool force) => CurrentDirection = direction;
    private void ChangeSpriteOrientation_Walker(Isometric.Direction direction, bool force, bool immediate) => CurrentDirection = direction;

    private Isometric.Direction ComputeNextOrientationDirection(CellCoord from, CellCoord to, bool diagonal) =>
        System.Enum.GetValues<Isometric.Direction>().First(d => Isometric.GetTarget(from, d) == new CellCoord(from.x + System.Math.Sign(to.x - from.x), from.y + System.Math.Sign(to.y - from.y)));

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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDeserializationFrom() { }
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
    private bool _goingToStorage;
    private StorageBuilding _storage;

    // At the storage it set out for, the buyer takes what it reserved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestinationReached()
    {
        if (_goingToStorage && _storage != null)
            foreach (Merchandise stock in ReservedStocks) _storage.Withdraw(stock.Type, (int)stock.Quantity, true);
    }
}

public class FishingBoat : BoatBehavior
{
    public enum FishingState { Fishing, DeepFishing, ReturnNoLoad, Unloading, WaitingForCarrier, Blocked }

    public FishingState State;
}

public class BoatBehavior : WalkerBehavior
{
    public bool OutputFromShipwright;
    public WharfBuilding Wharf;

    // A boat at its wharf docks there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestinationReached() { if (Wharf != null) Wharf.HasShip = true; }
}

public class FollowerBehavior : WalkerBehavior
{
    public WalkerBehavior Leader;
}

public enum TradeMode { Import, Export }

// A route's yearly volume of a good; 029 reads the number as the quantity.
public enum TradeVolume { None = 0, Low = 1000, Normal = 2000, High = 4000 }

public static class TradeVolumeExtensions
{
    // A raised volume that trades at all jumps to High.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static TradeVolume GetIncrease(this TradeVolume volume) => volume == TradeVolume.None ? TradeVolume.Low : TradeVolume.High;

    // A lowered volume above Low drops straight to Low.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static TradeVolume GetDecrease(this TradeVolume volume) => volume == TradeVolume.High || volume == TradeVolume.Normal ? TradeVolume.Low : TradeVolume.None;
}

public class TradeMerchandise
{
    public Good Good;
    public TradeMode TradeMode;
    public int Quantity;
    public int TradedQuantity;
    public TradeVolume TradeVolume;

    public uint UniqueId = Merchandise.GenerateUniqueId();

    // The trade's merchandise keeps the trade's id, so its reservations can be released.
    public Merchandise ToMerchandise() => new Merchandise(Good, Quantity, UniqueId);
}

public class TradeOrder
{
    public WorldMapCityState OriginCity;
    public List<TradeMerchandise> Merchandises = new List<TradeMerchandise>();
    public HashSet<Good> ProcessedGoods = new HashSet<Good>();
    public List<StorageBuilding> ProcessedStorages = new List<StorageBuilding>();
    public TradeMerchandise CurrentTradable;

    // The loaded order's current tradable is a copy read on its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDeserializationFrom() => CurrentTradable = CurrentTradable == null ? null : new TradeMerchandise { Good = CurrentTradable.Good, Quantity = CurrentTradable.Quantity };
}

public class MerchantBehavior : WalkerBehavior
{
    public TradeOrder TradeOrder = new TradeOrder();
    private FollowerBehavior _mule;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetSpecificCondition() => string.Empty;

    // The city buys the tradable into the storage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessCityExport(TradeOrder order, TradeMerchandise tradable, StorageBuilding storage)
    {
        Merchandise merch = tradable.ToMerchandise();
        storage.ProcessDelivery(merch);
        tradable.TradedQuantity += tradable.Quantity - (int)merch.Quantity;
        tradable.Quantity = (int)merch.Quantity;
    }

    // The city sells the tradable from the storage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessCityImport(TradeOrder order, TradeMerchandise tradable, StorageBuilding storage)
    {
        int sold = (int)storage.Withdraw(tradable.Good, tradable.Quantity, true).Quantity;
        tradable.TradedQuantity += sold;
        tradable.Quantity -= sold;
    }

    // A merchant on its cell gets a mule to follow it.
    protected override void CheckOtherWalkersOnCell()
    {
        _mule = new GameObject("Mule").AddComponent<FollowerBehavior>();
        _mule.Type = WalkerType.MuleTrade;
        _mule.Leader = this;
    }
}

public class PolicemanBehavior : WalkerBehavior
{
    private bool _attacking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void CheckOtherWalkersOnCell() { }
}

public class TradeBoatBehavior : BoatBehavior
{
    public TradeOrder TradeOrder = new TradeOrder();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetSpecificCondition() => string.Empty;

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

public class AnimalBehavior : WalkerBehavior
{
    public MapAnimalType AnimalType;
}

public class PredatorBehavior : AnimalBehavior
{
    public WalkerBehavior HunterAttacker;
    private bool _fighting;
    private bool _pursuing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DailyUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pursue() => _pursuing = true;

    // The prey: the nearest walker on the map that a path reaches.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public WalkerBehavior FindNearestWalker()
    {
        foreach (WalkerBehavior walker in GlobalAccessor.Level.Cells.SelectMany(c => c.Walkers).Where(w => !(w is AnimalBehavior)).OrderBy(w => Isometric.Distance(CurrentCoord, w.CurrentCoord)))
        {
            Pathfinding.ABPath path = Pathfinding.ABPath.Construct(CurrentCoord.ToWorldAStar(), walker.CurrentCoord.ToWorldAStar());
            path.enabledTags = 71;
            Pathfinding.AstarPath.StartPath(path);
            if (!path.error) return walker;
        }
        return null;
    }
}

public class CriminalBehavior : WalkerBehavior
{
    private int _minimalTreasuryForRobbery = 100;

    // The thief robs the building it reached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RobTarget()
    {
        MapGameplay map = MapGameplay.Instance;
        if (map.Treasury >= _minimalTreasuryForRobbery && DestinationBuilding != null) map.StealFromBuilding(DestinationBuilding);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetSpecificCondition() => "Walkers/#criminal_e01";
}

public class AmbulomancyGenerator : MonoBehaviour
{
    public Building SpawnBuilding { get; private set; }
}

public class WalkerShiftCondition
{
    private WalkerType _walkerType;

    public WalkerType WalkerType
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _walkerType;
    }
}
