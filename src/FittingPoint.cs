using DORRAVEL.Models.Fitting;

namespace DORRAVEL.InfoPredict
{
    /// <summary>
    /// One fitting point. The minimum gain follows the maximum gain at a fixed ratio; equality
    /// compares the six IFittingPoint values.
    /// </summary>
    public sealed class FittingPoint : IFittingPoint
    {
        public FittingPoint(int frequency, int audibilityTarget, int comfortTarget, int maximumGain, int maximumOutputLimit, ProgramCode fittingPurpose)
        {
            Frequency = frequency;
            AudibilityTarget = audibilityTarget;
            ComfortTarget = comfortTarget;
            MaximumGain = maximumGain;
            MaximumOutputLimit = maximumOutputLimit;
            FittingPurpose = fittingPurpose;
        }

        public int Frequency { get; }
        public int AudibilityTarget { get; }
        public int ComfortTarget { get; }
        public int MaximumOutputLimit { get; }
        public int MaximumGain { get; }
        public int MinimumGain => MaximumGain + Fitting.MIN_GAIN_MAX_GAIN_RATIO;
        public ProgramCode FittingPurpose { get; }

        public bool Equals(IFittingPoint other)
        {
            return other != null
                && Frequency == other.Frequency
                && AudibilityTarget == other.AudibilityTarget
                && ComfortTarget == other.ComfortTarget
                && MaximumOutputLimit == other.MaximumOutputLimit
                && MaximumGain == other.MaximumGain
                && MinimumGain == other.MinimumGain;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IFittingPoint);
        }

        public override int GetHashCode()
        {
            // The minimum gain is left out: it follows the maximum gain.
            return Frequency ^ AudibilityTarget << 8 ^ ComfortTarget << 12 ^ MaximumOutputLimit << 16 ^ MaximumGain << 20;
        }
    }

    internal static class FittingPointExtensions
    {
        /// <summary>
        /// The comfort target as a third-octave level: the inverse of the conversion in
        /// FittingValidationContextPoint.GetAdjustedPrediction.
        /// </summary>
        internal static double GetThirdOctaveComfortTarget(this IFittingPoint point)
        {
            return point.ComfortTarget - Fitting.CriticalBandToFixedWidthBinOffsets[Fitting.REF_BIN_WIDTH_Hz][point.Frequency];
        }
    }
}
