// Stand-in for the game's scripted events: the event manager, events and their notifications, and the map editor's event panel.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using I2.Loc;
using I2.Loc.Pharaoh.Scripts.Managers.BattleSystem;
using TMPro;
using UnityEngine;

public enum ScriptedEventType
{
    None, Request, GiftRequest, EgyptianTroopsRequest, EgyptianTroopsRequestVictory, EgyptianTroopsRequestDefeat, Invasion, MilitaryAttack,
    GiftAppreciationPositive, GiftAppreciationNegative, ThreatAck, GiftGeneralRequestPositive, GiftFamineReliefPositive, CrimeWave, TroopsSupportRequest,
    // 022's names.
    Assistance, Attack, Blockade, RequestFailed
}

public enum ScriptedEventResolution { None, Accepted, Refused, Forfeited, WarningIssued, General, Postponed, Unknown }

public enum ScriptedEventState { Waiting, Triggered, Finished, Resolved }

public enum EventFrequency { OnTrigger, Yearly }

// The reasons past Festival are the invasions.
public enum EventReason { None, General, Festival, Invasion, InvasionHighNavy, InvasionForeign, AttackFromFarNorth, DistantCityAttacked, EgyptianCityAttacked, KingdomAgainstHimself }

public enum EventOrigin { City, Pharaoh }

public enum PharaohEnemy { Nomads, Egyptian, Hittites }

public enum BattleResultState { Victory, Defeat }

public static class ReligionEventProcessor
{
    public static bool KillEnemyTroop;
}

public class ScriptedEvent
{
    public static int s_InvalidId = -1;
    public ScriptedEventType Type;
    public ScriptedEventResolution Resolution;
    public ScriptedEventResolution LastResolution;
    public ScriptedEventState State;
    public EventReason Reason;
    public EventOrigin Origin;
    public EventFrequency Frequency;
    public int EventId;
    public int InstanceId;
    public int FromEventInstanceId = -1;
    public int AcceptEventId, RefuseEventId, ChainEventId, VictoryEventId, DefeatEventId, LateEventId;
    public int RelatedCityId;
    public Good GoodRequested;
    public int Amount, AmountMin, AmountMax;
    public int MilitaryArmyMin, MilitaryArmyMax, MilitaryWarshipMin, MilitaryWarshipMax;
    public bool IsBedouin;
    public bool IsMilitaryNaval;
    public int MonthsElapsed;
    public int WaitingMonthThreshold;
    public int Delay;
    public int InvasionDelay;
    public Month TriggerMonth;
    public int TriggerYear;
    public DeityName FestivalDeity;
    public DeityName LastDeity { get; private set; }
    public int WarshipAmount { get; private set; }
    public int MilitaryAmount { get; private set; }
    public readonly List<NotificationContext> TriggeredNotifications = new List<NotificationContext>();

    public int TimeRemaining => WaitingMonthThreshold - MonthsElapsed;
    public bool IsLate => MonthsElapsed >= WaitingMonthThreshold;

    public void EndEvent(bool notify) => State = ScriptedEventState.Finished;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerEvent(NotificationContext ctx, bool fromSystem) => TriggeredNotifications.Add(ctx);

    // Triggers the event with the given id as a follow-up of this one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TriggerEvent(int eventId, int fromInstanceId, bool fromSystem)
    {
        ScriptedEvent template = GlobalAccessor.Level.TemplateEvents.FirstOrDefault(e => e.EventId == eventId);
        if (template == null) return;
        ScriptedEvent follow = (ScriptedEvent)template.MemberwiseClone();
        follow.FromEventInstanceId = fromInstanceId;
        GlobalAccessor.Level.InstantiatedEvents.Add(follow);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessRefusal(bool fromSystem)
    {
        Resolution = ScriptedEventResolution.Refused;
        TriggerEvent(RefuseEventId, InstanceId, fromSystem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessPostponed() => Resolution = ScriptedEventResolution.Postponed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Prepare() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BattleExecution(BattleManager battleManager) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessInvasion() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDeserializationFrom() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLateStatus() => MonthsElapsed++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessComply() => Resolution = ScriptedEventResolution.Accepted;
}

public class InvasionSettings
{
    public Dictionary<PharaohEnemy, EnemyArmySetting> invaderSettings = new Dictionary<PharaohEnemy, EnemyArmySetting>();
}

public class EventManager : MonoBehaviour
{
    public static EventManager Instance;
    public InvasionSettings invasionSettings = new InvasionSettings();
    public readonly List<ScriptedEvent> Popups = new List<ScriptedEvent>();

    public IEnumerable<ScriptedEvent> GetRunningEvents() => GlobalAccessor.Level.InstantiatedEvents.Where(e => e.State == ScriptedEventState.Triggered).ToList();
    public IEnumerable<ScriptedEvent> GetWaitingEvents() => GlobalAccessor.Level.InstantiatedEvents.Where(e => e.State == ScriptedEventState.Waiting).ToList();

    public IEnumerable<ScriptedEvent> GetTroopRequestWithStatus() =>
        GlobalAccessor.Level.InstantiatedEvents.Where(e => e.Type == ScriptedEventType.EgyptianTroopsRequest && e.State != ScriptedEventState.Finished).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckEventsTriggering() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TriggerPopup(ScriptedEvent scriptedEvent, bool fromLoad)
    {
        Popups.Add(scriptedEvent);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetEventLocalizationBaseKey(ScriptedEvent ev) => ev.Type.ToString();

    // The suffix of the event's city: "_City" for a known city; the city itself comes out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetCityDataAndSuffixLocalizationKey(ScriptedEvent ev, out WorldMapCityState relatedCity)
    {
        GlobalAccessor.Level.MapCityStates.TryGetValue(ev.RelatedCityId, out relatedCity);
        return relatedCity == null ? string.Empty : "_City";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Dictionary<string, string> ReadLocaParametersFromEvent(ScriptedEvent source, LevelMap level, bool isPrevEvent) =>
        new Dictionary<string, string> { ["a_foreign_army"] = string.Empty, ["resource"] = $"Names/#{source.GoodRequested}" };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreatePopupContentForEvent(ScriptedEvent currEvent) => UIManager.Instance.DisplayNotification(new NotificationContext { Title = GetEventLocalizationBaseKey(currEvent) });

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrepareContextLocalization(ScriptedEvent currEvent, NotificationContext ctx) { }
}

public class NotificationEntry : MonoBehaviour
{
    public bool IsHistory;
    public bool Seen;
    public bool Selected;
    public System.Action OnClick;
    private TextMeshProUGUI _notificationTitle;
    private TooltipUser _tooltip;
    private List<string> _formatParams;
    private Dictionary<string, string> _localeParams;

    public void SetAsRead() => Seen = true;
    public void SetSelected(bool selected) => Selected = selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTitle(NotificationContext context)
    {
        _formatParams = context.FormatParams;
        _localeParams = context.TitleLocaleParams;
        _notificationTitle.text = LocalizationManager.GetTranslation(context.Title);
    }
}

public class NotificationFullscreenDisplay : MonoBehaviour
{
    private Sprite _kingdomDecreaseIllu;
    private Sprite _kingdomIncreaseIllu;
    private UnityEngine.UI.Image _illuImage;
    private GameObject _buttonBackground;
    private UnityEngine.UI.Button _overseerButton;
    private GameObject _overseerPart;
    private TextMeshProUGUI _titleText;
    private TextMeshProUGUI _dateText;
    private TextMeshProUGUI _contentText;
    private GameObject _giftDetails;
    private TextMeshProUGUI _goodName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(NotificationContext context)
    {
        _titleText.text = LocalizationManager.GetTranslation(context.Title);
        _contentText.text = LocalizationManager.GetTranslation(context.NotificationLocale);
    }
}

public class BattleResults
{
    public BattleResultState Result;
    public int DebensLost;
    public int PlayerScore;
    public int EnemyScore;
}

public class BattleResultsScreen : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string ComputeFlavorText(BattleResults battleResults) => LocalizationManager.GetTranslation("Menu/#Battle_" + battleResults.Result);
}

public class PoliticalOverseer : MonoBehaviour
{
    private TextMeshProUGUI _headerTitleText;
    private Dictionary<ScriptedEvent, PoliticalRequestEntry> _entryPerEvent = new Dictionary<ScriptedEvent, PoliticalRequestEntry>();
    public int DailyUpdates;

    public void DailyUpdate() => DailyUpdates++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateEntry(ScriptedEvent ev) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Init() => _headerTitleText.text = string.Format(LocalizationManager.GetTranslation("Overseers/#Politics_Title"), GlobalAccessor.CurrentFamilyName);
}

public class LocalizeDropdown : MonoBehaviour
{
    public List<string> _Terms = new List<string>();

    public void UpdateLocalizationTMPro()
    {
        TMP_Dropdown dropdown = GetComponent<TMP_Dropdown>();
        dropdown.options = _Terms.Select(t => new TMP_Dropdown.OptionData(LocalizationManager.GetTranslation(t))).ToList();
    }
}

public class PopUpValidation : MonoBehaviour
{
    public TextMeshProUGUI Description;
}
