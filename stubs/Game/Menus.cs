// Stand-in for the game's menus: the main menu's panels and history, the campaign selector, loading screen, save dialog, mission details, map editor and world map.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace I2.Loc
{
    public static class ScriptLocalization
    {
        public static class Menu
        {
            public static string _BC => LocalizationManager.GetTranslation("Menu/_BC");
            public static string _AD => LocalizationManager.GetTranslation("Menu/_AD");
        }
    }
}

public class CoreUIManager : MonoBehaviour
{
    public static CoreUIManager Instance;
}

public class MainMenuPanel : MonoBehaviour
{
    public virtual void TransitionTo() { }
}

public class MenuMenuPanel : MainMenuPanel { }

public class MenuTitlePanel : MainMenuPanel { }

public class MenuIntroPanel : MainMenuPanel
{
    private VideoPlayer m_VideoPlayer;
    private CanvasGroup m_VideoPlayerCanvasGroup;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPrepareComplete() { }
}

public class MenuOptionsPanel : MainMenuPanel
{
    private OptionManager m_OptionsManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TransitionTo() { }
}

public class CampaignCity : MonoBehaviour
{
    public enum ECampaignCityStatus { LOCKED, CURRENT, DONE, Selectable }

    public ECampaignCityStatus State;
    private GameObject _monumentMissionIcon;
    private GameObject _militaryMissionIcon;
    private string _mapFileName;

    public string MapFileName => _mapFileName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(ECampaignCityStatus state) => State = state;
}

public class CampaignMap : MonoBehaviour
{
    public List<CampaignCity> Cities = new List<CampaignCity>();
}

public class CampaignSelector : MainMenuPanel
{
    private TextMeshProUGUI _DateText;
    private TextMeshProUGUI _DescriptionText;
    private CampaignMap _campaignWIdget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TransitionTo() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string FormatDate(int a_date) => a_date.ToString();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Inflate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowCity() { }

    // The campaign map scrolls to the position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MoveTo(Vector2 a_position) => _campaignWIdget.transform.localPosition = new Vector3(-a_position.x, -a_position.y, 0f);
}

public class MainMenuManager : MonoBehaviour
{
    public class MainMenuHistoryData
    {
        public MainMenuPanel Panel;
    }

    public static MainMenuManager Instance;
    public MainMenuPanel CurrentPanel;
    private List<MainMenuHistoryData> m_panelsHistory = new List<MainMenuHistoryData>();

    public T GetPanel<T>() where T : MainMenuPanel => GetComponentInChildren<T>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Init() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    public void ShowPanel<T>(bool instant) where T : MainMenuPanel => ShowPanel(GetPanel<T>(), instant);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPanel(MainMenuPanel panel, bool instant)
    {
        m_panelsHistory.Add(new MainMenuHistoryData { Panel = panel });
        CurrentPanel = panel;
    }

    public void Back()
    {
        m_panelsHistory.RemoveAt(m_panelsHistory.Count - 1);
        CurrentPanel = m_panelsHistory.LastOrDefault()?.Panel;
    }
}

public class LoadingScreenManager : MonoBehaviour
{
    private GameObject _playButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadingComplete() { }
}

public class CampaignMapEntryWidget : MonoBehaviour
{
    private TextMeshProUGUI _DateText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Inflate(LevelMap a_levelMap) => _DateText.text = a_levelMap.StartingYear.ToString();
}

public enum CustomMapsSource { Local, Workshop }

public class DynastyButton : MonoBehaviour
{
    private TextMeshProUGUI _Date;
    private string _folderPath;
    private bool _isUserMapsFolder;

    private string FolderPath => _folderPath;
    private bool IsUserMapsFolder => _isUserMapsFolder;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<LevelMap> GetMapFromDynasty() => FileManager.ScanForContent(FolderPath, true, null).Select(p => FileManager.GetMapData(p, true)).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Inflate(string a_name, Period a_period) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Inflate(CustomMapsSource a_source) { }
}

public class CreateFamilyManager : MonoBehaviour
{
    private TMP_InputField _inputField;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Init() { }
}

public class InGameCreateSave : MonoBehaviour
{
    private Button m_CreateButton;
    private TMP_InputField m_NameInputField;
    private TextMeshProUGUI m_TitleText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckSaveNameValidity() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => gameObject.SetActive(true);
}

public enum EMissionType { CAMPAIGN, MISSION, CUSTOM }

public class BurialGood
{
    public Good Good;
    public int Quantity;
    public bool WasSentToTomb;
}

public class WinCondition
{
    public bool SandboxMode;
    public int Population;
    public int HouseQuantity;
    public int HouseLevel;
    public int CultureRating;
    public int ProsperityRating;
    public int MonumentsRating;
    public int KingdomRating;
    public List<BuildingType> RequiredMonuments = new List<BuildingType>();
    public List<BurialGood> BurialGoods = new List<BurialGood>();
}

public class MissionObjectivesMonumentWidget : MonoBehaviour
{
    public BuildingType Monument;

    public void Inflate(BuildingType monument) => Monument = monument;
}

public class MissionDetailsWidget : MonoBehaviour
{
    private LevelMap _map;
    private TextMeshProUGUI _Name;
    private TextMeshProUGUI _Date;
    private TextMeshProUGUI _Size;
    private EMissionType _missionType;
    private GameObject _FinishedMissionGameObject;
    private GameObject _SeparatorObjectivesLayout;
    private LayoutGroup _PopulationObjectivesRoot;
    private LayoutGroup _ScoreObjectivesRoot;
    private CanvasGroup _NumbersObjectivesLayout;
    private GameObject _NumbersObjectivesContent;
    private GameObject _sandboxText;
    private Transform _MonumentObjectivesRoot;
    private MissionObjectivesMonumentWidget _MonumentObjectiveModel;
    private CanvasGroup _MonumentObjectivesLayout;

    private LevelMap Map => _map;

    // A map is finished once the family has accomplished it.
    public static bool IsMapFinished(LevelMap map, EMissionType missionType) => FileManager.SavedFamily?.CampaignAccomplishedMissionList.Contains(map.MapName) == true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupObjectives(WinCondition winCondition) { }
}

public class MapEditor : MonoBehaviour
{
    private static Dictionary<BuildingType, List<BuildingType>> s_LinkBuildingBuildings = new Dictionary<BuildingType, List<BuildingType>>();
    private LevelMap _level;
    private int _maximumLuxury = 4;
    private int _maximumFood = 4;
    private ScriptedEvent _currentEvent;
    private List<ScriptedEventType> _validTypes = new List<ScriptedEventType>();
    private TMP_Dropdown _fromCityDropdown, _targetCityDropdown, _eventTypeDropdown, _frequencyDropdown, _reasonDropdown;
    private GameObject _triggerDelayPart, _targetCityPart, _hasManyGoodsPart, _amountPart, _citiesPart, _reasonPart, _fromCityPart, _armyParams, _onLatenessLink;
    public readonly List<GameObject> ModalPanels = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AwakeUIEventDetail() { }

    private void UpdateDropdownFromCityId(int cityId, TMP_Dropdown dropdown) => dropdown.value = cityId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDropdownEventFrequencyValueChangedCallback(int value) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDropdownEventTypeValueChangedCallback(int value) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OpenEventDetailPanel(ScriptedEvent scriptedEvent) => _currentEvent = scriptedEvent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PushModalPanel(GameObject panel) => ModalPanels.Add(panel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ModalSave_MapParameters() { }
}

public class WorldMapCityState
{
    public int OpenTradeRoutePrice;
    public int CityId;
    public bool Enabled = true;
    public List<TradeMerchandise> TradeMerchandises = new List<TradeMerchandise>();

    // Goods no longer traded leave the city's list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PurgeUnusedTradedRessources() => TradeMerchandises.RemoveAll(m => m.Quantity <= 0);

    public string CityTermName;
    public CityStatus Status;
    public int Variation;
    public bool CanTrade;
    public bool TradeFromLand;
}

public class WorldMapCity : MonoBehaviour
{
    public string CityNameTerm;
    public WorldMapCityState State;
    private Transform m_Scaler;
    private GameObject m_TradeFlagLayout;
    private TextMeshProUGUI m_CityNameText;
    private Image m_CityIconImage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDisplay() => m_CityNameText.text = I2.Loc.LocalizationManager.GetTranslation(CityNameTerm);
}

public class WorldMapCitiesLink : MonoBehaviour
{
    public enum ELinkType { Land, Water }

    public WorldMapCity StartCity;
    private Image m_LineImage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetType(ELinkType a_type) => m_LineImage.color = new Color(1f, 1f, 1f, 1f);
}

public class WorldMapDetails : MonoBehaviour
{
    public bool IsActive;
}

public class WorldMap : MonoBehaviour
{
    public WorldMapDetails Details;
    private List<WorldMapCity> _cities = new List<WorldMapCity>();
    private float _mapScale = 1f;
    private Vector2 _mapCenter;
    private RectTransform _mapContainerRect;
    private RectTransform _mapFullRect;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWidgetsScale() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => gameObject.SetActive(true);

    private void ZoomTo(float scale) => _mapScale = scale;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}
