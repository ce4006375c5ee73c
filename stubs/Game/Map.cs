// Stand-in for the game's map data: the loaded level and its building availability.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public enum BuildingType { Bridge2 }

public enum MapBuildingState { Unavailable, Locked, Unlocked, WorkAgain }

public class LevelMap
{
    public Dictionary<BuildingType, MapBuildingState> BuildingStates = new Dictionary<BuildingType, MapBuildingState>();

    public List<Building> StoredBuildings = new List<Building>();
    public float FloodBaseQuality;

    public List<T> GetStoredBuildings<T>(bool includeUnfinished) => StoredBuildings.OfType<T>().ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static LevelMap LoadMap(string savePath, bool fromResources) => new LevelMap();
}
