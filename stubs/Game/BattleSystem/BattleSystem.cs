// Stand-in for the game's battle system settings, in the namespace the game gives them.
using System.Runtime.CompilerServices;

namespace I2.Loc.Pharaoh.Scripts.Managers.BattleSystem
{
    public enum CompanyType { Infantry, Archer, Chariot }

    public class EnemyArmySetting
    {
        public DifficultyValue CombatValueInfantryByDifficulty = new DifficultyValue();
        public DifficultyValue CombatValueArchersByDifficulty = new DifficultyValue();
        public DifficultyValue CombatValueChariotsByDifficulty = new DifficultyValue();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetCombatValue(CompanyType type)
        {
            DifficultyLevel difficulty = GlobalAccessor.Level.CurrentDifficulty;
            return type == CompanyType.Archer ? CombatValueArchersByDifficulty.GetCurrent(difficulty)
                : type == CompanyType.Infantry ? CombatValueInfantryByDifficulty.GetCurrent(difficulty)
                : CombatValueChariotsByDifficulty.GetCurrent(difficulty);
        }
    }
}
