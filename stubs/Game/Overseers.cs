// Stand-in for the game's overseer panels and the managers they read: education, public health, the chief overseer and the rows each panel draws.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum GiftRank { None, Modest, Generous, Lavish }

public class Festival
{
    public DeityName Deity;
    public int MonthsAgo;
    public int DaysAgo;
}

public class EducationData
{
    public int ScribalCanEducate;
    public int LibraryCanEducate;
    public float ScribalCoverage;
    public float LibraryCoverage;
}

public class EducationManager : MonoBehaviour
{
    private LocalizedString _commentPerfectAccess;

    // The game's own figures: every school serves 300 children, every library 800 people.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public EducationData GetStats() => new EducationData { ScribalCanEducate = 300 * GlobalAccessor.Level.GetStoredBuildings<InteractiveBuilding>().Count(b => b.Type == BuildingType.EducationScribalSchool) };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<string> GetCommentFromStats(EducationData data) => new List<string>();
}

public class EducationStatsRow : MonoBehaviour
{
    public (int count, int canEducate, int people, string rating) Values;

    public void SetValues(int count, int canEducate, int people, string rating) => Values = (count, canEducate, people, rating);
}

public class EducationOverseer : MonoBehaviour
{
    private EducationStatsRow _scribalSchools;
    private EducationStatsRow _library;
    private MapGameplay _mapGameplay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshStats(EducationData stats) => _scribalSchools.SetValues(0, stats.ScribalCanEducate, 0, string.Empty);
}

public class PublicHealthManager : MonoBehaviour
{
    public float PhysicianCoverage, DentistCoverage, MortuaryCoverage;
    public int CultureRating;
    private MapGameplay _mapGameplay;
    private LocalizedString _commentPhysiciansNeeded, _commentMorePhysiciansNeeded, _commentDentistsNeeded, _commentMoreDentistsNeeded,
        _commentApothecariesNeeded, _commentMoreApothecariesNeeded, _commentMortuariesNeeded, _commentMoreMortuariesNeeded,
        _commentNoFacilitiesNeeded, _commentNoProblem;

    public float GetPhysicianCoverage() => PhysicianCoverage;
    public float GetDentistCoverage() => DentistCoverage;
    public float GetMortuaryCoverage() => MortuaryCoverage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetCultureRating() => CultureRating;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetAdditionalCondition() => _commentNoProblem;

    public string GetNutritionCondition() => LocalizationManager.GetTranslation("Overseers/#Health_Nutrition");
}

public class HealthOverseer : MonoBehaviour
{
    private Transform _bottomCommentContainer;
    private TextMeshProUGUI _linePrefab;
    private GameObject _separatorPrefab;
    private PublicHealthManager _publicHealthManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Refresh() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshComment() { }
}

public class EntertainmentOverseer : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }
}

public class ChiefOverseer : MonoBehaviour
{
    private TextMeshProUGUI _financeText;
    private TooltipUser _financeTooltip;
    private TextMeshProUGUI _militaryText;
    private MapGameplay _mapGameplay;
    private TextMeshProUGUI _crimeText;
    private TooltipUser _crimeTooltip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFinanceText() => _financeText.text = string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMilitaryText() => _militaryText.text = string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrimeText() => _crimeText.text = string.Empty;
}

public class TreasuryStatsRow : MonoBehaviour
{
    public (int lastYear, int thisYear) Data;

    public void SetData(int lastYear, int thisYear) => Data = (lastYear, thisYear);
}

public class TreasuryOverseer : MonoBehaviour
{
    private TreasuryStatsRow _theftRow, _tributeRow, _netRow, _totalOutcomesRow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Refresh() { }
}

public class WorkforceStatsEntry : MonoBehaviour
{
    public TMP_InputField PriorityInput;
}

public class WorkforceOverseer : MonoBehaviour
{
    private Dictionary<Sector, WorkforceStatsEntry> _entryPerSector = new Dictionary<Sector, WorkforceStatsEntry>();
    private Dictionary<BuildingType, WorkforceStatsEntry> _entryPerBuilding = new Dictionary<BuildingType, WorkforceStatsEntry>();
    public int Refreshes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Init() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DisplayDetail() { }

    private void Refresh() => Refreshes++;
}

public class ShipOverseer : MonoBehaviour
{
    private GameObject _activationWrapper;
    private TextMeshProUGUI _shipName, _status, _location;
    private BattleSettings _battleSettings;
    private WharfBuilding _wharfBuilding;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(WharfBuilding wharf) => _wharfBuilding = wharf;
}

public class MilitaryOverseer : MonoBehaviour
{
    private ShipOverseer[] _shipsOverseers = new ShipOverseer[0];

    private void ClearShipsView() { foreach (ShipOverseer ship in _shipsOverseers) ship.gameObject.SetActive(false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShipsView() => ClearShipsView();
}

public class MiscCheats : MonoBehaviour
{
    private int _amountOfMoneyWon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeTreasury() => MapGameplay.Instance.ChangeTreasury(_amountOfMoneyWon);
}

public class PoliticalRequestEntry : MonoBehaviour
{
    private TextMeshProUGUI _requestName, _timingText, _troopRequestLocationText, _troopRequestRouteText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRequestData(ScriptedEvent ev, int remainingMonths) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGiftData(ScriptedEvent ev, int remainingMonths) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupRequest(ScriptedEvent ev, int remainingMonths) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupGift(ScriptedEvent ev, int remainingMonths) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupTroopRequest(ScriptedEvent ev) { }
}

public class TradeRuleChoice
{
    public TradeRule Rule;
}

public class CommerceRow : MonoBehaviour
{
    public TMP_Dropdown TradeRuleSelector;
    public List<TradeRuleChoice> AvailableChoices;
    public TMP_InputField QuantityInput;
    public Button QuantityMinus, QuantityPlus;
    private TextMeshProUGUI _tradeButtonText;
    private TMP_Dropdown _dropdownStatus;
    private GameObject _quantityPart;
    private Button _openTradeButton;
    private GoodAvailability _lastRoadState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateData(Good good, GoodAvailability availability) { }
}

public class CommerceOverseer : MonoBehaviour
{
    private MapGameplay _mapGameplay;
    private Dictionary<Good, CommerceRow> _rowByGood = new Dictionary<Good, CommerceRow>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Refresh() { }
}

namespace Achievements
{
    public enum EAchievement { city_stone_officials_demanding_porters }

    // Stand-in for the platform achievements: it keeps the highest value each achievement was given.
    public class AchievementsService
    {
        public readonly Dictionary<EAchievement, int> Values = new Dictionary<EAchievement, int>();

        public void SetValueIfBigger(EAchievement achievement, int value) => Values[achievement] = System.Math.Max(value, Values.GetValueOrDefault(achievement));
    }

    // The platform's record of overpaid years; nothing is kept in the stand-in.
    public static class AchievementsUtils
    {
        public static void RegisterOverpaid(int year) { }
    }
}
