/*
 * Immutable pair of integer adjustments, one for gain and one for target, with value equality over
 * both fields; FittingValidationContext.PerformAdjustment takes one to change a fitting point.
 */
using System;

namespace DORRAVEL.InfoPredict.Adjustment
{
    public struct FittingAdjustment
    {
        public FittingAdjustment(int gainAdjustment, int targetAdjustment)
        {
            GainAdjustment = gainAdjustment;
            TargetAdjustment = targetAdjustment;
        }

        public int GainAdjustment { get; }
        public int TargetAdjustment { get; }

        public override bool Equals(object obj)
        {
            // Casting with as to the nullable form gives null for a null argument or any other
            // type, so Equals(object) returns false instead of throwing.
            var t = obj as FittingAdjustment?;
            return t != null && Equals(t.Value);
        }

        public bool Equals(FittingAdjustment other)
        {
            return GainAdjustment == other.GainAdjustment && TargetAdjustment == other.TargetAdjustment;
        }

        public static bool operator ==(FittingAdjustment first, FittingAdjustment second)
        {
            return first.Equals(second);
        }

        public static bool operator !=(FittingAdjustment first, FittingAdjustment second)
        {
            return !first.Equals(second);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so this is 43 ^ (17*G) ^ (17*T); for G=1, T=2
            // that is 43 ^ 17 ^ 34 = 24, and swapped values such as (2,1) hash alike while Equals
            // still separates them.
            return 43 ^ 17 * GainAdjustment ^ 17 * TargetAdjustment;
        }
    }
}
