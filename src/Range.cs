/*
 * Closed interval over any IComparable type, with helpers to build one from unordered values,
 * clamp to it, measure the distance to it and apply adjustments that are limited softly at its
 * bounds. Everything rests on Range<T>.CompareTo, which is positive for a value below Minimum,
 * negative above Maximum and zero inside, bounds included; SoftLimit, DistanceFrom, Clamp,
 * Includes and ExtendTo all branch on that sign. Range<T> is an immutable struct whose constructor
 * rejects a minimum above the maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRAVEL.InfoPredict
{
    public static class Range
    {
        public static Range<T> Create<T>(T first, T second) where T : IComparable<T>
        {
            // Orders the two values so the constructor never throws; equal values give a
            // single-point range.
            return first.CompareTo(second) >= 0
                          ? new Range<T>(second, first)
                          : new Range<T>(first, second);
        }

        public static Range<T> Create<T>(params T[] members) where T : IComparable<T>
        {
            return Create<T>((IEnumerable<T>)members);
        }

        public static Range<T> Create<T>(IEnumerable<T> members) where T : IComparable<T>
        {
            if (members == null) throw new ArgumentNullException("members");

            if (!members.Any()) throw new ArgumentException("members parameter may not be empty");

            var first = members.First();

            // Starts from the single-point range of the first member and widens it: for 5, 2, 9
            // this gives [5,5], then [2,5], then [2,9].
            var initial = Create(first, first);

            return members.Aggregate(initial, (prev, cur) => prev.ExtendTo(cur));
        }

        public static bool Equals<T>(Range<T> first, Range<T> second) where T : IComparable<T>
        {
            return first.Equals(second);
        }

        /// <summary>
        /// Applies the adjustment but never lets it leave or cross the range, and lets an outside
        /// value only move toward the range. With [0,100]: 50+70 gives 100; 120+10 stays 120;
        /// 120-10 gives 110; -20+200 gives 100.
        /// </summary>
        public static int SoftLimit(this Range<int> allowableRange, int initialValue, int adjustment)
        {
            // A zero adjustment returns the input unchanged even when it lies outside the range.
            if (adjustment == 0) return initialValue;

            var adjustedValue = initialValue + adjustment;

            var adjustedComparison = allowableRange.CompareTo(adjustedValue);

            if (adjustedComparison == 0) return adjustedValue;

            var initialComparison = allowableRange.CompareTo(initialValue);

            if (Math.Sign(initialComparison) != Math.Sign(adjustedComparison))
            {
                // The adjustment moved the value out of the allowable range or across it.
                // Limit it to the bound on the side it moved to.
                return adjustedComparison < 0
                        ? allowableRange.Maximum
                        : allowableRange.Minimum;
            }

            if (Math.Sign(initialComparison) != Math.Sign(adjustment))
            {
                // Both values lie outside the allowable range on the same side, and the
                // adjustment moves further away from it. Ignore the adjustment.
                return initialValue;
            }

            // The adjustment moves towards the allowable range without reaching it. Allow it.
            return adjustedValue;
        }

        /// <summary>
        /// Same steps as the int overload, in double arithmetic.
        /// </summary>
        public static double SoftLimit(this Range<double> allowableRange, double initialValue, double adjustment)
        {
            if (adjustment == 0) return initialValue;

            var adjustedValue = initialValue + adjustment;

            var adjustedComparison = allowableRange.CompareTo(adjustedValue);

            if (adjustedComparison == 0) return adjustedValue;

            var initialComparison = allowableRange.CompareTo(initialValue);

            if (Math.Sign(initialComparison) != Math.Sign(adjustedComparison))
            {
                // The adjustment moved the value out of the allowable range or across it.
                // Limit it to the bound on the side it moved to.
                return adjustedComparison < 0
                        ? allowableRange.Maximum
                        : allowableRange.Minimum;
            }

            if (Math.Sign(initialComparison) != Math.Sign(adjustment))
            {
                // Both values lie outside the allowable range on the same side, and the
                // adjustment moves further away from it. Ignore the adjustment.
                return initialValue;
            }

            // The adjustment moves towards the allowable range without reaching it. Allow it.
            return adjustedValue;
        }

        /// <summary>
        /// Returns the signed amount to add to reach the nearest bound: with [0,100], 130 gives
        /// -30, -20 gives 20, and any inside value gives 0.
        /// </summary>
        public static int DistanceFrom(this Range<int> range, int value)
        {
            var relativeValue = range.CompareTo(value);
            if (relativeValue < 0)
                return range.Maximum - value;
            else if (relativeValue > 0)
                return range.Minimum - value;

            return 0;
        }

        public static double DistanceFrom(this Range<double> range, double value)
        {
            var relativeValue = range.CompareTo(value);
            
            if (relativeValue < 0)
                return range.Maximum - value;
            else if (relativeValue > 0)
                return range.Minimum - value;

            return 0;
        }

        /// <summary>
        /// Yields every integer from Minimum to Maximum inclusive, so [3,5] gives 3, 4, 5 and a
        /// single-point range yields one value.
        /// </summary>
        public static IEnumerable<int> Enumerate(this Range<int> range)
        {
            return Enumerable.Range(range.Minimum, range.Maximum - range.Minimum + 1);
        }
    }

    public struct Range<T> where T : IComparable<T>
    {
        public T Minimum { get; }
        public T Maximum { get; }

        public Range(T minimum, T maximum)
        {
            // Equal bounds are allowed and form a single-point range.
            if (minimum.CompareTo(maximum) > 0)
                throw new ArgumentException("Specified minimum is greater than specified maximum");

            this.Minimum = minimum;
            this.Maximum = maximum;
        }
        
        public bool Equals(Range<T> other)
        {
            // Compares bounds with CompareTo rather than T's Equals, matching how the rest of the
            // type orders values.
            return other.Maximum.CompareTo(this.Maximum) == 0 && other.Minimum.CompareTo(this.Minimum) == 0;
        }

        public override bool Equals(object obj)
        {
            return obj is Range<T> && Equals((Range<T>)obj);
        }

        public static bool operator ==(Range<T> first, Range<T> second)
        {
            return first.Equals(second);
        }

        public static bool operator !=(Range<T> first, Range<T> second)
        {
            return !first.Equals(second);
        }

        public override int GetHashCode()
        {
            return Minimum.GetHashCode() << 5 ^ Maximum.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("[ {0}, {1} ]", Minimum, Maximum);
        }

        /// <summary>
        /// Inclusive at both ends, since CompareTo returns zero at either bound.
        /// </summary>
        public bool Includes(T value) { return CompareTo(value) == 0; }

        public Range<T> ExtendTo(T value)
        {
            if (Includes(value)) return this;

            if (value.CompareTo(Minimum) < 0)
                return new Range<T>(value, Maximum);

            if (value.CompareTo(Maximum) > 0)
                return new Range<T>(Minimum, value);

            // Reached only when T's CompareTo results contradict each other, because a value that
            // is not included lies below Minimum or above Maximum.
            throw new ArgumentException(string.Format("Range cannot contain the value {0}", value));
        }

        public int CompareTo(T value)
        {
            var less = Minimum.CompareTo(value);
            // A value equal to Minimum returns zero here and so counts as inside.
            if (less >= 0) return less;

            var greater = Maximum.CompareTo(value);
            if (greater <= 0) return greater;

            return 0;
        }

        /// <summary>
        /// With [0,100], 130 gives 100, -5 gives 0 and 40 is returned as is.
        /// </summary>
        public T Clamp(T value)
        {
            var comparison = CompareTo(value);
            if (comparison == 0) 
                return value;
            else if (comparison < 0) 
                return Maximum;
            else 
                return Minimum;
        }
    }
}
