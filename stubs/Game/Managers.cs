// Stand-in for the game's managers and global state: singletons are settable statics, fields hold state.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DifficultyValue
{
    public Dictionary<DifficultyLevel, float> Values = new Dictionary<DifficultyLevel, float>();

    public float GetCurrent(DifficultyLevel difficulty) => Values.GetValueOrDefault(difficulty);
}

public static class GlobalAccessor
{
    public enum GameMode { InGame, Missions, LevelEditor, Geopolitics, Pharaoh }

    public static GameMode CurrentMode;
    public static bool DeserializationStep;
    public static int s_MiddleClick = 2;
    public static Tooltip Tooltip = new Tooltip();
    public static TilemapRenderSettings TilemapRenderSettings = new TilemapRenderSettings();
    public static int FerryPathRecomputeDayCooldown;
    public static Pathfinding.GraphMask DirectionGraph_Water = 4;
    public static bool IsLevelCampaign;
    public static List<string> MilitaryMissions = new List<string>();
    public static List<string> MonumentsMissions = new List<string>();
    public static string LevelPathToLoad = "";
    public static string CurrentFamilyName;
    public static BattleManager BattleManager;
    public static int s_LeftClick = 0;
    public static GameplaySettings GameplaySettings = new GameplaySettings();
    public static MonumentSettings MonumentSettings = new MonumentSettings();
    public static LevelMap Level;
    public static PlayerOptions PlayerOptions = new PlayerOptions();
}

public class PlayerOptions
{
    public class GameplaySection
    {
        public bool FixedWorkerRatio;
        public bool AutoSaveEnabled;
        public bool OffroadWaterliftOff;
    }

    public GameplaySection Gameplay = new GameplaySection();

    public class GraphicsSection
    {
        public int Width;
        public int Height;
    }

    public GraphicsSection Graphics = new GraphicsSection();
}

public class TilemapRenderSettings
{
    public Gradient EntertainmentFilterColors = new Gradient();
    public Gradient EducationFilterColors = new Gradient();
    public Gradient HealthFilterColors = new Gradient();
    public Gradient ReligionFilterColors = new Gradient();
    public Gradient TaxCoverageFilterColors = new Gradient();
    public Gradient BazaarAccessFilterColors = new Gradient();
    public Gradient MagistrateFilterColors = new Gradient();
    public Gradient WaterFilterColors = new Gradient();
    public Color WellColor;
}

public class MonumentSettings
{
    public Material PartMaterial;
}

public class KeyBinding
{
    public KeyId Id;
    public KeyCode KeyCode;
}

public static class ControlsHelper
{
    public static bool Locked;
    public static List<KeyBinding> Bindings = new List<KeyBinding>();

    public static KeyBinding GetBindingByKeyId(KeyId id) => Bindings.FirstOrDefault(b => b.Id == id);

    // Held when the key bound to it is down; an unbound key is never held.
    public static bool GetKeyHeld(KeyId id)
    {
        KeyBinding binding = GetBindingByKeyId(id);
        return binding != null && Input.GetKey(binding.KeyCode);
    }
}

public class CameraManager : MonoBehaviour
{
    public static CameraManager Instance;
    public CellCoord FocusedCell;

    public void FocusOnCell(CellCoord cell) => FocusedCell = cell;
    public Camera ActiveCam;
    public float ZoomMax = 20f;
    private float _zoomRangeMin = 2f;
    private float _zoomStep = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class GameplaySettings
{
    public Dictionary<WalkerType, GameObject> WalkerPrefabs = new Dictionary<WalkerType, GameObject>();
    public Dictionary<BuildingType, GameObject> BuildingPrefabs = new Dictionary<BuildingType, GameObject>();
    public GameObject MonumentLaborerPrefab;
    public int RemoveCost = 2;

    public int GetRemoveCost(DifficultyLevel difficulty) => RemoveCost;
}

public static class MouseHelper
{
    public static HashSet<int> PressedButtons = new HashSet<int>();

    public static bool GetMouseButtonPressed(int button, bool ignoreUI) => PressedButtons.Contains(button);
}

public static class CollectionExtensions
{
    public static List<T> Shuffle<T>(this List<T> list) => list.OrderBy(_ => Random.Range(0, int.MaxValue)).ToList();

    public static T PickOne<T>(this IEnumerable<T> items)
    {
        List<T> list = items.ToList();
        return list.Count == 0 ? default : list[Random.Range(0, list.Count)];
    }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance;
    public static List<string> s_VoicedLanguages = new List<string> { "English" };
    public AudioClip CurrentMusic;
    public readonly List<(AudioClip clip, bool withZoomFactor, Vector3 position)> PlayedSFX = new List<(AudioClip, bool, Vector3)>();
    private MapMusicMode _musicMode;
    private List<LevelMap.MapMusicData> _mapMusicA = new List<LevelMap.MapMusicData>();
    private List<LevelMap.MapMusicData> _mapMusicM = new List<LevelMap.MapMusicData>();

    public void RemoveMusic() => CurrentMusic = null;
    public void RemoveAllAmbiances() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySFX(AudioClip clip, bool loop = false, bool withZoomFactor = true, Vector3 position = default) => PlayedSFX.Add((clip, withZoomFactor, position));

    public void LoadMusicAudioClip(LevelMap.MapMusicData data) => data.Clip = Resources.Load<AudioClip>("Audio/Music/" + data.ClipName);

    // The next track of the current mode, in order.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private AudioClip GetNextMusicClip()
    {
        LevelMap.MapMusicData data = GlobalAccessor.Level.MapMusics[_musicMode].FirstOrDefault();
        if (data != null && data.Clip == null) LoadMusicAudioClip(data);
        return data?.Clip;
    }
}

public class CoreSceneManager : MonoBehaviour
{
    public static CoreSceneManager Instance;
    private Achievements.AchievementsService AchievementService = new Achievements.AchievementsService();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ParseCustomStreamingAssetsLocalizations() { }
}

public static class CheatManager
{
    public static bool IgnoreWorkforce;
}

public class CommerceManager
{
    public class CityTradeRoute
    {
        public Dictionary<Good, int> ExportedThisYear = new Dictionary<Good, int>();
        public Dictionary<Good, int> ImportedThisYear = new Dictionary<Good, int>();
    }

    public static CommerceManager Instance = new CommerceManager();
    public HashSet<Good> DisableGoods = new HashSet<Good>();
    public HashSet<Good> StockpilingGoods = new HashSet<Good>();
    public Dictionary<Good, int> OverseerImportQuantity = new Dictionary<Good, int>();
    public int PerGoodMerchantCapacity = 400;
    public float RaBlessingExportPriceModifier = 1f;
    public List<Good> UpdatedGoodNeeds = new List<Good>();
    private int _exportVolumeModifier;
    private Dictionary<Good, int> _overseerImportQuantity = new Dictionary<Good, int>();
    private Dictionary<Good, int> _overseerExportQuantity = new Dictionary<Good, int>();
    private readonly Dictionary<WorldMapCityState, CityTradeRoute> routes = new Dictionary<WorldMapCityState, CityTradeRoute>();

    public CityTradeRoute GetTradeRouteForCity(WorldMapCityState city) => routes.TryGetValue(city, out CityTradeRoute route) ? route : routes[city] = new CityTradeRoute();
    public int GetTotalStoredGoods(Good good) => GlobalAccessor.Level.GetTotalGoodQuantity(good);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGoodNeeds(Good good) => UpdatedGoodNeeds.Add(good);

    private Dictionary<WorldMapCityState, CityTradeRoute> _cityTradeRoutes => routes;
    public int GlobalUpdates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GlobalUpdateNeeds() => GlobalUpdates++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MonthlyUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHouseNeeds() { }

    // A route opens when the treasury can pay its price.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OpenTradeRouteForCity(WorldMapCityState city)
    {
        if (MapGameplay.Instance.Treasury < city.OpenTradeRoutePrice) return false;
        MapGameplay.Instance.ChangeTreasury(-city.OpenTradeRoutePrice);
        return city.CanTrade = true;
    }

    public GoodAvailability Availability;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GoodAvailability HasAvailabilityFor() => Availability;
    public int GetTotalFreeSpaceGood(Good good) => GlobalAccessor.Level.GetStoredBuildings<StorageBuilding>().Where(s => s.AcceptedGoods.Contains(good)).Sum(s => s.GetStorageFreeSpace(good));
    private int _exportVolumeMonthCountdown;

    public int ExportVolumeModifier
    {
        get => _exportVolumeModifier;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _exportVolumeModifier = value;
    }

    // The storages that take part in the order's trade, nearest first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<StorageBuilding> FindAvailableStorageAndUpdateOrder(CellCoord coord, TradeOrder order, StorageBuilding currentStorage, TradeMerchandise specificTradable, bool bookOrder, bool returnAllCandidates) =>
        GlobalAccessor.Level.GetStoredBuildings<StorageBuilding>(false).OrderBy(s => Isometric.Distance(coord, s.SpawnPoint)).ToList();

    public StorageBuilding FindUniqueAvailableStorageAndUpdateOrder(CellCoord coord, TradeOrder order, StorageBuilding currentStorage, TradeMerchandise specificTradable) =>
        FindAvailableStorageAndUpdateOrder(coord, order, currentStorage, specificTradable, true, false)?.FirstOrDefault();
}

public class BuildingDeliveryRequest
{
    public Building Building { get; set; }
    public Good Good { get; set; }
    public int Quantity { get; set; }
}

public class MonumentPendingRequest : BuildingDeliveryRequest { }

public class DeliveryRequestManager
{
    public static DeliveryRequestManager Instance = new DeliveryRequestManager();
    private List<object> _processingDeliveryRequest = new List<object>();
    private List<object> _pendingDeliveryRequest = new List<object>();

    public void UpdateOrCreateRequest(InteractiveBuilding building, Good good, int quantity)
    {
        BuildingDeliveryRequest request = _pendingDeliveryRequest.OfType<BuildingDeliveryRequest>().FirstOrDefault(r => r.Building == building && r.Good == good);
        if (request == null) _pendingDeliveryRequest.Add(request = new BuildingDeliveryRequest { Building = building, Good = good });
        request.Quantity = quantity;
    }

    // Each pending request is served by the first valid storage holding its good.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DailyUpdate()
    {
        foreach (BuildingDeliveryRequest request in _pendingDeliveryRequest.OfType<BuildingDeliveryRequest>().ToList())
        {
            StorageBuilding storage = GlobalAccessor.Level.GetStoredBuildings<StorageBuilding>(false).FirstOrDefault(s => IsValidCandidateBuilding(s, false) && s.IsGoodAvailable(request.Good, true));
            if (storage != null) Send(request, storage);
        }
    }

    // The storage sends as much of the request as it holds.
    private void Send(BuildingDeliveryRequest request, StorageBuilding storage)
    {
        Merchandise merch = new Merchandise(request.Good, System.Math.Min(request.Quantity, storage.GetStorageQuantity(request.Good, true)), Merchandise.GenerateUniqueId());
        storage.SpawnDeliveryForSupplying(ConsumeRequest(request, merch), merch);
    }

    // A monument's request goes to the first storage that holds the good and has a carrier free.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ComputeMonumentRequest(object request)
    {
        BuildingDeliveryRequest delivery = (BuildingDeliveryRequest)request;
        StorageBuilding storage = GlobalAccessor.Level.GetStoredBuildings<StorageBuilding>(false).FirstOrDefault(s => s.IsGoodAvailable(delivery.Good, true) && s.HasAvailableCarrier(false));
        if (storage != null) Send(delivery, storage);
    }

    private bool IsValidCandidateBuilding(StorageBuilding storage, bool forMonument) =>
        storage.HasWorkforceAccess && storage.HasSufficientStaff && storage.SpawnPoint != CellCoord.Invalid;

    // The request shrinks by what is sent and is done once nothing is left.
    private Building ConsumeRequest(object request, Merchandise merch)
    {
        BuildingDeliveryRequest delivery = (BuildingDeliveryRequest)request;
        delivery.Quantity -= (int)merch.Quantity;
        if (delivery.Quantity <= 0) _pendingDeliveryRequest.Remove(request);
        return delivery.Building;
    }

    private StorageBuilding FindStorageBuildingForGood(BuildingType[] types, Good good, CellCoord coord) =>
        GlobalAccessor.Level.GetStoredBuildings<StorageBuilding>(false).Where(s => types.Contains(s.Type) && s.CanAcceptGoods(good))
            .OrderBy(s => Isometric.Distance(coord, s.SpawnPoint)).FirstOrDefault();
}

public class Family
{
    public List<string> CampaignAccomplishedMissionList = new List<string>();
    public List<string> CustomAccomplishedMissionList = new List<string>();
    public Period LastPlayedPeriod;
    public Period HighestReachedPeriod;
}


public class ReligionSettings
{
    public float PtahOracleBonus;
    public float SethAltarBonus;
    public float OsirisTempleBonus;
}

public class BattleSettings
{
    public Sprite TransportBkg, WarshipBkg;
    public float DeafeatBuildingPercentCollapse = 0.1f;
    public float DeafeatBuildingPercentFire = 0.1f;
}

public class BattleManager
{
    public BattleSettings BattleSettings = new BattleSettings();
    public bool BattleIncoming;
    public bool IsEnemyArmyStronger;
    public (int army, int warships, PharaohEnemy enemy)? LastBattle;
    private BattleResults _battleResults = new BattleResults();

    public void ExecuteBattle(int militaryAmount, int warshipAmount, I2.Loc.Pharaoh.Scripts.Managers.BattleSystem.EnemyArmySetting settings, PharaohEnemy enemy, bool naval) =>
        LastBattle = (militaryAmount, warshipAmount, enemy);

    public int DebensLost;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int ComputeDebensLostAfterDefeat() => DebensLost;

    // A lost battle costs the city some of its buildings.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyRandomBuildings()
    {
        foreach (Building building in GlobalAccessor.Level.GetStoredBuildings<Building>().Where(b => b.Type != BuildingType.Road).Take(1).ToList())
            GlobalAccessor.Level.StoredBuildings.Remove(building);
    }
}

public class EntertainmentManager
{
    // The venues' coverage of each kind of show; one rating is over another when every coverage is at least as high.
    public struct CoverageKey
    {
        public float Juggler, Musician, Dancer, Seneth, Zoo;

        public CoverageKey(float juggler, float musician, float dancer, float seneth, float zoo) => (Juggler, Musician, Dancer, Seneth, Zoo) = (juggler, musician, dancer, seneth, zoo);

        public bool IsOverCoverage(CoverageKey other) => Juggler >= other.Juggler && Musician >= other.Musician && Dancer >= other.Dancer && Seneth >= other.Seneth && Zoo >= other.Zoo;
    }

    public static EntertainmentManager Instance = new EntertainmentManager();
    public int CultureRating;
    public int CityEntertainmentBonus;
    private ulong _cityEntertainementBonusLastTime, _cultureRatingLastTime;
    private int _cityEntertainementBonus, _cultureRating;
    private int _jugglerShowCount, _musicianShowCount, _dancerShowCount;
    private IEnumerable<StageBuilding> _booths = new List<StageBuilding>(), _bandstands = new List<StageBuilding>(), _pavilions = new List<StageBuilding>();
    private IEnumerable<InteractiveBuilding> _senethHouses = new List<InteractiveBuilding>(), _zoos = new List<InteractiveBuilding>();
    private Dictionary<CoverageKey, int> _ratingByCoverage = new Dictionary<CoverageKey, int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetCultureRating() => CultureRating;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetCityEntertainmentBonus() => CityEntertainmentBonus;

    // Gathers the city's venues; with shows counted, each stage adds the performers on it.
    public void CollectData(bool countShows)
    {
        List<Building> buildings = GlobalAccessor.Level.GetStoredBuildings<Building>();
        _booths = buildings.OfType<StageBuilding>().Where(b => b.Type == BuildingType.EntertainmentEstrade).ToList();
        _bandstands = buildings.OfType<StageBuilding>().Where(b => b.Type == BuildingType.EntertainmentBandstand).ToList();
        _pavilions = buildings.OfType<StageBuilding>().Where(b => b.Type == BuildingType.EntertainmentPavillion).ToList();
        _senethHouses = buildings.OfType<InteractiveBuilding>().Where(b => b.Type == BuildingType.EntertainmentRaSennet).ToList();
        _zoos = buildings.OfType<InteractiveBuilding>().Where(b => b.Type == BuildingType.EntertainmentZoo).ToList();
        if (!countShows) return;
        IEnumerable<StageBuilding> stages = _booths.Concat(_bandstands).Concat(_pavilions);
        int Shows(WalkerType performer) => stages.Count(s => s.Performers.TryGetValue(performer, out Performer p) && p.OnStage);
        (_jugglerShowCount, _musicianShowCount, _dancerShowCount) = (Shows(WalkerType.Juggler), Shows(WalkerType.Musician), Shows(WalkerType.Dancer));
    }

    // A kind of show's figures; the last is the people its venues cover.
    public float[] GetBuildingData(BuildingType type)
    {
        float coverage = type == BuildingType.EntertainmentJuggler ? GetJugglerTotalCoverage() : type == BuildingType.EntertainmentMusician ? GetMusicianTotalCoverage()
            : type == BuildingType.EntertainmentDancer ? GetDancerTotalCoverage() : type == BuildingType.EntertainmentRaSennet ? GetSenethHouseCoverage() : GetZooCoverage();
        return new float[] { 0f, 0f, 0f, coverage };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJugglerTotalCoverage() => _booths.Count(b => b.IsWorkReady) * 400f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMusicianTotalCoverage() => _bandstands.Count(b => b.IsWorkReady) * 700f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDancerTotalCoverage() => _pavilions.Count(b => b.IsWorkReady) * 1200f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSenethHouseCoverage() => _senethHouses.Count(b => b.IsWorkReady) * 5000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetZooCoverage() => _zoos.Count(b => b.IsWorkReady) * 7500f;
}

public class TutorialEventContext
{
    public WalkerType WalkerTypeConcerned;
}

public class TutorialManager : MonoBehaviour
{
    public static TutorialManager Instance;
    public string DisplayedAlert;

    public void DisplayAlertUI(string title, bool fullscreen, string content, Sprite screenshot) => DisplayedAlert = title;

    public readonly List<TutorialEventContext> ProcessedEvents = new List<TutorialEventContext>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessTutorialEvent(TutorialEventContext context) => ProcessedEvents.Add(context);
}

public class ReligionManager
{
    public HashSet<DeityName> AngryGods = new HashSet<DeityName>();
    public Festival LastFestival { get; private set; }
    private Dictionary<DeityName, float> _deityMood = new Dictionary<DeityName, float>();
    private Dictionary<DeityName, int> _deityMonthsSinceLastFestival = new Dictionary<DeityName, int>();
    private I2.Loc.LocalizedString _lastChiefComment;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAnyGodAngry() => AngryGods.Count > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetChiefComment() => _lastChiefComment;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetMonthSinceLastFestival() => _deityMonthsSinceLastFestival.Values.DefaultIfEmpty(-1).Max();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFestival(Festival festival) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DailyUpdate() { }

    public static ReligionManager Instance = new ReligionManager();
    public ReligionSettings Settings = new ReligionSettings();
}

public class GiftAmountByRank
{
    public GiftRank Rank;
    public int Amount;
    public int[] BonusPerGiftInYear = new int[0];
}

public class MapGameplaySettings
{
    public List<GiftAmountByRank> GiftAmountByRank = new List<GiftAmountByRank>();
    private float _fireRiskMax;
    private float _collapsingRiskMax;
    private float _diseaseRiskMax;
    private float _malariaRiskMax;
    private float _crimeRiskMax;

    public float FireRiskMax => _fireRiskMax;
    public float CollapsingRiskMax => _collapsingRiskMax;
    public float DiseaseRiskMax => _diseaseRiskMax;
    public float MalariaRiskMax => _malariaRiskMax;
    public float CrimeRiskMax => _crimeRiskMax;
}

public class HouseLevelConfig
{
    public HouseLevel Level;
    public string Name;
    public float FireRisk;
    public float DiseaseRisk;
    public float MalariaRisk;
    public int EntertainmentThreshold;
    public int ProsperityCap;
    public int TaxRateMultiplier;
    public DifficultyValue FireRiskByDifficulty;
    public DifficultyValue EntertainmentThresholdByDifficulty;
    public DifficultyValue TaxRateMultiplierByDifficulty;
    public DifficultyValue ProsperityCapByDifficulty;
    public DifficultyValue MalariaRiskByDifficulty;
    public DifficultyValue DiseaseRiskByDifficulty;
}

public class HouseEvolutionLocales
{
    public string Evolve_NoMortuary = "Houses/#Evolve_NoMortuary";
    public string Devolve_NoMortuary = "Houses/#Devolve_NoMortuary";
    public string Devolve_NoPhysician = "Houses/#Devolve_NoPhysician";
}

public class HouseSettings
{
    public GameObject RobberPrefab;
    public HouseEvolutionLocales HouseEvolutionLocales = new HouseEvolutionLocales();
    private List<HouseLevelConfig> _levelConfigs = new List<HouseLevelConfig>();
    private Dictionary<HouseLevel, HouseLevelConfig> _levelConfigDict;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HouseLevelConfig GetConfig(HouseLevel level) => (_levelConfigDict ??= _levelConfigs.ToDictionary(c => c.Level))[level];
}

public class BuildPreview
{
    public Building PreviewBuilding;
}

public class BuildContext
{
    public BuildingType CurrentType;
    public int RotationIndex;
    public BuildPreview MainPreview = new BuildPreview();
}

public class ABaseLevelManager : MonoBehaviour
{
    private object _buildContext;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildMode_RecomputePreview() { }

    // The cells of a straight drag from start towards end, along the longer axis.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected List<CellCoord> ComputeBuildingMode_LineCoordsBetween(CellCoord start, CellCoord end)
    {
        Vector2 direction = new Vector2(end.x - start.x, end.y - start.y);
        int steps = System.Math.Max(System.Math.Abs((int)direction.x), System.Math.Abs((int)direction.y));
        List<CellCoord> coords = new List<CellCoord> { start };
        for (int i = 1; i <= steps; i++)
            coords.Add(new CellCoord(start.x + (int)System.Math.Round(direction.x * i / steps), start.y + (int)System.Math.Round(direction.y * i / steps)));
        return coords;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class UndoCommand
{
    public int Deben;
}

public class MapGameplay : MonoBehaviour
{
    public static MapGameplay Instance;
    private LevelMap _level;
    private MapGameplaySettings _settings = new MapGameplaySettings();
    private TimeManager _timeManager;

    public LevelMap Level { get => _level; set => _level = value; }
    public MapGameplaySettings Settings { get => _settings; set => _settings = value; }
    public int CityAnnualSalary;
    public Building Mansion;
    public UndoCommand Undo = new UndoCommand();
    private int _monthlyProsperityRating;

    // The city's prosperity, never above its houses' cap.
    public int MonthlyProsperityRating
    {
        get => _monthlyProsperityRating;
        set => _monthlyProsperityRating = Mathf.Clamp(value, 0, Level.ProsperityCap);
    }

    // Ranks the salary is below (positive) or above the rank the ruler granted.
    public int GetSalaryDelta() => (int)Level.PharaohRank - (int)Level.CurrentSalaryRank;

    public int GetGiftCost(GiftAmountByRank gift) => gift.Amount;

    public GiftRank GetHighestAffordableGift() => Settings.GiftAmountByRank.Where(g => GetGiftCost(g) <= Level.PersonalSavings).Select(g => g.Rank).DefaultIfEmpty(GiftRank.None).Max();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakeGiftToEgypt(GiftRank rank) => Level.PersonalSavings -= Settings.GiftAmountByRank.Where(g => g.Rank == rank).Sum(GetGiftCost);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ComputeMonthlyProsperityRating() { }

    public int Projections;

    private void ProjectPayroll() => Projections++;
    private void ProjectTaxes() => Projections++;

    // A new year: this year's accounts become last year's.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TreasuryYearlyUpdate()
    {
        Level.LastYearTreasuryData = Level.ThisYearTreasuryData;
        Level.ThisYearTreasuryData = new TreasuryData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TreasuryMonthlyUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessUndoCommand() => ChangeTreasury(Undo.Deben);
    // The city's money, kept with the map.
    public int Treasury { get => _level.Treasury; set => _level.Treasury = value; }
    public int CitySentiment;
    public bool HasDebt;
    public int TheftInTheYear;

    // A thief takes a tenth of the treasury.
    public void StealFromBuilding(Building building) => ChangeTreasury(-Treasury / 10);

    // The nearest house or palace for a thief.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Building GetClosestRobberyTarget(CellCoord fromCoord) =>
        Level.GetStoredBuildings<Building>().Where(b => !(b is Monument)).OrderBy(b => Isometric.Distance(fromCoord, b.SouthCornerCell)).FirstOrDefault();
    // The ruler's opinion of the city, kept with the map.
    public int KingdomRating
    {
        get => _level.KingdomRating;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _level.KingdomRating = value;
    }
    public TempleComplex TempleComplex;
    public Family CurrentFamily = new Family();

    public void ChangeTreasury(int amount) => Treasury += amount;

    // At the end of a campaign map the game resets the map's personal savings.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ComputeNextMap() => Level.PersonalSavings = 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsNotFortAndMaxFortNotReached(Building building) => true;

    public bool FlatModeAvailable = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsFlatModeCompatible() => FlatModeAvailable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
    private StaggeredCellCoord _currMouseCoord;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update_SelectionFlow() { }
}

public class WorkforceSettings
{
    public float WorkersFixedRatio;
    public int WalkerSpawnInterval = 10;
}

public class WorkforceManager : MonoBehaviour
{
    public static WorkforceManager Instance;
    public WorkforceSettings Settings = new WorkforceSettings();
    public List<WalkerBehavior> AllWalkers = new List<WalkerBehavior>();
    public float UnemploymentRatio;
    public int UnenmploymentOrNeededWorkforce;
    public bool NoUnemployment;

    // Each month's review tells of people out of work.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MonthlyUpdate()
    {
        if (UnemploymentRatio > 0f) UIManager.Instance.DisplayNotification(new NotificationContext { Title = "Events/#Notif_HighUnemployement_Title", SourceType = SourceType.PopulationHighUnemployment });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DailyUpdate() { }

    // The chief's comment on the workforce, with its figure.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string FormatChiefComment(string loca_key, int number) => string.Format(I2.Loc.LocalizationManager.GetTranslation(loca_key), number);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerable<InteractiveBuilding> GetSectorWorkingBuildings(Sector sector) => GlobalAccessor.Level.GetStoredBuildings<InteractiveBuilding>().Where(b => b.HasWorkforceAccess && b.Category == sector);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerable<InteractiveBuilding> GetWorkingBuildings(BuildingType type) => GlobalAccessor.Level.GetStoredBuildings<InteractiveBuilding>().Where(b => b.HasWorkforceAccess && b.Type == type);
}

public class PopulationManager : MonoBehaviour
{
    public enum PopulationMilestone { None, Hundred, Thousand }

    public int ChildrenCount;
    public int ProsperityCap = 100;
    public bool FoodOK { get; private set; }
    public string FoodStorageChiefMessage { get; private set; }
    public string FoodProductionChiefMessage { get; private set; }
    public List<string> Conditions = new List<string>();
    private I2.Loc.LocalizedString _housingCapacityLocale, _chiefFoodStockSupply1, _chiefFoodStockSupply2, _chiefFoodStockSupply3, _chiefFoodStockSupply4,
        _foodNothingInStorageLocale, _foodStorageCountLocale, _foodStorageDurationLocale, _foodProductionLocale,
        _commentFoodProductionEX2Shrink, _commentFoodProductionEX2Growth, _commentFoodProductionEX2, _commentFoodProductionEX15Shrink, _commentFoodProductionEX15Growth, _commentFoodProductionEX15,
        _commentFoodProductionEX1Shrink, _commentFoodProductionEX1Growth, _commentFoodProductionEX1, _commentFoodProductionPX2Shrink, _commentFoodProductionPX2Growth, _commentFoodProductionPX2,
        _commentFoodProductionPX15Shrink, _commentFoodProductionPX15Growth, _commentFoodProductionPX15, _commentFoodProductionPX1Shrink, _commentFoodProductionPX1Growth, _commentFoodProductionPX1;
    private List<string> _lastFoodComments = new List<string>();

    public bool ZeroPopulation => TotalPopulation == 0;

    public int GetProsperityCap() => ProsperityCap;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulationUpdate() { }

    // The overseer's lines on the city's people: the game's own texts, one a line.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<string> GetConditions(bool refreshComments) => new List<string>(Conditions);

    public static PopulationManager Instance;
    private int _totalPopulation;
    private PopulationMilestone _lastMilestone;

    public int TotalPopulation
    {
        get => _totalPopulation;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _totalPopulation = value;
    }
    private int _workforce;

    public int Workforce
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _workforce;
    }
}

public class TimeManager : MonoBehaviour
{
    public static TimeManager Instance;
    public ulong TotalDays;
    public static int s_MonthDuration = 30;
    public int CurrentMonth;
    public int CurrentYear;
    public int YearsElapsed;
    public bool IsPaused;
    public bool FieldsOpen = true;
    public float SpeedFactor = 1f;
    private int _currentDay;

    public int CurrentDay
    {
        get => _currentDay;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _currentDay = value;
    }

    public void PauseGame(bool pause) => IsPaused = pause;
    public bool AreFieldsOpen() => FieldsOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementMonth() => CurrentMonth = (CurrentMonth + 1) % 12;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementYear()
    {
        YearsElapsed++;
        if (GlobalAccessor.PlayerOptions.Gameplay.AutoSaveEnabled)
            GlobalAccessor.Level.SaveMap(Path.Combine(SerializationSettings.CurrentFamilySavePath, "AutoSave." + SerializationSettings.SaveExtension));
    }
}

public static class SerializationSettings
{
    public static string SaveExtension = "psav";
    public static string MapExtension = "map";
    public static string CurrentFamilySavePath = ".";
}

public static class FileManager
{
    // A missing family save folder is made anew.
    public static bool IsFamilyValidOrTryToFix() => Directory.CreateDirectory(SerializationSettings.CurrentFamilySavePath).Exists;
    public static Family SavedFamily;

    public static void SaveFamily(Family family) => SavedFamily = family;
    public static IEnumerable<string> ScanForMaps(string folder, bool recursive) => Directory.Exists(folder) ? Directory.GetFiles(folder, "*." + SerializationSettings.MapExtension) : new string[0];
    public static IEnumerable<string> ScanForContent(string folder, bool recursive, string filter) => Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
    public static LevelMap GetMapData(string path, bool fromResources) => File.Exists(path) ? new LevelMap { MapName = Path.GetFileNameWithoutExtension(path) } : null;

    public static bool IsValidFileName(string name) => !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}

public static class TextInfosHelper
{
    // The overseer's word for a coverage: none, poor, fair, good or perfect.
    public static string GetOverseerRatingDescription(float coverage) =>
        I2.Loc.LocalizationManager.GetTranslation("Overseers/#Rating_" + (coverage <= 0f ? "None" : coverage < 0.5f ? "Poor" : coverage < 0.8f ? "Fair" : coverage < 1f ? "Good" : "Perfect"));

    public static string ConvertMonthToShortName(Month month) => CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames[(int)month];
    public static string FormatWhiteNumbers(int number) => $"<color=#ffffff>{number}</color>";
}

public enum FloodYear { FIRST, SECOND }

public class FloodManager : MonoBehaviour
{
    public static FloodManager Instance;
    public int FloodStartMonth;
    public int FloodFirstDay;
    public int FloodEndMonth;
    private UIManager _uiManager;
    private float _nextFloodQuality;
    public float NextFloodQuality { get => _nextFloodQuality; set => _nextFloodQuality = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FloodPredictionNotification() => _uiManager.DisplayFlood(_nextFloodQuality, FloodYear.FIRST);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ComputeNextFloodQuality(float baseQuality) => NextFloodQuality = baseQuality;
}

public class OptionManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerable GetAvailableResolutions() => Screen.resolutions;

    public System.Action OnButtonConfirmClickEvent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveConfiguration() => SavedConfigurations++;

    internal int SavedConfigurations;
}

public class CameraAspectFitter : MonoBehaviour
{
    private float _lastAskedWidth;
    private float _lastAskedHeight;
    private float _lastScreenWidth;
    private float _lastScreenHeight;
    private Camera _cam;

    // The camera is letterboxed to 16:9 within the screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRect()
    {
        float aspect = 16f / 9f / ((float)Screen.width / Screen.height);
        _cam.rect = aspect < 1f ? new Rect((1f - aspect) / 2f, 0f, aspect, 1f) : new Rect(0f, (1f - 1f / aspect) / 2f, 1f, 1f / aspect);
    }

    // Clears the screen around the camera's rect; nothing is drawn here.
    private IEnumerator ClearScreen() { yield break; }
}
