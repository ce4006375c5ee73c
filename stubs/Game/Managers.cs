// Stand-in for the game's managers and global state: singletons are settable statics, fields hold state.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GlobalAccessor
{
    public static LevelMap Level;
    public static PlayerOptions PlayerOptions = new PlayerOptions();
}

public class PlayerOptions
{
    public class GraphicsSection
    {
        public int Width;
        public int Height;
    }

    public GraphicsSection Graphics = new GraphicsSection();
}

public class MapGameplay : MonoBehaviour
{
    public static MapGameplay Instance;
    public LevelMap Level;
}

public class WorkforceManager : MonoBehaviour
{
    public float UnemploymentRatio;
    public int UnenmploymentOrNeededWorkforce;
}

public class TimeManager : MonoBehaviour
{
    public static TimeManager Instance;
    public int CurrentMonth;
    public int CurrentDay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementMonth() => CurrentMonth = (CurrentMonth + 1) % 12;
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FloodPredictionNotification() => _uiManager.DisplayFlood(_nextFloodQuality, FloodYear.FIRST);
}

public class OptionManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerable GetAvailableResolutions() => Screen.resolutions;
}

public class CameraAspectFitter : MonoBehaviour
{
    private float _lastAskedWidth;
    private float _lastAskedHeight;
    private float _lastScreenWidth;
    private float _lastScreenHeight;
    private Camera _cam;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRect() { }
}
