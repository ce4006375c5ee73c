// Stand-in for the game's UI classes: labels carry the text the game or a mod gives them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class NotificationContext
{
    private string _title;

    public string Title
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _title;
        set => _title = value;
    }

    public string ReasonLocale;
    public Dictionary<string, string> LocaleParams;
    public Dictionary<string, string> TitleLocaleParams;
    public Dictionary<string, string> ReasonLocaleParams;
    public List<string> FormatParams;
    public List<string> ReasonFormatParams;
    public int EventInstanceId = -1;
    public Month TriggerMonth;
    public int TriggerYear;
    public CellCoord TargetCoordinates;
    public bool ShowFullscreen;
    public bool ByPassFilters;
    public bool AsPopup;
    public DeityName ConcernedGod;
    public Good EventGood;
    public string ScreenshotPath;
    public int TimeUntilElapsing;
    public string NotificationLocale;
    public NotificationType Type;
    public SourceType SourceType;
    public Overseer OverseerLink;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasDifferentInfos(NotificationContext other) => other == null || other.Title != Title || other.NotificationLocale != NotificationLocale;
}

public class SFXTrigger : MonoBehaviour
{
    private AudioClip _sfxClip;
}

public class NotificationsUI : MonoBehaviour
{
    private SFXTrigger _notificationSFX;
    private Dictionary<NotificationContext, NotificationEntry> _historyEntryPerContext = new Dictionary<NotificationContext, NotificationEntry>();
    private Transform _notificationHistoryContainer;
    private NotificationEntry _notificationEntryPrefab;
    private NotificationEntry _lastSelectedEntry;
    private CanvasGroup _notifDisplay;
    private TextMeshProUGUI _notifCount;
    private GameObject _notificationHistory;
    public NotificationContext DisplayedFullscreen;

    // A history entry at the end of the list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateHistory(NotificationContext context, bool seen)
    {
        NotificationEntry entry = Instantiate(_notificationEntryPrefab, _notificationHistoryContainer);
        entry.SetTitle(context);
        _historyEntryPerContext.Add(context, entry);
    }

    private void DisplayFullscreen(NotificationContext context) => DisplayedFullscreen = context;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Init() { }

    public readonly List<NotificationContext> Shown = new List<NotificationContext>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowAndRegisterNotification(NotificationContext context) => Shown.Add(context);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DailyUpdate() { }
}

public class TooltipUser : MonoBehaviour
{
    public string TooltipLocale;
}

public class BuildingBar : MonoBehaviour
{
    public readonly Dictionary<BuildingType, bool> Locks = new Dictionary<BuildingType, bool>();

    public void SetBuildingLock(BuildingType type, bool locked) => Locks[type] = locked;
}

public class UIManager : MonoBehaviour
{
    private BuildingBar _buildingBar;
    public static UIManager Instance;
    public readonly List<NotificationContext> Notifications = new List<NotificationContext>();
    internal int obscurationStates;

    public void DisplayNotification(NotificationContext context) => Notifications.Add(context);
    public void StackObscurationState() => obscurationStates++;
    public void ApplyLastObscurationState() => obscurationStates--;

    public WalkerBehavior OpenedWalkerInfo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapReadyCallback() { }

    public void OpenWalkerInfo(WalkerBehavior walker) => OpenedWalkerInfo = walker;

    public readonly Dictionary<BuildingType, bool> BuildingBarLocks = new Dictionary<BuildingType, bool>();

    public void SetLockBuildingInBuildingBar(BuildingType type, bool locked, bool refresh) => BuildingBarLocks[type] = locked;

    public readonly List<(float quality, FloodYear year)> DisplayedFloods = new List<(float, FloodYear)>();

    public void DisplayFlood(float quality, FloodYear year) => DisplayedFloods.Add((quality, year));
}

public class TopBar : MonoBehaviour
{
    private bool _inited;
    private TextMeshProUGUI _populationLabel;
    private TextMeshProUGUI _moneyLabel;
    private TextMeshProUGUI _dateLabel;
    private WorkforceManager _workforceManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayPopulation(int population)
    {
        if (_inited) _populationLabel.text = population.ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayMoney(float money)
    {
        if (_inited) _moneyLabel.text = money.ToString("0");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayDate(string dateText)
    {
        if (_inited) _dateLabel.text = dateText;
    }
}

public class UISettings
{
    public Dictionary<BuildingType, Sprite> BuildingIcons = new Dictionary<BuildingType, Sprite>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetBuildingIcon(BuildingType buildingType) => BuildingIcons.GetValueOrDefault(buildingType);
}

public class WalkerInfos : MonoBehaviour
{
    private GameObject _carryPart;
    private TextMeshProUGUI _carryGoodsText;
    private GameObject _currentActionPart;
    private TextMeshProUGUI _actionText;
    private Image _walkerPortraitImg;
    private TextMeshProUGUI _walkerJob;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayContentForWalker(WalkerBehavior walker) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioClip GetWalkerVoiceOver(string conditionLocale, string overrideLanguage = null) => new AudioClip { name = conditionLocale };
}

public class BriefingPanel : MonoBehaviour
{
    private TextMeshProUGUI _title;
    private TextMeshProUGUI _subTitle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayBriefingPanel(string title, string subTitle)
    {
        _title.text = I2.Loc.LocalizationManager.GetTranslation(title);
        _subTitle.text = I2.Loc.LocalizationManager.GetTranslation(subTitle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioClip GetBriefingVoiceOver(string conditionLocale) => new AudioClip { name = conditionLocale };
}

public class VictoryPanel : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayVictoryPanel() => gameObject.SetActive(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioClip GetVictoryVoice(string conditionLocale) => new AudioClip { name = conditionLocale };
}

public class PopulationOverseer : MonoBehaviour
{
    private TextMeshProUGUI _commentText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshComment() { }
}

public class GiveMoneyLauncher : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh() { }
}


public class BuildingInfos : MonoBehaviour
{
    private TextMeshProUGUI _workerInOutCommentText;
    private ReligionManager _religionManager;
    private TextMeshProUGUI _timeSinceLastFestivalText;
    private TextMeshProUGUI[] _stockEntries = new TextMeshProUGUI[0];
    private GameObject _stockPart;
    private GameObject _productionPart;
    private TextMeshProUGUI _commentLinePrefab;
    private Button _buildAltarButton;
    private Button _buildOracleButton;
    private TextMeshProUGUI _workforceCommentText;
    private TextMeshProUGUI _buildingDescription;
    private TextMeshProUGUI _vaultPalaceText;
    private I2.Loc.LocalizedString _vaultContentLocale = "Buildings/#Vault_Content";
    private GameObject _workforceCommentContainer;
    private GameObject _specialCommentsContainer;
    private bool _hasSpecialComment;
    private GameObject _commentSectionContainer;
    private TextMeshProUGUI _altarBuildCostText;
    private TextMeshProUGUI _oracleBuildCostText;
    private MapGameplay _mapGameplay;
    private Building _currentBuilding;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayBuildingInfos(Building building) => Refresh(building);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DisplayFortUi(Fort fort) { }

    // The panel is filled anew for the building; special comments start empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Refresh(Building building)
    {
        _currentBuilding = building;
        _hasSpecialComment = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddSpecialCommentLine(string text)
    {
        TextMeshProUGUI line = Instantiate(_commentLinePrefab, _specialCommentsContainer.transform);
        line.text = I2.Loc.LocalizationManager.GetTranslation(text);
        _hasSpecialComment = true;
    }
}

public class ResourceEntry : MonoBehaviour
{
    public TextMeshProUGUI ResourceName;
}

public class StorageOrdersUI : MonoBehaviour
{
    private InteractiveBuilding _currentBuilding;
    private TextMeshProUGUI _walkerCommentText;
    private Dictionary<Good, ResourceEntry> _entryPerGood = new Dictionary<Good, ResourceEntry>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayStorageUI(InteractiveBuilding building) => _currentBuilding = building;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWorkerDisplay() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGoodEntry(Good good) => _entryPerGood[good].ResourceName.text = I2.Loc.LocalizationManager.GetTranslation($"Names/#{good}");
}

public class BazaarOrdersUI : MonoBehaviour
{
    private InteractiveBuilding _currentBuilding;
    private TextMeshProUGUI _walkerCommentText;
    private Dictionary<Good, ResourceEntry> _entryPerGood = new Dictionary<Good, ResourceEntry>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWorkerDisplay() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGoodEntry(Good good) => _entryPerGood[good].ResourceName.text = I2.Loc.LocalizationManager.GetTranslation($"Names/#{good}");
}

public class StoredResourceEntry : MonoBehaviour
{
    private TextMeshProUGUI _iconText;
    private TextMeshProUGUI _quantityText;
    private int _maxQuantity;
    private int _currentQuantity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Good good, int currentQuantity, int maxQuantity)
    {
        _iconText.text = good.ToString();
        _currentQuantity = currentQuantity;
        _maxQuantity = maxQuantity;
        RefreshDisplay();
    }

    private void RefreshDisplay() => _quantityText.text = $"{_currentQuantity}/{_maxQuantity}";
}

public class TradeGoodEntry : MonoBehaviour
{
    private TextMeshProUGUI _values;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateData() { }
}

public class OverlayManager : MonoBehaviour
{
    public TileOverlay CurrentOverlay;
}

public class OverlayIndicator : MonoBehaviour
{
    public float Value;
    public Color Color;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDisplay(float value, Color color)
    {
        Value = value;
        Color = color;
    }
}

public enum TooltipRelativePosition { RightBottomOfInfoPanel }

public class Tooltip
{
    public readonly List<string> Lines = new List<string>();
    public bool Shown;

    public bool IsEmpty => Lines.Count == 0;
    public void ClearTooltip() => Lines.Clear();
    public void AddLine(string line) => Lines.Add(line);

    public void DisplayTooltip(object content, TooltipRelativePosition position, bool onlyClose, float x, float y, GameObject target) => Shown = true;
}

public class EncyclopediaLink : MonoBehaviour
{
    public string Term;

    public void Init(Encylopedia encyclopedia, string term) => Term = term;
}

public class Encylopedia : MonoBehaviour
{
    private string _localeTabSource;
    private List<EncyclopediaLink> _links = new List<EncyclopediaLink>();
    private EncyclopediaLink _indexLinkTemplate;
    private Transform _indexTransform;
    private bool _initialized;

    private void OnEnable()
    {
        if (!_initialized) Init();
    }

    // One index link a title, in the order of the terms.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Init()
    {
        foreach (string term in I2.Loc.LocalizationManager.GetTermsList(_localeTabSource).Where(t => t.EndsWith("_Title")))
        {
            EncyclopediaLink link = Instantiate(_indexLinkTemplate, _indexTransform);
            link.Init(this, term);
            _links.Add(link);
        }
        _initialized = true;
    }
}
