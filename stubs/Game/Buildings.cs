// Stand-in for the game's building classes that the mods patch or read.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Spine.Unity;
using UnityEngine;
using Utils;

public enum OverlayProblems { ResourceMissing, NeedWorker }

public class Building : MonoBehaviour
{
    public static HashSet<BuildingType> s_resourcesForSpawnIndicatorBuildings = new HashSet<BuildingType>();
    public BuildingType Type;
    public string TypeName;
    public int RotationIndex;
    public GameObject ActiveAnimation;
    public DifficultyValue PriceByDifficulty = new DifficultyValue();
    public CellCoord SpawnPoint;
    public CellCoord SouthCornerCell;
    public int Size = 1;
    public HashSet<CellCoord> OccupiedCoords = new HashSet<CellCoord>();
    public Sector Category;
    public bool IsVisible;
    public List<SpriteRenderer> SpriteRendererAllPreview = new List<SpriteRenderer>();
    public AudioClip BuildingSFX;
    public CellCoord NorthCornerCell;
    public int Width = 1;
    public int Height = 1;
    public float CurrentDamageRisk;
    public bool HasWorkforceAccess;
    public bool HasSufficientStaff;
    public bool IsActive = true;
    public System.Guid SerializationGuid = System.Guid.NewGuid();
    public int[] DaySinceWalkerVisited = new int[System.Enum.GetValues(typeof(WalkerType)).Length];
    private Dictionary<OverlayProblems, bool> _problemRiskMap = new Dictionary<OverlayProblems, bool>();
    private SkeletonAnimation _buildingSpineAnimation;
    private bool _hoverInfoShown;
    protected MapGameplay _mapGameplay;
    private OverlayManager _overlayManager;
    private SpriteRenderer _spriteRenderer;
    private GameObject[] _buildingParts = new GameObject[0];
    public string LocaleTypeName;
    public float CurrentFireRisk;
    public List<Sprite> RotationSprites = new List<Sprite>();
    public Color MaskColor;
    public bool FlatLayer;

    public void SetBuildingMaskColor(Color color) => MaskColor = color;

    // The next of the building's rotation sprites, turning the given way.
    public Sprite RetrieveNextRotationSprite(int direction)
    {
        RotationIndex = ((RotationIndex - direction) % 4 + 4) % 4;
        return RotationSprites.Count > RotationIndex ? RotationSprites[RotationIndex] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeBuildingFlatLayer() => FlatLayer = !FlatLayer;

    // The overlay's hover line: the level reached, in steps of levelStep up to maxLevel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetOverlaysHoverInfosLocale(float percentage, int levelStep, int maxLevel, string localeRoot) =>
        I2.Loc.LocalizationManager.GetTranslation($"Overlays/{localeRoot}_{System.Math.Min(maxLevel, (int)(percentage * maxLevel) / levelStep * levelStep)}");

    protected bool Initialized => IsActive;

    // The price at the current difficulty, less the discount.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float CurrentCost(float discount) => PriceByDifficulty.GetCurrent(GlobalAccessor.Level.CurrentDifficulty) * (1f - discount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Initialize() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateImportExportNeeds() { }

    // A walker's visit to the building resets its count of days without one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWalkerPassedBy(WalkerType type) => DaySinceWalkerVisited[(int)type] = 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DailyUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void MouseHoverIn() => _hoverInfoShown = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CellCoord GetDockPointFromRotation(int rotation) => Isometric.GetTarget(SouthCornerCell, (Isometric.Direction)rotation);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CellCoord GetFirstValidRoadCellAroundBuilding(bool includeCardinal) => GetFirstCellAroundBuilding(includeCardinal, c => c.ContainsAdditionalData<RoadCellData>());

    // The first cell next to the footprint (diagonal neighbours only with includeCardinal off) that passes the filter.
    private CellCoord GetFirstCellAroundBuilding(bool includeCardinal, System.Func<Cell, bool> filter)
    {
        foreach (CellCoord occupied in OccupiedCoords)
            foreach (Isometric.Direction direction in System.Enum.GetValues<Isometric.Direction>())
            {
                if (!includeCardinal && (int)direction % 2 == 0) continue;
                CellCoord around = Isometric.GetTarget(occupied, direction);
                Cell cell = GlobalAccessor.Level.GetCell(around);
                if (!OccupiedCoords.Contains(around) && cell != null && filter(cell)) return around;
            }
        return CellCoord.Invalid;
    }

    public virtual void ActivateBuilding(bool byPlayer) => IsActive = true;
    public virtual void DeactivateBuilding(bool byPlayer) => IsActive = false;
    public void TryActivateBuilding(bool byPlayer) => ActivateBuilding(byPlayer);
}

public class InteractiveBuilding : Building
{
    public int CurrentStaffing;
    public int MaxStaff;
    public bool DesactivationByPlayer;
    public bool IsPaused;
    public List<Merchandise> Stocks = new List<Merchandise>();
    public int StorageCapacity;
    public CarrierBehavior DeliveryWalker;
    public bool IsWorkReady;
    // The food a year of work gives, in hundredths.
    public float FoodProduction;
    public DifficultyValue CostPerSpawnPerDifficulty = new DifficultyValue();
    public GameObject WalkerPrefab;
    public bool HasEmptyStock;
    public bool IsWalkerOut;
    public I2.Loc.LocalizedString WorkerIsInLocale = "";
    public I2.Loc.LocalizedString WorkerIsOutLocale = "";

    public void UpdateStockPile() { }
    protected HashSet<WalkerBehavior> _spawnedWalkers = new HashSet<WalkerBehavior>();
    protected bool _walkerSpawning;
    private bool _shouldBeActive = true;
    private Good _lastMissingGoodForSpawn;
    private int _minFunctionalStaff;
    private bool _haveGoodsToSpawnWalker = true;

    protected bool HaveGoodsToSpawnWalker() => _haveGoodsToSpawnWalker;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() => base.Initialize();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCitizen() => _spawnedWalkers.Add(new GameObject("Citizen").AddComponent<WalkerBehavior>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CheckWalkerSpawning() { }

    private int GetSpawnedWalkerCount() => _spawnedWalkers.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnWalkerRemoveCallback(WalkerBehavior walker) => _spawnedWalkers.Remove(walker);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PostLoadLinkWithWalker(WalkerBehavior walker) => _spawnedWalkers.Add(walker);

    public bool HasGoodRequirements() => Stocks.Count > 0;
    public int GetStorageFreeSpace(Good good) => StorageCapacity - (int)Stocks.Where(m => m.Type == good).Sum(m => m.Quantity);

    // Asks for as much of each good it stocks as fits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckSupplying()
    {
        foreach (Merchandise stock in Stocks)
        {
            int freeSpace = GetStorageFreeSpace(stock.Type);
            if (freeSpace > 0) DeliveryRequestManager.Instance.UpdateOrCreateRequest(this, stock.Type, freeSpace);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DailyUpdate() => base.DailyUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PauseBuilding(bool pause) => IsPaused = pause;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMerchandiseCost() => CostPerSpawnPerDifficulty.GetCurrent(_mapGameplay.Level.CurrentDifficulty);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ToggleAnimation(bool isOn) => ActiveAnimation?.SetActive(isOn);

    // Workers come from the houses around the building.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckSurroundingWorkforceAccess() => HasWorkforceAccess = GlobalAccessor.Level.GetSurroundingCells(SpawnPoint, 2).Any(c => c.Building is House);
}

public class House : InteractiveBuilding
{
    public List<int> InhabitantsByAge = new List<int>();
    public bool WasRecentlyVisitedByDoctor, WasRecentlyVisitedByDentist, WasRecentlyVisitedByHerbalist, WasRecentlyVisitedByEmbalmer;
    // The temples whose priests came by, and those whose priests are still at work.
    public int TempleAccesses, ActivePriestVisits;

    private int GetActiveCountPriestVisit() => ActivePriestVisits;

    public bool HasTempleAcesses
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => TempleAccesses > 0;
    }

    public bool Has2TempleAccesses
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => TempleAccesses > 1;
    }

    public bool Has3TempleAccesses
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => TempleAccesses > 2;
    }

    public int SpaceLeft;
    public int Occupancy;
    public HouseLevel CurrentHouseLevel;
    public int BaseDesirability;
    public int DesirabilityStepSize;
    public int DesirabilityStepValue;
    public int DesirabilityRange;
    private int _entertainmentAvailable;
    private HouseSettings _settings;
    // The desirability settings of the house's level: base, step size, step value, range.
    private int[] _levelDesirability = new int[4];

    public void UpdateDesirability()
    {
        BaseDesirability = _levelDesirability[0];
        DesirabilityStepSize = _levelDesirability[1];
        DesirabilityStepValue = _levelDesirability[2];
        DesirabilityRange = _levelDesirability[3];
    }

    public string CurrentConditions;
    public bool IsWaterSupplied;
    public bool HitByMalaria;
    public bool HitByPlague;
    public float CurrentCrimeRisk;
    public float CurrentMalariaRisk;
    public float CurrentDiseaseRisk;
    private string _variation = "v0";
    private bool _wellAccess;
    private Dictionary<Good, Merchandise> _larder = new Dictionary<Good, Merchandise>();
    private Dictionary<Good, Merchandise> _stock = new Dictionary<Good, Merchandise>();
    private Dictionary<Good, Merchandise> _luxuryGoods = new Dictionary<Good, Merchandise>();
    private LevelManager _levelManager;
    private OverlayIndicator _overlayIndicator;
    private TileOverlay _lastTileOverlay;
    private float _lastOverlayValueRendered;
    private bool _lastWellAccess;

    private bool WellAccess => _wellAccess;
    private CellCoord _criminalSpawnPoint = CellCoord.Invalid;
    public float CrimeRisk;

    private CellCoord GetCriminalSpawnPoint() => _criminalSpawnPoint;
    private void ResetHouseCrimeRisk() => CrimeRisk = 0f;

    // A criminal leaves the house for the nearest target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCriminal()
    {
        Building target = MapGameplay.Instance.GetClosestRobberyTarget(_criminalSpawnPoint);
        if (_settings.RobberPrefab == null || target == null) return;
        WalkerSpawner.SpawnWalker(new WalkerSpawner.Context { WalkerPrefab = _settings.RobberPrefab, OriginCoord = _criminalSpawnPoint, OriginBuilding = this }.SetDestinationSpawnPoint(target), null);
        ResetHouseCrimeRisk();
    }
    public void ResfreshHouseDisplay() { }

    public IEnumerable<Merchandise> FoodGoods
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _larder.Values;
    }

    public IEnumerable<Merchandise> Goods
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _stock.Values;
    }

    public IEnumerable<Merchandise> LuxuryGoods
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _luxuryGoods.Values;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetOverallEntertainmentCoveragePercentage() => _entertainmentAvailable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetAccessLevelLocale(float percentage, string localeRoot) => I2.Loc.LocalizationManager.GetTranslation($"Overlays/{localeRoot}_{(int)percentage / 25 * 25}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderTileOverlay() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void MouseHoverIn() => base.MouseHoverIn();
    private int _daysWithDowngradeConditions;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasValidDowngradeConditions(int daysLimit) => _daysWithDowngradeConditions >= daysLimit;

    // Each day without a visit counts for every walker type.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DailyUpdate()
    {
        base.DailyUpdate();
        for (int i = 0; i < DaySinceWalkerVisited.Length; i++) DaySinceWalkerVisited[i]++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasEnoughEntertainmentForLevel(HouseLevel level) => _entertainmentAvailable >= _settings.GetConfig(level).EntertainmentThreshold;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() => base.Initialize();
}

public class GuildBuilding : InteractiveBuilding
{
    public EGuildType GuildType;

    private bool HasEnoughGoods() => Stocks.Any(m => m.Quantity > 0f);

    public int MaximumGuildWorkers = 4;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CheckWalkerSpawning() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMonumentLaborer(MonumentWorkingTicketLaborer a_ticket, GameObject a_walkerModel) { }
}

public class UniqueBuilding : InteractiveBuilding
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void MouseHoverIn() => base.MouseHoverIn();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() => base.Initialize();
}

public class UpgradableBuilding : InteractiveBuilding
{
    public bool Blooded;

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

public class ProductionBuilding : InteractiveBuilding, IProduceFood
{
    public Good ProducedGood;
    public float ProductionProgression;
    private Good _lastMissingGoodForProd;
    private bool _productionAchieved;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasEnoughGoods() => Stocks.All(m => m.Quantity > 0f);

    public bool ProductionAchieved
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _productionAchieved;
    }

    public float FoodProductionPerYear
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => FoodProduction;
    }
}

// A building whose work feeds the city.
public interface IProduceFood
{
    float FoodProductionPerYear { get; }
}

public class Company
{
    public object DistantBattle;
    public int Capacity;

    public int GetCurrentCapacity() => Capacity;
}

// A company of soldiers in the city; while sent to a distant battle it holds that battle's event.
public class CompanyBehavior : MonoBehaviour
{
    public ScriptedEvent DistantBattle;
    public int Capacity;

    public int GetCurrentCapacity() => Capacity;
}

public class Fort : InteractiveBuilding
{
    public Company Company = new Company();
    public I2.Loc.Pharaoh.Scripts.Managers.BattleSystem.CompanyType FortType;
    public int UpgradedSoldiers;

    public int GetUpgradedSoldierCount() => UpgradedSoldiers;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() => base.Initialize();
}

public interface IMonumentStep
{
    Material Material { get; set; }
    void InstantFinish();
}

public class Monument : Building
{
    public CellCoord EntryCoord;
    public Dictionary<Good, int> GoodsRequiredForFullMonument = new Dictionary<Good, int>();

    public Dictionary<Good, int> GetGoodsRequiredForFullMonument() => GoodsRequiredForFullMonument;
    public static HashSet<BuildingType> Tombs = new HashSet<BuildingType> { BuildingType.Mastaba, BuildingType.Mastaba_C1, BuildingType.Mastaba_C2, BuildingType.TombKings, BuildingType.Pyramid };

    public static bool IsTomb(BuildingType type) => Tombs.Contains(type);
    public bool WasPreBuilt;
    private List<IMonumentStep> _steps = new List<IMonumentStep>();
    private List<AMonumentStepData> Steps = new List<AMonumentStepData>();
    private int _currentStepIndex;
    private bool _entryDestroyed;
    private bool _constructionFinished;

    public bool IsFinished => _currentStepIndex >= _steps.Count;
    public IMonumentStep CurrentStep => IsFinished ? null : _steps[_currentStepIndex];

    // The goods still to bring; the stand-in counts the whole monument's.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Dictionary<Good, int> GetGoodsRemainingForFullMonument() => new Dictionary<Good, int>(GoodsRequiredForFullMonument);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Demolish() => GlobalAccessor.Level.StoredBuildings.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ComputeRequiredMonument() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() => base.Initialize();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DailyUpdate() => base.DailyUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMonumentConstructionFinished()
    {
        _constructionFinished = true;
        DestroyEntry();
    }

    private void StartCurrentStep(EStartStepMode mode) { }
    private void DestroyEntry() => _entryDestroyed = true;
    private PrefabPool<SpriteRenderer> _pyramidComplexTunnelRenderers;
    private SpriteRenderer _pyramidComplexExitRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPyramidComplexTunnelPreview()
    {
        _pyramidComplexTunnelRenderers?.Get();
        _pyramidComplexExitRenderer?.gameObject.SetActive(true);
    }
}

public class WorkCampBuilding : InteractiveBuilding
{
    private int _spawnDelay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetSpawnDelay() => _spawnDelay = WorkforceManager.Instance.Settings.WalkerSpawnInterval;

    // The delay counts down a day at a time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DailyUpdate()
    {
        base.DailyUpdate();
        _spawnDelay = System.Math.Max(0, _spawnDelay - 1);
    }
}

public class GathererBuilding : InteractiveBuilding, IProduceFood
{
    public float FoodProductionPerYear => FoodProduction;
    public int MaximumGatherers = 3;
    public Merchandise Stock = new Merchandise(Good.Wood, 0f);
    public float MaximumCapacity = 100f;
    public bool IsHunter;
    public bool HideActive;
    public Merchandise HideStock = new Merchandise(Good.Wood, 0f);
    public CarrierBehavior HideDeliveryWalker;
    private float _gathererCapacity = 10f;

    // A hunter goes out on a map with prey, a collector next to marshland.
    private bool CheckWalkerSpawning_Hunting() => GlobalAccessor.Level.PreyType != MapPrey.None;
    private bool CheckWalkerSpawning_Collectible() => GlobalAccessor.Level.GetSurroundingCells(SpawnPoint, 3).Any(c => c.Terrain == TerrainType.Marsh);

    public void SpawnWalker() => _spawnedWalkers.Add(new GameObject("Gatherer").AddComponent<GathererBehavior>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CheckWalkerSpawning() { }
}

public class BazaarBuilding : InteractiveBuilding
{
    public bool StocksChecked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckBazaarStocks() => StocksChecked = true;
}

public class RoyalTombLampBehaviour : MonoBehaviour
{
    public int CurrentLampStock { get; private set; }
}

public interface IHaveFertility
{
    bool Irrigated { get; }
}

public enum FarmAnimationState { Empty, Growing, Ripe }

public interface IProduceGood
{
    Good ProducedGood { get; }
}

public class NileFarmBuilding : InteractiveBuilding, IHaveFertility, IProduceGood, IProduceFood
{
    public float FoodProductionPerYear => FoodProduction;
    public Good ProducedGood { get; set; }
    public Building MetaFarmReference;
    public bool WaitingForLaborer;
    public int TimeSinceLastWalker;
    public bool Irrigated { get; set; }
    private SpriteRenderer _groundRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDeliveryWalker(Good good) => _spawnedWalkers.Add(new GameObject("Carrier").AddComponent<CarrierBehavior>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() => base.Initialize();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DailyUpdate() => base.DailyUpdate();
}

public class MeadowFarmBuilding : InteractiveBuilding, IHaveFertility, IProduceGood, IProduceFood
{
    public float FoodProductionPerYear => FoodProduction;
    public Good ProducedGood { get; set; }
    public Building MetaFarmReference;
    public bool Irrigated { get; set; }
    public List<Month> HarvestMonths = new List<Month>();
    public FarmingType FarmingType;
    private SpriteRenderer _groundRenderer;
    private FarmAnimationState _currentState;
    private FarmAnimationState _shownState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDeliveryWalker(Good good) => _spawnedWalkers.Add(new GameObject("Carrier").AddComponent<CarrierBehavior>());

    // A new farm starts empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize()
    {
        base.Initialize();
        _currentState = FarmAnimationState.Empty;
        ChangeAnimationState(_currentState);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DailyUpdate() => base.DailyUpdate();

    private void AssignCurrentAnimationGameObject() { }
    private void UpdateFieldsDisplay() { }
    private void UpdateAnimationPosition() { }
    private void ChangeAnimationState(FarmAnimationState state) => _shownState = state;
}

public class StorageBuilding : InteractiveBuilding
{
    public bool IsGranary;
    public bool ReservationLocked;
    public HashSet<Good> AcceptedGoods = new HashSet<Good>();
    public List<Merchandise> IncomingStocks = new List<Merchandise>();
    public List<Merchandise> StockReservations = new List<Merchandise>();
    private int _carrierSpawnedCount;
    public List<SpriteRenderer> StorageSlotRenderers = new List<SpriteRenderer>();

    private void UpdateStorageDisplay() { }

    public bool CanAcceptGoods(Good good) => AcceptedGoods.Contains(good) && GetStorageFreeSpace(good) > 0;
    public int GetStorageQuantity(Good good, bool includeReserved) => (int)Stocks.Where(m => m.Type == good).Sum(m => m.Quantity);
    public int GetGoodQuantity(Good good) => GetStorageQuantity(good, false);
    public float CurrentCapacity() => Stocks.Sum(m => m.Quantity);
    public bool IsGoodAvailable(Good good, bool includeReserved) => GetStorageQuantity(good, includeReserved) > 0;
    public bool IsFull() => Stocks.Sum(m => m.Quantity) >= StorageCapacity;
    public bool IsEmpty() => Stocks.Sum(m => m.Quantity) <= 0;
    public void AddIncomingStock(Merchandise merch) => IncomingStocks.Add(merch);
    public void RemoveIncomingStock(Merchandise merch, bool all) => IncomingStocks.RemoveAll(m => m.UniqueId == merch.UniqueId);
    public void AddStockReservation(Merchandise merch) => StockReservations.Add(merch);
    public void RemoveStockReservation(Merchandise merch, bool all) => StockReservations.RemoveAll(m => m.UniqueId == merch.UniqueId);

    // Stores as much as fits; the merchandise keeps what is left over.
    public void ProcessDelivery(Merchandise merch)
    {
        int stored = System.Math.Min((int)merch.Quantity, CanAcceptGoods(merch.Type) ? GetStorageFreeSpace(merch.Type) : 0);
        Merchandise stock = Stocks.FirstOrDefault(m => m.Type == merch.Type);
        if (stock == null) Stocks.Add(stock = new Merchandise(merch.Type, 0f));
        stock.Quantity += stored;
        merch.Quantity -= stored;
    }

    // Takes out as much as there is, up to the quantity.
    public Merchandise Withdraw(Good good, int quantity, bool fromReservation)
    {
        int taken = System.Math.Min(quantity, GetStorageQuantity(good, fromReservation));
        Remove(good, taken);
        return new Merchandise(good, taken);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasAvailableCarrier(bool isGetMaxRequest) => _carrierSpawnedCount < 1;

    // A carrier leaves with the goods for the building that asked for them.
    public void SpawnDeliveryForSupplying(Building destination, Merchandise merch)
    {
        Remove(merch.Type, (int)merch.Quantity);
        CarrierBehavior carrier = new GameObject("Carrier").AddComponent<CarrierBehavior>();
        carrier.OriginBuilding = this;
        carrier.DestinationBuilding = destination;
        carrier.Delivery = merch;
        _spawnedWalkers.Add(carrier);
        _carrierSpawnedCount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnWalkerRemoveCallback(WalkerBehavior walker)
    {
        base.OnWalkerRemoveCallback(walker);
        _carrierSpawnedCount--;
    }

    public void Remove(Good good, int quantity)
    {
        foreach (Merchandise stock in Stocks.Where(m => m.Type == good)) stock.Quantity -= quantity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDeliveryForMonument(MonumentWorkingTicketDelivery a_ticket, Merchandise a_delivery) { }
}

public class WharfBuilding : InteractiveBuilding, IProduceFood
{
    public float FoodProductionPerYear => FoodProduction;
    public bool NeedShip;
    public bool RequireWood;
    public bool HasShip;
    public bool ShipAway;
    public bool TransportWharf;
    public CellCoord DockPoint;
    public int TransportSlots;
    public WorldMapCityState ShipLocation;

    public int CountTransportSlot() => TransportSlots;
    public WorldMapCityState TransportShipLocation() => ShipLocation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() => base.Initialize();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Demolish() => GlobalAccessor.Level.StoredBuildings.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DailyUpdate() => base.DailyUpdate();
}

public class WaterLift : InteractiveBuilding
{
    public bool HasWaterAccess;
    public Building WaterSourceInReach;
    public Building LinkedWaterSource;

    public void RecomputeLinkedWaterSource() => LinkedWaterSource = IsActive ? WaterSourceInReach : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ActivateBuilding(bool byPlayer) => base.ActivateBuilding(byPlayer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DeactivateBuilding(bool byPlayer) => base.DeactivateBuilding(byPlayer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ToggleAnimation(bool isOn) => base.ToggleAnimation(isOn);
}

public class IrrigationDitch : Building
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecomputeSprite() { }
}

public class DockBuilding : InteractiveBuilding
{
    private TradeBoatBehavior _dockedBoat;
    private TradeMerchandise _currentTradable;
    private StorageBuilding _targetStorage;
    private TradeOrder _currentOrder;
    private int _walkerSpawningCount;
    private int _maxSimultaneousWalkers = 2;

    // A carrier takes the current tradable to or from the storage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnWalker(StorageBuilding destination) => _walkerSpawningCount++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessDelivery(Merchandise merch) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessCityExport(Merchandise merch) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnWalkerRemoveCallback(WalkerBehavior walker) => base.OnWalkerRemoveCallback(walker);

    public TradeBoatBehavior GetDockedBoat() => _dockedBoat;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDockedBoat(TradeBoatBehavior boat) => _dockedBoat = boat;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnDockTradeBoat() => _dockedBoat = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() => base.Initialize();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DailyUpdate() => base.DailyUpdate();
}

public class RoadblockBuilding : Building { }

public class FerryLandingBuilding : InteractiveBuilding
{
    public bool MainFerry;
    public FerryLandingBuilding ConnectedFerry;
    public HashSet<CellCoord> WaterPath = new HashSet<CellCoord>();
    private HashSet<CellCoord> _dockPoints = new HashSet<CellCoord>();

    public HashSet<CellCoord> DockPoints
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _dockPoints;
    }

    public CellCoord GetDockPoint() => GetDockPointFromRotation(RotationIndex);

    // The game routes the ferry over the water path here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWaterPathOnly() { }
}

public class GoodCostConstraintSettings
{
    public List<Merchandise> NecessaryMerch = new List<Merchandise>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PostProcessValidateBuildArea(Building building) { }
}

public class ShipwrightBuilding : InteractiveBuilding
{
    public WharfBuilding TargetWharf;
    public float WharshipWoodPrice;
    private bool _checkingWharfReachable;
    private List<WharfBuilding> _wharfCandidates = new List<WharfBuilding>();
    private bool _navyFull;
    private bool _productionEngaged;

    private bool IsNavyFull() => _navyFull;
    private bool IsEnoughWoodStockForWarship => Stocks.Where(m => m.Type == Good.Wood).Sum(m => m.Quantity) >= WharshipWoodPrice;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WharfCandidateSelection(Pathfinding.Path p) => TargetWharf = _wharfCandidates.FirstOrDefault();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EngageProduction() => _productionEngaged = true;

    // The finished ship goes to the target wharf.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OutputProduction()
    {
        TargetWharf.HasShip = true;
        _productionEngaged = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsWharfCandidate(WharfBuilding w) => w.NeedShip && w.IsActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DailyUpdate() => base.DailyUpdate();
}

public class TempleComplex : InteractiveBuilding
{
    public DeityName Deity;
    public bool OracleUpgrade;
    public bool AltarUpgrade;
    private int _upgradeCost;

    public int UpgradeCost
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _upgradeCost;
    }

    public void UpgradeAltar() => AltarUpgrade = true;
    public void UpgradeOracle() => OracleUpgrade = true;
}

public class Tower : InteractiveBuilding
{
    public bool HasSentry;
}

public class RecruiterBuilding : InteractiveBuilding
{
    private Fort TargetFort;
    private Tower TargetTower;
}

public class StageLocales
{
    public I2.Loc.LocalizedString NoShows = "Buildings/#Stage_NoShows";
}

public class Performer
{
    public bool OnStage;
}

public class StageBuilding : InteractiveBuilding
{
    public Dictionary<WalkerType, Performer> Performers = new Dictionary<WalkerType, Performer>();
    public StageLocales Locales = new StageLocales();
}

public class GardenBuilding : Building
{
    public bool CreatedAsSingle;
    public int VariationIndex;

    public int GetVariationCountBySize(int size) => size == 1 ? 4 : 2;
    public void SetToSizeAndVariationSprite(int size, int variation) => VariationIndex = variation;
}

public class Plaza : Building
{
    public int VariationIndex;

    public int GetVariationCountBySize(int size) => size == 1 ? 4 : 2;
    public void SetToSizeAndVariationSprite(int size, int variation) => VariationIndex = variation;
}

public static class RoadAccessChecker
{
    // A building reaches the roads from its spawn point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HasRoadAccess(Building building) => GlobalAccessor.Level.RoadCells.Contains(building.SpawnPoint);
}
