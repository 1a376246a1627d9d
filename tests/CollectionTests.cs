/*
 * Pins down, through xUnit facts, the behaviour of the library's collections: Range arithmetic and
 * clamping, the read-only ProjectionDictionary view, octave interpolation in
 * InterpolatedDictionary, and the Fitting collection with one point per fitting frequency. Each
 * fact builds its own inputs inline, so the facts share no state and may run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DORRAVEL.Models.Fitting;
using Xunit;

namespace DORRAVEL.InfoPredict.Tests
{
    public class RangeTests
    {
        [Fact]
        public void RangeArithmetic()
        {
            // Create takes the minimum and maximum of its arguments, so (4, 1, 7) and (5, 2) both
            // give ordered ranges; both ends count as included, so 7 is in and 8 is out.
            var range = Range.Create(4, 1, 7);
            Assert.Equal(new Range<int>(1, 7), range);
            Assert.Equal(new Range<int>(2, 5), Range.Create(5, 2));
            Assert.True(range.Includes(7));
            Assert.False(range.Includes(8));
            Assert.Equal(new Range<int>(1, 9), range.ExtendTo(9));
            Assert.True(range.CompareTo(0) > 0);
            Assert.True(range.CompareTo(8) < 0);
            Assert.Equal(7, range.Clamp(12));
            Assert.Equal(1, range.Clamp(-3));
            // A value inside may move freely as long as the result stays in range: 2 plus 4 is 6,
            // within 1 to 7.
            Assert.Equal(6, range.SoftLimit(2, 4));
            Assert.Equal(0, range.DistanceFrom(5));
            Assert.Equal(new[] { 2, 3, 4 }, new Range<int>(2, 4).Enumerate());
        }

        [Fact]
        public void SoftLimitLetsAValueOutsideMoveOnlyTowardsTheRange()
        {
            var range = new Range<int>(0, 10);
            // From inside or below, the move is cut at the far end, so 5 + 8 and -4 + 20 both stop
            // at 10. From above, a move away is refused (15 stays 15), while a move towards the
            // range is taken in full (15 - 3 is 12).
            Assert.Equal(10, range.SoftLimit(5, 8));
            Assert.Equal(10, range.SoftLimit(-4, 20));
            Assert.Equal(15, range.SoftLimit(15, 3));
            Assert.Equal(12, range.SoftLimit(15, -3));
            Assert.Equal(0.0, new Range<double>(0, 10).SoftLimit(2.5, -4));
        }

        [Fact]
        public void DistanceFromAndCreateFromMembers()
        {
            var range = new Range<int>(0, 10);
            // DistanceFrom is the signed move into the range: +2 from below, -3 from above, 0
            // inside. Create over an empty sequence throws.
            Assert.Equal(2, range.DistanceFrom(-2));
            Assert.Equal(-3, range.DistanceFrom(13));
            Assert.Equal(new Range<double>(-1.5, 3), Range.Create(new[] { 0.5, 3, -1.5 }.AsEnumerable()));
            Assert.Throws<ArgumentException>(() => Range.Create(new int[0]));
        }
    }

    public class ProjectionDictionaryTests
    {
        [Fact]
        public void ProjectsTheInnerDictionaryAndFollowsIt()
        {
            var inner = new Dictionary<string, int> { { "a", 1 } };
            // The selector sees both key and value, so "a" with 1 reads 11. The view follows later
            // writes to inner, giving 22 for "bb" and a count of 2.
            var view = new ProjectionDictionary<string, int, int>(inner, (k, v) => v * 10 + k.Length);

            Assert.Equal(11, view["a"]);
            inner["bb"] = 2;
            Assert.Equal(22, view["bb"]);
            Assert.Equal(2, view.Count);
            Assert.Equal(new[] { 11, 22 }, view.Values);
        }

        [Fact]
        public void WritesThrowAndReadsKeepTheirRules()
        {
            IDictionary<string, int> view = new ProjectionDictionary<string, int, int>(new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }, v => -v);

            Assert.Throws<NotSupportedException>(() => view["a"] = 3);
            Assert.Throws<NotSupportedException>(() => view.Add("c", 3));
            Assert.Throws<NotSupportedException>(() => view.Remove("a"));
            Assert.Throws<NotSupportedException>(() => view.Clear());

            var array = new KeyValuePair<string, int>[2];
            // Two entries do not fit from index 1 of a two-slot array. The throw comes before
            // anything is copied, so slot 1 keeps its default null key.
            Assert.Throws<ArgumentException>(() => view.CopyTo(array, 1));
            Assert.Null(array[1].Key);

            int value;
            Assert.False(view.TryGetValue("z", out value));
            Assert.Equal(0, value);
            // Contains compares against the projected value, so -2 matches for "b" and the inner
            // value 2 does not.
            Assert.True(view.Contains(new KeyValuePair<string, int>("b", -2)));
            Assert.False(view.Contains(new KeyValuePair<string, int>("b", 2)));
        }
    }

    public class InterpolatedDictionaryTests
    {
        [Fact]
        public void KeepsGivenPointsInterpolatesInOctavesAndHoldsTheEndsFlat()
        {
            var levels = new InterpolatedDictionary(new Dictionary<int, int> { { 1000, 40 }, { 4000, 60 } }, new[] { 500, 1000, 2000, 3000, 8000 });

            Assert.Equal(new[] { 500, 1000, 2000, 3000, 8000 }, levels.Keys.OrderBy(f => f));
            Assert.Equal(40, levels[500]);
            Assert.Equal(40, levels[1000]);
            // 2000 Hz lies one of the two octaves from 1000 to 4000, giving 40 + 20 × 0.5 = 50.
            // For 3000 Hz the fraction is log2(3) / 2 ≈ 0.79, so 40 + 15.85 rounds to 56. 500 Hz
            // and 8000 Hz take the end values.
            Assert.Equal(50, levels[2000]);
            Assert.Equal(56, levels[3000]);
            Assert.Equal(60, levels[8000]);
        }

        [Fact]
        public void RoundsAMidpointAwayFromZero()
        {
            var levels = InterpolatedDictionary.FromReadOnlyDictionary(new Dictionary<int, int> { { 1000, 40 }, { 4000, 41 } }, new[] { 2000 });
            // Halfway in octaves gives 40.5, which rounds away from zero to 41.
            Assert.Equal(41, levels[2000]);
        }

        [Fact]
        public void RefusesFewerThanTwoPoints()
        {
            var single = new Dictionary<int, int> { { 1000, 40 } };
            Assert.False(InterpolatedDictionary.CanInterpolateDictionary((IDictionary<int, int>)single));
            Assert.False(InterpolatedDictionary.CanInterpolateDictionary((IReadOnlyDictionary<int, int>)null));
            Assert.Throws<ArgumentException>(() => new InterpolatedDictionary(single, new[] { 1000 }));
        }
    }

    public class FittingCollectionTests
    {
        internal static List<IFittingPoint> Points()
        {
            // Builds one Manual point at each fitting frequency, all with maximum gain 20 and MOL
            // 75.
            return Fitting.FittingFrequencies.Select(f => (IFittingPoint)new FittingPoint(f, 40, 60, 20, 75, ProgramCode.Manual)).ToList();
        }

        [Fact]
        public void IsAViewOfOnePointPerFittingFrequency()
        {
            IFitting fitting = new Fitting(Points(), ProgramCode.Manual);

            Assert.Equal(10, fitting.Count);
            Assert.Equal(40, fitting.AudibilityTargets[1000]);
            Assert.Equal(60, fitting.ComfortTargets[1000]);
            Assert.Equal(20, fitting.MaxGains[1000]);
            // The minimum gain is the maximum gain minus 30: 20 gives -10, and after the
            // replacement 25 gives -5.
            Assert.Equal(-10, fitting.MinGains[1000]);
            Assert.Equal(75, fitting.MaxOutputLimits[1000]);

            fitting[1000] = new FittingPoint(1000, 45, 65, 25, 80, ProgramCode.Manual);
            fitting.SetPoint(new FittingPoint(2000, 30, 50, 10, 60, ProgramCode.Manual));
            Assert.Equal(65, fitting.ComfortTargets[1000]);
            Assert.Equal(-5, fitting.MinGains[1000]);
            Assert.Equal(60, fitting.MaxOutputLimits[2000]);
            Assert.Equal(new FittingPoint(2000, 30, 50, 10, 60, ProgramCode.Manual), fitting[2000]);

            Assert.Throws<NotSupportedException>(() => fitting.Add(8000, fitting[1000]));
            Assert.Throws<NotSupportedException>(() => fitting.Remove(1000));
            Assert.Throws<NotSupportedException>(() => fitting.Clear());
        }

        [Fact]
        public void ConstructorAndIndexerKeepTheKeysToTheFittingFrequencies()
        {
            Assert.Throws<ArgumentException>(() => new Fitting(Points(), ProgramCode.Unknown));
            // Dropping the first frequency, or adding 8000 Hz (not a fitting frequency, as the
            // indexer check below shows), makes the point set invalid. An Unknown purpose is
            // refused as well.
            Assert.Throws<ArgumentException>(() => new Fitting(Points().Skip(1), ProgramCode.Manual));
            Assert.Throws<ArgumentException>(() => new Fitting(Points().Concat(new[] { new FittingPoint(8000, 40, 60, 20, 75, ProgramCode.Manual) }), ProgramCode.Manual));

            var fitting = new Fitting(Points(), ProgramCode.Manual);
            // A point stored under a key must carry that same frequency.
            Assert.Throws<ArgumentException>(() => fitting[1000] = new FittingPoint(2000, 40, 60, 20, 75, ProgramCode.Manual));
            Assert.Throws<ArgumentException>(() => fitting[8000] = new FittingPoint(8000, 40, 60, 20, 75, ProgramCode.Manual));
        }
    }
}
