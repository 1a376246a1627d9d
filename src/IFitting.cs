using System.Collections.Generic;

using DORRAVEL.Models.Fitting;

namespace DORRAVEL.InfoPredict
{
    /// <summary>
    /// A view of an abstraction of a fitting (i.e. a collection of fitting points).
    /// </summary>
    public interface IFitting : IDictionary<int, IFittingPoint>
    {
        /// <summary>
        /// Per-frequency projections of each fitting point field, keyed by frequency in the same
        /// way as the dictionary itself.
        /// </summary>
        IReadOnlyDictionary<int, int> AudibilityTargets { get; }
        IReadOnlyDictionary<int, int> ComfortTargets { get; }
        IReadOnlyDictionary<int, int> MaxGains { get; }
        IReadOnlyDictionary<int, int> MaxOutputLimits { get; }
        IReadOnlyDictionary<int, int> MinGains { get; }

        /// <summary>
        /// Stores a point presumably keyed by its own Frequency.
        /// </summary>
        void SetPoint(IFittingPoint value);

        ProgramCode FittingPurpose { get; }
    }
}
