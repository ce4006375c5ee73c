/*
 * Holds two coverage figures and a localized text, set once through the constructor and exposed as
 * readonly fields that cannot change afterwards.
 */
using I2.Loc;
using UnityEngine;

namespace PANEOverseerFixes
{
    public class CompareContext
    {
        public readonly float Coverage;
        public readonly float ExpectedCoverage;
        public readonly LocalizedString NeededText;

        public CompareContext(float Coverage, float ExpectedCoverage, LocalizedString NeededText)
        {
            this.Coverage = Coverage;
            this.ExpectedCoverage = ExpectedCoverage;
            this.NeededText = NeededText;
        }
    }
}
