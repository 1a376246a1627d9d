/*
 * Exposes one frequency's audibility and comfort targets, maximum output limit and gain bounds as
 * read-only values, comparable through IEquatable.
 */
using System;

namespace DORRAVEL.InfoPredict
{
    /// <summary>
    /// A point representing a fitting.
    /// </summary>
    public interface IFittingPoint : IEquatable<IFittingPoint>
    {
        int Frequency { get; }
        int AudibilityTarget { get; }
        int ComfortTarget { get; }
        int MaximumOutputLimit { get; }
        int MaximumGain { get; }
        int MinimumGain { get; }
    }
}
