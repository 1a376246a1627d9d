using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DORRAVEL.InfoPredict
{
    /// <summary>
    /// Levels keyed by exactly the frequencies it is built for. A given point keeps its own value;
    /// between two given frequencies the value is interpolated linearly in octaves, and below the
    /// lowest or above the highest given frequency the end point's value is held flat.
    /// </summary>
    public sealed class InterpolatedDictionary : ReadOnlyDictionary<int, int>
    {
        public InterpolatedDictionary(IDictionary<int, int> points, IEnumerable<int> frequencies)
            : base(Interpolate(points, frequencies))
        {
        }

        public static InterpolatedDictionary FromReadOnlyDictionary(IReadOnlyDictionary<int, int> points, IEnumerable<int> frequencies)
        {
            return new InterpolatedDictionary(points.ToDictionary(kv => kv.Key, kv => kv.Value), frequencies);
        }

        public static bool CanInterpolateDictionary(IDictionary<int, int> points)
        {
            return points != null && points.Count >= 2;
        }

        public static bool CanInterpolateDictionary(IReadOnlyDictionary<int, int> points)
        {
            return points != null && points.Count >= 2;
        }

        private static Dictionary<int, int> Interpolate(IDictionary<int, int> points, IEnumerable<int> frequencies)
        {
            if (!CanInterpolateDictionary(points))
            {
                throw new ArgumentException("Fewer than two points cannot be interpolated", nameof(points));
            }

            var sorted = points.OrderBy(kv => kv.Key).ToList();

            return frequencies.ToDictionary(f => f, f =>
            {
                // The first point at or above the frequency; without one, the highest point holds.
                var upper = sorted.FindIndex(kv => kv.Key >= f);
                if (upper < 0) return sorted[sorted.Count - 1].Value;

                var high = sorted[upper];
                if (upper == 0 || high.Key == f) return high.Value;

                var low = sorted[upper - 1];
                var octaves = Math.Log((double)f / low.Key, 2) / Math.Log((double)high.Key / low.Key, 2);
                return (int)Math.Round(low.Value + (high.Value - low.Value) * octaves, MidpointRounding.AwayFromZero);
            });
        }
    }
}
