// Stand-in for the game's UI classes: labels carry the text the game or a mod gives them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class NotificationContext
{
    public string Title;
    public string NotificationLocale;
    public NotificationType Type;
    public SourceType SourceType;
    public Overseer OverseerLink;
}

public class SFXTrigger : MonoBehaviour
{
    private AudioClip _sfxClip;
}

public class NotificationsUI : MonoBehaviour
{
    private SFXTrigger _notificationSFX;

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
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }
}

public class GiveMoneyLauncher : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh() { }
}


public class BuildingInfos : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayBuildingInfos(Building building) { }
}

public class StorageOrdersUI : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayStorageUI(InteractiveBuilding building) { }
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
