// Stand-in for the game's map data: the loaded level and its building availability.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

public enum BuildingType { Bridge2 }

public enum MapBuildingState { Unavailable, Locked, Unlocked, WorkAgain }

public class LevelMap
{
    public Dictionary<BuildingType, MapBuildingState> BuildingStates = new Dictionary<BuildingType, MapBuildingState>();

    public List<Building> StoredBuildings = new List<Building>();
    public float FloodBaseQuality;
    public int CurrentMonth;
    public int CurrentYear;
    public string CityName;

    public List<House> GetHouseListFromLevel(HouseLevel level) => GetStoredBuildings<House>(true).Where(h => h.CurrentHouseLevel == level).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveMap(string savePath) => File.WriteAllText(savePath, CityName);

    public List<T> GetStoredBuildings<T>(bool includeUnfinished) => StoredBuildings.OfType<T>().ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static LevelMap LoadMap(string savePath, bool fromResources) => new LevelMap();
}
