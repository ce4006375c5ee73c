// Stand-in for the game's monument construction: work tickets, steps and parts, the walker spawner, the road check's A* helper and the prefab pool.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using I2.Loc;
using TMPro;
using UnityEngine;

namespace Utils
{
    public class PrefabPool<T> where T : Component
    {
        private readonly List<T> instances = new List<T>();

        public void Add(T instance) => instances.Add(instance);

        public T Get()
        {
            T instance = instances.FirstOrDefault(i => !i.gameObject.activeSelf);
            instance?.gameObject.SetActive(true);
            return instance;
        }
        public IEnumerable<T> ActiveInstances() => instances.Where(i => i.gameObject.activeSelf);

        public void Clear()
        {
            foreach (T instance in instances) instance.gameObject.SetActive(false);
        }
    }
}

public class MonumentWorkingTicket
{
    public Monument Monument;
    public float Quantity;
}

public class MonumentWorkingTicketDelivery : MonumentWorkingTicket { }

public class MonumentWorkingTicketLaborer : MonumentWorkingTicket { }

public static class WalkerSpawner
{
    public class Context
    {
        public GameObject WalkerPrefab;
        public CellCoord OriginCoord;
        public Building OriginBuilding;
        public Building DestinationBuilding;
        public Action<WalkerBehavior> WalkerSpawnedCallback;
        public Action WalkerSpawnFailureCallback;
        public bool FromDeserialization;

        public AmbulomancyGenerator Ambulomancy;
        public int AmbulomancySpell;

        public Context SetAmbulomancy(AmbulomancyGenerator generator, int spell, int target)
        {
            Ambulomancy = generator;
            AmbulomancySpell = spell;
            return this;
        }

        public Context SetDestinationSpawnPoint(Building destination)
        {
            DestinationBuilding = destination;
            return this;
        }
    }

    // A new walker from the prefab, on its way from the origin to the destination.
    public static void SpawnWalker(Context context, Action<Pathfinding.Path> preparePath)
    {
        WalkerBehavior walker = context.WalkerPrefab == null ? null : UnityEngine.Object.Instantiate(context.WalkerPrefab).GetComponent<WalkerBehavior>();
        if (walker == null)
        {
            context.WalkerSpawnFailureCallback?.Invoke();
            return;
        }
        walker.SetupWalkerFromContext(context);
        Pathfinding.ABPath path = Pathfinding.ABPath.Construct(context.OriginCoord.ToWorldAStar(), (context.DestinationBuilding?.SpawnPoint ?? context.OriginCoord).ToWorldAStar());
        preparePath?.Invoke(path);
        Pathfinding.AstarPath.StartPath(path);
        context.WalkerSpawnedCallback?.Invoke(walker);
    }
}

public class MonumentPart
{
    public CellCoord Coordinate;
    public Vector3 Position;
    private Sprite _sprite;

    public Sprite GetSprite() => _sprite;
    public void SetSprite(Sprite sprite, float alpha) => _sprite = sprite;
}

public class MonumentSpriteComputationData
{
    public bool SpriteComputationRotation;
    public ESpriteComputation SpriteComputationMode;
    public List<CellCoord> OutsideCells = new List<CellCoord>();
    public List<SpritePatternSelector.SPSPair> Sprites = new List<SpritePatternSelector.SPSPair>();

    public List<CellCoord> GetOutsideWorldCoordCell(Monument monument) => OutsideCells;
    public List<SpritePatternSelector.SPSPair> GetSprites(Monument monument) => Sprites;
}

public class AMonumentStepData { }

public class MonumentSpritesData
{
    public List<Sprite> Sprites = new List<Sprite>();

    public List<Sprite> GetSprites(Monument monument) => Sprites;
}

public class MonumentSpriteConstraint
{
    public MonumentSpritesData SpritesData = new MonumentSpritesData();
}

public static class MonumentStepFactory
{
    public static IMonumentStep CreateStep(Monument monument, AMonumentStepData data) => data is MonumentStepFloorData floor ? new MonumentStepFloor { Data = floor } : null;
}

public class MonumentStepFloorData : AMonumentStepData
{
    public List<MonumentSpriteConstraint> SpritesConstraints = new List<MonumentSpriteConstraint>();
    public MonumentSpritesData SpritesDefault = new MonumentSpritesData();
    public int CellSize = 1;
    public bool UseSorting;
    public int SortingSize;
    public int ApplyAdditionalSizeOffset;
    public int SortingLayer;
    public float DepthOffset;
    public MonumentSpriteComputationData SpriteData = new MonumentSpriteComputationData();

    public MonumentSpriteComputationData GetDataForWorldCoordinate(Monument monument, MonumentStepFloor step, CellCoord coordinate) => SpriteData;
}

public abstract class AMonumentStep<T> : IMonumentStep
{
    public bool Finished;
    public Material Material { get; set; }

    public void InstantFinish() => Finished = true;

    private Monument _monument;
    public T Data;
    protected readonly Dictionary<CellCoord, MonumentPart> _parts = new Dictionary<CellCoord, MonumentPart>();

    public Dictionary<EGuildType, int> WorkersRequired = new Dictionary<EGuildType, int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Dictionary<EGuildType, int> GetWorkersRequired() => new Dictionary<EGuildType, int>(WorkersRequired);

    public MonumentPart GetMonumentPart(CellCoord coordinate) => _parts.TryGetValue(coordinate, out MonumentPart part) ? part : _parts[coordinate] = new MonumentPart { Coordinate = coordinate };
}

public class MonumentStepFloor : AMonumentStep<MonumentStepFloorData>
{
    public bool IsPyramid;
    public List<MonumentCellArea> CellAreas = new List<MonumentCellArea>();

    public List<MonumentCellArea> GetCellAreaContainer() => CellAreas;

    // One mark a side of the cell: '1' where that neighbour lies outside the monument.
    private char[] ComputeExternalTransitionMask(CellCoord coordinate, int cellSize, List<CellCoord> outside) => new[]
    {
        outside.Contains(new CellCoord(coordinate.x, coordinate.y + cellSize)) ? '1' : '0',
        outside.Contains(new CellCoord(coordinate.x + cellSize, coordinate.y)) ? '1' : '0',
        outside.Contains(new CellCoord(coordinate.x, coordinate.y - cellSize)) ? '1' : '0',
        outside.Contains(new CellCoord(coordinate.x - cellSize, coordinate.y)) ? '1' : '0',
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ComputeSpriteForCell(CellCoord a_coordinate) { }
}

public class MonumentStepRoyalTombRoom
{
    private MonumentPart _roomPart = new MonumentPart();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MonumentPart BuildRoomPart() => _roomPart;
}

public static class AStarHelper
{
    public static StorageBuilding ComputeAndGetNearestStorage(CellCoord from, IEnumerable<StorageBuilding> storages, bool a, bool fromLand) =>
        storages.OrderBy(s => Isometric.Distance(from, s.SpawnPoint)).FirstOrDefault();

    // The nearest building entry that lies on a cell of the loaded map; none reachable gives CellCoord.Invalid.
    private static CellCoord ProcessComputeAndGetNearestBuildingCoord(Vector3 from, Vector3[] entries, bool a, bool b) =>
        entries.Where(e => GlobalAccessor.Level.GetCell(e.ToCellCoord()) != null).OrderBy(e => Math.Abs(e.x - from.x) + Math.Abs(e.y - from.y))
            .Select(e => e.ToCellCoord()).DefaultIfEmpty(CellCoord.Invalid).First();
}

public class MonumentInfos : MonoBehaviour
{
    private Monument _monument;
    private TextMeshProUGUI m_ContentTextModel;
    private TextMeshProUGUI m_FinishedText;
    private GameObject _BurialGoodsLayout;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetFinishedText() => LocalizationManager.GetTranslation("Monuments/#Done");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetWoodForCarpenters(Dictionary<EGuildType, int> a_workersRequired) => string.Empty;

    // One row a good still needed: its quantity and name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<List<string>> GetContentText(Dictionary<Good, int> a_goodsRemaining) =>
        new List<List<string>> { a_goodsRemaining.Select(g => $"{g.Value} {LocalizationManager.GetTranslation("Names/#" + g.Key)}").ToList() };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetProgressionText() => LocalizationManager.GetTranslation("Monuments/#Progression");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetPyramidGoodStored(List<Good> a_goodsRequired) => a_goodsRequired.Select(GetGoodStored).LastOrDefault();

    // Only storages whose road reaches the monument count; asked here, not through Connected, so the road check's caller is this method.
    private string GetGoodStored(Good good) =>
        GlobalAccessor.Level.GetStoredBuildings<StorageBuilding>().Any(s => s.GetGoodQuantity(good) > 0 && GlobalAccessor.Level.AreRoadsConnected(Monument.EntryCoord, s.SpawnPoint, false))
            ? string.Format(LocalizationManager.GetTranslation("Monuments/#GoodStored"), good) : string.Empty;

    // Masons are needed and no work camp's road reaches the monument.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetNoWorkCamp(Dictionary<EGuildType, int> a_workersNeeded) =>
        a_workersNeeded.ContainsKey(EGuildType.Mason) && !GlobalAccessor.Level.GetStoredBuildings<WorkCampBuilding>().Any(w => GlobalAccessor.Level.AreRoadsConnected(Monument.EntryCoord, w.SpawnPoint, false))
            ? LocalizationManager.GetTranslation("Monuments/#Foreman_NoWorkCamp") : string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshMonument() => _BurialGoodsLayout.SetActive(true);

    private Monument Monument => _monument;

    private bool Connected(IEnumerable<Building> buildings) => buildings.Any(b => GlobalAccessor.Level.AreRoadsConnected(Monument.EntryCoord, b.SpawnPoint, false));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreConnectedByRoad(List<StorageBuilding> buildings) => Connected(buildings);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreConnectedByRoad(List<WorkCampBuilding> buildings) => Connected(buildings);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreConnectedByRoad(List<GuildBuilding> buildings) => Connected(buildings);
}

public class MonumentDeliveryData
{
    public Good GoodType;
    public float Quantity;
}

// A part of a monument floor with the goods it still asks for.
public class MonumentCellArea
{
    public bool IsFinished;
    public List<MonumentDeliveryData> GoodRequirement = new List<MonumentDeliveryData>();
}
