// Stand-in for the game's map data: the loaded level, its cells and building availability, the level manager, isometric coordinates and sprite pattern selection.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// The numbers are those 028's sound tables key their buildings by; the other members follow from 200.
public enum BuildingType
{
    NileSoilFarm = 24, LettuceFarm = 25, PoultryFarm = 26, NileFruitFarm = 27, FigFarm = 28, MeadowFarm = 29, MoorFlaxFarm = 30, ReedFarm = 31,
    BastetTemple = 107, OsirisTemple = 108, PtahTemple = 109, RaTemple = 110, SethTemple = 111,
    Embalmer = 128, Engineer = 129, TaxFarm = 138, School3 = 141,
    Bridge2 = 200, CommonHouse, LevelTwoHouse, SmallResidence, CatapultFactory, ChariotMaker, Dock, DynastyMansion, FamilyMansion, MagicResearch, SethAltar, WaterLift, Fisherman,
    Plaza, Drainage, RoadBlockade, School, StorageYard, Amphitheater, Bar, Barracks, CourtHouse, Fountain, HighTaxCollector, Hospital,
    MansionL, MansionM, MansionS, MilitaryFortL, MilitaryFortS, PalaceL, PalaceM, PalaceS, ScribeAcademy, ScribeSchool, ScribeUniversity, Theater, Tower,
    Water, Road, Garden, Booth, Bandstand, Pavilion, Clinic, Observatory, Junction, Quarry, Beach, SubstractTool, Exportable, Importable,
    Tribunal, Colonnade, ScrollCabinet, Temple, Oracle, Chapel, Palisade, GardenPath, Library, Caesareum, Pharos, BrickCorePyramid, SunDisk,
    Mastaba, Mastaba_C1, Mastaba_C2, BentPyramid, SteppedPyramid, BentPyramid_C1, BentPyramid_C2,
    BrickCorePyramid_C1, BrickCorePyramid_C2, BrickCorePyramid_C3, BrickCorePyramid_C4, BrickCorePyramid_C5,
    SteppedPyramid_C1, SteppedPyramid_C2, SteppedPyramid_C3, SteppedPyramid_C4, SteppedPyramid_C5,
    Pyramid_C1, Pyramid_C2, Pyramid_C3, Pyramid_C4, Pyramid_C5, Obelisk, Sphinx, TombKings, CollapsedMonumentFoundation,
    Fort, FortArchers, FortCavalry, FortInfantry, FlaxFarm, Shrine, Altar, Peristyle, Gymnasium, Onager, FestivalSquare, DwellingPart1x1,
    Rubble, Ferry, Bazaar, Wharf, DistributionCenter, Raft, Market, GuildCarpenters, GuildMasons, GuildConstructors, Mausoleum_C1, Mausoleum_C2,
    Bridge, VillagePalace, TownPalace, CityPalace, GameHunter, DyeWorks, Mortuary, SenetHouse, Zoo, PoliceStation, Courthouse, StatueBig, Storage, Mausoleum, SunTemple, Pyramid, WayPassengerFerryLanding, BridgeWayPassengerFerryLanding, Monument15, Monument16, Monument17, Monument18, FactoryMerchBeverageA1, FactoryMerchBeverageA3,
    NavalWharf, WoodenWharf, NormalFort, ToweredFort, Castle, PamemerFarm, School2, LyreMaker, Colosseum, Senate, Governance1, Governance2,
    Palace1, Palace2, Palace3, Pottery, RecruitingPost, Dock1, Granary2, Lumber, Peasant, NormalSoldier,
    // 022's names.
    DockTransport, DockWarships, EducationLibrary, EducationScribalSchool, EntertainmentBandstand, EntertainmentDancer, EntertainmentEstrade, EntertainmentJuggler, EntertainmentMusician, EntertainmentPavillion, EntertainmentRaSennet, EntertainmentZoo, HealthDentist, HealthEmbalmer, HealthHerbalist, HealthPhysician, MonumentLargeObeliskHatchepsout, MonumentLargeObeliskMenkaure, MonumentLargePyramidAkhenaten, MonumentLargePyramidAmenemhat, MonumentLargePyramidAmenemhatAmun, MonumentLargePyramidAmenemhet, MonumentLargePyramidAmenemhetAhmes, MonumentLargePyramidBah, MonumentLargePyramidHatchepsaout, MonumentLargePyramidHuni, MonumentLargePyramidKhaf, MonumentLargePyramidKharusy, MonumentLargePyramidMenkaure, MonumentLargePyramidMenkhaure, MonumentLargePyramidMerenre, MonumentLargePyramidNeferefere, MonumentLargePyramidNyuserre, MonumentLargePyramidPepi, MonumentLargePyramidSahure, MonumentLargePyramidSekhemket, MonumentLargePyramidSenusret, MonumentLargePyramidTeti, MonumentLargePyramidUserkare, MonumentMediumMastabaAtef, MonumentMediumMastabaAy, MonumentMediumMastabaDjedi, MonumentMediumMastabaDjefa, MonumentMediumMastabaUserkaf, MonumentMediumObeliskPiye, MonumentSmallMastabaAsh, MonumentSmallMastabaHakar, MonumentSmallMastabaLota, MonumentSmallObeliskSesostris, MonumentSmallPyramidIry, MonumentSmallPyramidRahotep, ProductionBowmaker, ProductionBrewery, ProductionBrickworks, ProductionCarpentersGuild, ProductionCattleRanch, ProductionChariotWorkshop, ProductionClayPit, ProductionGemcutter, ProductionHuntingLodge, ProductionJetty, ProductionLampMaker, ProductionMineCopper, ProductionMineGems, ProductionPaintMaker, ProductionPapyrusMakerWorkshop, ProductionPotterWorkshop, ProductionQuarryGranite, ProductionQuarryLimestone, ProductionQuarryPlainstone, ProductionQuarrySandstone, ProductionShieldmaker, ProductionWeaponsmith, ProductionWeavery, StorageFood, StorageGranary
}

public enum MapBuildingState { Unavailable, Locked, Unlocked, WorkAgain }

public class RoadCellData { }

public class CellGroup
{
    public Cell MainCell;
}

public enum MapSize { Small, Medium, Large }

public class TreasuryData
{
    public float TaxedPopulationPercentage;
    public int Import;
    public int Exports;
    public int Theft;
    public int Construction;
    public int Balance;
    public int Gifts;
    public int MilitaryLosses;
    public int TotalIncome;
    public int TotalOutcome;

    public int Net => TotalIncome - TotalOutcome;
}



public struct CellCoord
{
    public static readonly CellCoord Invalid = new CellCoord(-1, -1);
    public int x, y;

    public CellCoord(int x, int y) { this.x = x; this.y = y; }

    // The stand-in's grids share their origin: a cell's world position is its coordinate.
    public StaggeredCellCoord ToStaggered() => new StaggeredCellCoord(x, y);
    public Vector3 ToWorldAStar() => new Vector3(x, y, 0f);
    public Vector3 ToWorldBuilding() => new Vector3(x, y, 0f);
    public Vector3 ToWorld(int sortingLayer) => new Vector3(x, y, 0f);

    public static bool operator ==(CellCoord a, CellCoord b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(CellCoord a, CellCoord b) => !(a == b);
    public override bool Equals(object obj) => obj is CellCoord c && c == this;
    public override int GetHashCode() => (x, y).GetHashCode();
}

public struct StaggeredCellCoord
{
    public int x, y;
    public StaggeredCellCoord(int x, int y) { this.x = x; this.y = y; }

    public CellCoord ToDiamond() => new CellCoord(x, y);
}

public class Cell
{
    public StaggeredCellCoord Coordinates;
    public TerrainType Terrain;
    public CellGroup Group;
    public bool militaryProtected;
    public List<object> AdditionalData = new List<object>();

    public bool IsWater() => Terrain == TerrainType.Water;
    public bool ContainsAdditionalData<T>() => AdditionalData.OfType<T>().Any();
    public Building Building;
    public List<WalkerBehavior> Walkers = new List<WalkerBehavior>();
    public bool HasBuilding => Building != null;
    public bool HasWalkers => Walkers.Count > 0;

    // A road goes on open land.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsRoadConstructible() => Building == null && !IsWater();
}

public class LevelMap
{
    public List<Cell> Cells = new List<Cell>();
    public HashSet<CellCoord> RoadCells = new HashSet<CellCoord>();

    // Both ends lie on the road network.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreRoadsConnected(CellCoord roadA, CellCoord roadB, bool allowUnfinished) => RoadCells.Contains(roadA) && RoadCells.Contains(roadB);

    public Cell GetCell(StaggeredCellCoord coord) => Cells.FirstOrDefault(c => c.Coordinates.x == coord.x && c.Coordinates.y == coord.y);
    public Cell GetCell(CellCoord coord) => GetCell(coord.ToStaggered());
    public Dictionary<MapFlagType, List<CellCoord>> Flags = new Dictionary<MapFlagType, List<CellCoord>>();

    public List<CellCoord> GetAllFlagsCoord(MapFlagType type) => Flags.GetValueOrDefault(type) ?? new List<CellCoord>();

    public List<Cell> GetSurroundingDiagonalCells(Cell cell) =>
        new[] { Isometric.Direction.NORTH_EAST, Isometric.Direction.SOUTH_EAST, Isometric.Direction.SOUTH_WEST, Isometric.Direction.NORTH_WEST }
            .Select(d => GetCell(Isometric.GetTarget(cell.Coordinates.ToDiamond(), d))).ToList();

    public List<Cell> GetSurroundingCells(CellCoord coord, int radius) => GetSurroundingCells(GetCell(coord) ?? new Cell { Coordinates = coord.ToStaggered() }, radius);
    public List<WalkerBehavior> PostDeserializationWalkers = new List<WalkerBehavior>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Building> GetMilitaryDestroyableBuildings() => StoredBuildings.ToList();

    // The first building an attacker's path from the coordinate reaches.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Building GetFirstMilitaryBuildingAccessible(CellCoord from)
    {
        foreach (Building building in GetMilitaryDestroyableBuildings())
        {
            Pathfinding.ABPath path = Pathfinding.ABPath.Construct(from.ToWorldAStar(), building.SpawnPoint.ToWorldAStar());
            path.enabledTags = 6151;
            Pathfinding.AstarPath.StartPath(path);
            if (!path.error) return building;
        }
        return null;
    }

    public List<Cell> GetSurroundingCells(Cell cell, int radius) =>
        Cells.Where(c => c != cell && System.Math.Abs(c.Coordinates.x - cell.Coordinates.x) <= radius && System.Math.Abs(c.Coordinates.y - cell.Coordinates.y) <= radius).ToList();

    public Dictionary<BuildingType, MapBuildingState> BuildingStates = new Dictionary<BuildingType, MapBuildingState>();

    public List<Building> StoredBuildings = new List<Building>();
    public float FloodBaseQuality;
    public WinCondition WinCondition = new WinCondition();
    public HashSet<Good> AvailableGoods = new HashSet<Good>();
    public int Treasury;
    public int LossThisMonth;
    public int GainThisMonth;
    public Dictionary<Good, GoodData> GoodData = new Dictionary<Good, GoodData>();
    public Dictionary<Good, GoodPrice> GoodImportExportPrice = new Dictionary<Good, GoodPrice>();

    public int GetTotalGoodQuantity(Good good) => GetStoredBuildings<StorageBuilding>().Sum(s => s.GetStorageQuantity(good, true));
    public DifficultyLevel CurrentDifficulty;
    public int KingdomRating;
    public int PersonalSavings;
    public bool IsCampaignMap;
    public string MapName;
    public Period CampaignPeriod;
    private int _rescueGift;

    public int RescueGift
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _rescueGift;
    }
    public Month CurrentMonth;
    public int CurrentYear;
    public int CurrentDay;
    public int StartingYear;
    public string CityName;
    public string CityTagLine;
    public MapSize Size;
    public int DebtCount;
    public int LastPaidSalaries;
    public int LastPaidTaxes;
    public int PersonalSalaryAnnualTotal;
    public int GiftMadeThisYear;
    public int LastGiftMadeMonth;
    public int LastGiftMadeYear;
    public PharaohRank CurrentSalaryRank;
    public PharaohRank PharaohRank;
    public Dictionary<int, WorldMapCityState> MapCityStates = new Dictionary<int, WorldMapCityState>();
    public TreasuryData ThisYearTreasuryData = new TreasuryData();
    public int LastTributeYear;
    public List<int> GainOnLast12Months = new List<int>();
    public List<int> LossOnLast12Months = new List<int>();
    public int LastYearKingdomRating;
    public int KingdomAnnualSalary;
    public int ProsperityCap;
    public MapPrey PreyType;
    public List<BuildingType> AvailableBuildings = new List<BuildingType>();
    public TreasuryData LastYearTreasuryData = new TreasuryData();
    public List<NotificationContext> Notifications = new List<NotificationContext>();
    public List<ScriptedEvent> InstantiatedEvents = new List<ScriptedEvent>();
    public List<ScriptedEvent> TemplateEvents = new List<ScriptedEvent>();
    public PharaohEnemy PharaohEnemy;
    public int TheftThisYear;
    public bool LoadedFromResources;
    private string _mapPath;

    public string MapPath
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _mapPath;
        set => _mapPath = value;
    }

    public readonly List<Building> DeserializedBuildings = new List<Building>();

    // A saved building is read back onto the map; one whose data is broken throws.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessBuildingDeserialization(Building building)
    {
        if (building == null) throw new System.IO.InvalidDataException("Building data is corrupt");
        DeserializedBuildings.Add(building);
    }

    // Reads the map's parameters back in the order the save wrote them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeserializeParamHeaderBlock(string[] header)
    {
        string Line(int index) => index < header.Length ? header[index] : string.Empty;
        CityName = Line(0);
        int.TryParse(Line(1), out CurrentYear);
        MapName = Line(2);
        int.TryParse(Line(3), out LastTributeYear);
        if (Line(4) != string.Empty) _mapPath = Line(4);
    }

    // The save holds the map's parameters, one a line.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartSerializationInto(TextWriter writer)
    {
        foreach (string line in new[] { CityName, CurrentYear.ToString(), MapName, LastTributeYear.ToString(), MapPath }) writer.WriteLine(line);
    }

    public List<House> GetHouseListFromLevel(HouseLevel level) => GetStoredBuildings<House>(true).Where(h => h.CurrentHouseLevel == level).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SaveMap(string savePath)
    {
        using (StreamWriter writer = File.CreateText(savePath)) StartSerializationInto(writer);
        return true;
    }

    public MapHumidity Climate;
    public Dictionary<MapMusicMode, List<MapMusicData>> MapMusics = new Dictionary<MapMusicMode, List<MapMusicData>> { [MapMusicMode.City] = new List<MapMusicData>(), [MapMusicMode.Military] = new List<MapMusicData>() };

    public class MapMusicData
    {
        public string ClipName;
        public int MinPopulationThreshold;
        public int MaxPopulationThreshold;
        public AudioClip Clip;
    }

    public List<T> GetStoredBuildings<T>(bool includeUnfinished = true) => StoredBuildings.OfType<T>().ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static LevelMap LoadMap(string savePath, bool fromResources)
    {
        LevelMap map = new LevelMap { _mapPath = savePath, LoadedFromResources = fromResources };
        map.DeserializeParamHeaderBlock(File.Exists(savePath) ? File.ReadAllLines(savePath) : new string[0]);
        return map;
    }
}

public static class CoordinateExtensions
{
    public static CellCoord ToCellCoord(this Vector3 position) => new CellCoord((int)System.Math.Round(position.x), (int)System.Math.Round(position.y));
}

public static class Isometric
{
    public static IEnumerable<StaggeredCellCoord> GetRingCoordsFromRange(StaggeredCellCoord center, int range)
    {
        for (int x = -range; x <= range; x++)
            for (int y = -range; y <= range; y++)
                if (System.Math.Max(System.Math.Abs(x), System.Math.Abs(y)) == range) yield return new StaggeredCellCoord(center.x + x, center.y + y);
    }

    public static CellCoord MouseToCell() => Input.mousePosition.ToCellCoord();

    public enum Direction { NORTH, NORTH_EAST, EAST, SOUTH_EAST, SOUTH, SOUTH_WEST, WEST, NORTH_WEST }

    private static readonly (int x, int y)[] steps = { (0, 1), (1, 1), (1, 0), (1, -1), (0, -1), (-1, -1), (-1, 0), (-1, 1) };

    public static CellCoord GetTarget(CellCoord from, Direction direction, int distance = 1) =>
        new CellCoord(from.x + steps[(int)direction].x * distance, from.y + steps[(int)direction].y * distance);

    // Deeper rows and larger footprints are drawn further back.
    public static float ComputeZDepthFromSize(StaggeredCellCoord coord, int sortingLayer, int size) => sortingLayer + (coord.y + size) * 0.001f;

    public static int Distance(CellCoord a, CellCoord b) => System.Math.Max(System.Math.Abs(a.x - b.x), System.Math.Abs(a.y - b.y));
}

public class LevelManager : MonoBehaviour
{
    public List<ProductionBuilding> Productions = new List<ProductionBuilding>();

    // A collapse takes a random building of the type off the map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CellCoord DestroyRandomBuilding(BuildingType type)
    {
        ProductionBuilding building = Productions.FirstOrDefault(p => p.Type == type);
        if (building == null) return CellCoord.Invalid;
        Productions.Remove(building);
        GlobalAccessor.Level.StoredBuildings.Remove(building);
        return building.NorthCornerCell;
    }

    // The kingdom road's path came back; the original reports a broken road.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void KingdomRoadIntegrityResult(Pathfinding.Path p)
    {
        if (p.vectorPath.Count == 0) UIManager.Instance.DisplayNotification(new NotificationContext { Title = "Events/#Notif_KingdomRoadBroken_Title", SourceType = SourceType.KingdomRoadBroken });
    }
    public float ActiveServiceInDays = 30f;
    public List<Fort> CityForts = new List<Fort>();
    public List<CompanyBehavior> CityCompanies = new List<CompanyBehavior>();
    public List<WharfBuilding> CityWharf = new List<WharfBuilding>();
    public static LevelManager Instance;
    public GameObject RockPusherPrefab;
    public GameObject DeliveryManPrefab;
    public List<Monument> Monuments = new List<Monument>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapReadyCallback() { }

    // Goods in the city's storages; those without workforce count only when asked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetGoodTotalStoredQuantity(Good good, bool ignoreWorkforce) =>
        GlobalAccessor.Level.GetStoredBuildings<StorageBuilding>().Where(s => ignoreWorkforce || s.HasWorkforceAccess).Sum(s => s.GetStorageQuantity(good, true));

    public List<NileFarmBuilding> NileFarms = new List<NileFarmBuilding>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public NileFarmBuilding GetFarmRequiringLaborer(CellCoord fromCoord) => NileFarms.FirstOrDefault(f => f.WaitingForLaborer);
}

public class RenderSettingContext
{
    public string CustomPattern;
    public int Rotation;
    public string Transition;
}

public class SpritePatternSelector
{
    public class SPSPair
    {
        public string Pattern;
        public Sprite Sprite;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Sprite> GetMatchingSprites(List<SPSPair> pairs, RenderSettingContext context) => pairs.Select(p => p.Sprite).ToList();

    public static Sprite Choose(List<SPSPair> pairs, RenderSettingContext context) => GetMatchingSprites(pairs, context).FirstOrDefault();
}
