/*
 * Derives, for one frequency of a parent validation context, the allowable ranges of MOL, comfort
 * target, audibility target and maximum gain from a maximum MOL and a gain cap. It then uses these
 * ranges to check, adjust and build fitting points. The constructor fixes the static ranges.
 * Comfort is narrowed further on each call by the parent's effective audiogram, and gain is
 * bounded by a speech-peak rule derived from comfort. In PerformAdjustment, comfort and MOL move
 * together through EnforceGap, and audibility is derived as comfort minus
 * PreferredAudibilityComfortGap.
 */
using System;
using System.Collections.Generic;

using DORRAVEL.Models.Fitting;

namespace DORRAVEL.InfoPredict.Adjustment
{
    public sealed class FittingValidationContextPoint
    {
        /// <summary>
        /// When points are built, audibility is set to comfort minus this value, and
        /// SatisfiesAllowableRanges requires the difference to equal it exactly.
        /// </summary>
        public static int PreferredAudibilityComfortGap => 20;
        public static int PreferredMinimumComfortSpeechGap => Fitting.PreferredMinimumComfortSpeechGap;

        /// <summary>
        /// Bounds on MOL minus comfort. Its Minimum also sets the lower end of AllowableMol and the
        /// top of AllowableComfortTarget.
        /// </summary>
        public static Range<int> AllowableMolComfortGap { get; } = new Range<int>(Fitting.MinComfortMolGap, Fitting.MaxComfortMolGap);

        /// <summary>
        /// Used by EffectiveThreshold and GetAdjustedPrediction, while the other helpers take a
        /// frequency argument instead.
        /// </summary>
        private readonly int Frequency;

        private readonly FittingValidationContext Parent;

        /// <summary>
        /// Rejects an out-of-range maximum MOL or gain cap before any range is derived from it, so
        /// a constructed point only holds ranges built from in-bounds inputs.
        /// </summary>
        internal FittingValidationContextPoint(int maximumMol,
                                               int maxMaxGain, 
                                               int frequency,
                                               FittingValidationContext parent)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            if (maximumMol > Fitting.MaximumAllowableValue_dBSPL || maximumMol < Fitting.MinimumAllowableValue_dBSPL)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumMol));
            }

            if (maxMaxGain > Fitting.MaximumAllowableMaxGain_dB || maxMaxGain < Fitting.MinimumAllowableMaxGain_dB)
            {
                throw new ArgumentOutOfRangeException(nameof(maxMaxGain));
            }

            Parent = parent;
            Frequency = frequency;

            // With a hypothetical minimum MOL-comfort gap of 5 and maximumMol 110, AllowableMol is
            // [25, 110], AllowableComfortTarget is [20, 105] and AllowableAudibilityTarget tops
            // out at 85, so the ranges nest with the gaps built in.
            var minimumComfort = AllowableMolComfortGap.Minimum + PreferredAudibilityComfortGap;

            // The lower bound of the MOL is the preferred audibility-comfort gap plus the minimum MOL-comfort gap
            AllowableMol = new Range<int>(minimumComfort, maximumMol);

            // the maximum comfort must account for the minimum MOL-comfort gap
            AllowableComfortTarget = new Range<int>(PreferredAudibilityComfortGap,
                                                    maximumMol - AllowableMolComfortGap.Minimum);

            // the maximum audibility must account for the preferred audibility-comfort gap
            AllowableAudibilityTarget = new Range<int>(Fitting.MinimumAllowableValue_dBSPL,
                                                       AllowableComfortTarget.Maximum - PreferredAudibilityComfortGap);

            // GetSpeechLimitedAllowableGain narrows this range further for each comfort value.
            AllowableMaximumGain = new Range<int>(Fitting.MinimumAllowableMaxGain_dB, maxMaxGain);
        }

        public Range<int> AllowableMol { get; }
        public Range<int> AllowableAudibilityTarget { get; }
        public Range<int> AllowableComfortTarget { get; }
        public Range<int> AllowableMaximumGain { get; }

        /// <summary>
        /// Null when the parent has no effective audiogram, which makes
        /// GetEffectiveAllowableComfort fall back to the full comfort range.
        /// </summary>
        private int? EffectiveThreshold => Parent.EffectiveAudiogram?[Frequency];

        /// <summary>
        /// Indexed by frequency, so a frequency missing from the dictionary throws under the
        /// IDictionary indexer contract.
        /// </summary>
        private static IDictionary<int, double> HearingLevelOffsets = Fitting.HearingLevelToSplOffsets;

        private ProgramCode FittingPurpose => Parent.FittingPurpose;

        /// <summary>
        /// Moves both values by the same requested amount under their own soft limits. If the
        /// resulting gap falls outside allowableGapRange, it cuts back the adjustment of whichever
        /// value moved further, then returns absolute values in tuple order.
        /// </summary>
        internal static Tuple<int, int> EnforceGap(Tuple<Parameter, Parameter> originalValues,
                                                   int requestedAdjustment,
                                                   Range<int> allowableGapRange)
        {
            var firstResult = originalValues.Item1.AdjustWithSoftLimit(requestedAdjustment);
            var secondResult = originalValues.Item2.AdjustWithSoftLimit(requestedAdjustment);

            // the distance between the resulting point's target and mol
            var resultingGap = secondResult - firstResult;

            // the distance, if any, from the allowable range
            // if DistanceFrom is greater than 0, the gap is too small. If less than 0, the gap is too large.
            var distanceFromRange = Range.DistanceFrom(allowableGapRange, resultingGap);

            // Not need to adjust, so return
            if (distanceFromRange == 0) return Tuple.Create(firstResult, secondResult);

            // the distance between the results and original values
            var firstAdjustment = firstResult - originalValues.Item1.Value;
            // These are the moves actually achieved after soft limiting. Example for the
            // matching-sign branch: with a request of +5, the first value moves +5 but the second
            // is soft-limited to +2, leaving the gap 1 below its minimum (distance +1). The first
            // adjustment is then clamped between 0 and 4, ending at +4 and restoring the minimum
            // gap.
            var secondAdjustment = secondResult - originalValues.Item2.Value;

            // the magnitude of the adjustments and the remaining distance was in the same direction...
            if (Math.Sign(requestedAdjustment) == Math.Sign(distanceFromRange))
            {
                // ...then limit the magnitude of the requested adjustmen
                // based on the soft distance from the range
                firstAdjustment =
                    Range.Create(0, firstAdjustment - distanceFromRange)
                         .Clamp(firstAdjustment);
            }
            // The magnitude felt short, and we need to move the 
            // second value in the same direction
            else
            {
                // Opposite signs mean the first value moved less than the second. For example,
                // with a request of +5, the first is soft-limited to +2 and the second moves +5,
                // putting the gap 1 above its maximum (distance -1). The second adjustment is then
                // clamped between 0 and 4, ending at +4.
                secondAdjustment =
                    Range.Create(0, secondAdjustment + distanceFromRange)
                         .Clamp(secondAdjustment);
            }

            // combine the result of these additions with the original values
            return Tuple.Create(originalValues.Item1.Value + firstAdjustment,
                                originalValues.Item2.Value + secondAdjustment);
        }

        /// <summary>
        /// Pairs a current value with the range that bounds its soft-limited adjustment. It is
        /// immutable, so EnforceGap can still read the original Value after computing the results.
        /// </summary>
        internal struct Parameter
        {
            public Parameter(int value, Range<int> range)
            {
                Value = value;
                this.Range = range;
            }

            public int Value { get; }
            public Range<int> Range { get; }

            /// <summary>
            /// Qualified with the namespace to reach the static Range class rather than this
            /// struct's Range property.
            /// </summary>
            public int AdjustWithSoftLimit(int adjustment) => InfoPredict.Range.SoftLimit(this.Range, Value, adjustment);
        }

        /// <summary>
        /// Narrows comfort using the audiogram. Threshold plus the hearing-level-to-SPL offset plus
        /// the band-to-bin offset gives a floor, which is rounded half away from zero (47.5 becomes
        /// 48), clamped and used as the new minimum. A null threshold propagates through the
        /// nullable arithmetic, so the unnarrowed range is returned.
        /// </summary>
        private Range<int> GetEffectiveAllowableComfort(int frequency)
        {
            // Calculate the threshold in SPL
            double? hearingThresholdLevel = EffectiveThreshold,
                    splIsoLoudnessThreshold = HearingLevelOffsets[frequency] + hearingThresholdLevel,
                    availableSpeechThirdOctaveComfortThreshold = splIsoLoudnessThreshold + Fitting.CriticalBandToFixedWidthBinOffsets[Fitting.REF_BIN_WIDTH_Hz][frequency];
            if (availableSpeechThirdOctaveComfortThreshold != null)
            {
                var speechLimitedThirdOctaveImplicitComfort =
                    (int) Math.Round(availableSpeechThirdOctaveComfortThreshold.Value, MidpointRounding.AwayFromZero);
                // Clamping into AllowableComfortTarget keeps the new minimum from rising above the
                // range's maximum when the threshold is very high.
                var clampedSpeechLimitedThirdOctaveImplicitComfort = AllowableComfortTarget.Clamp(speechLimitedThirdOctaveImplicitComfort);
                return new Range<int>(clampedSpeechLimitedThirdOctaveImplicitComfort, AllowableComfortTarget.Maximum);
            }
            return AllowableComfortTarget;
        }

        /// <summary>
        /// The gain ceiling is the speech-peak rule of SatisfiesSpeechPeakToComfortGapRule solved
        /// for gain. Comfort is converted to a third-octave level by removing the band-to-bin
        /// offset, then the average-to-peak offset, long-term speech level and preferred gap are
        /// subtracted. The result is clamped into AllowableMaximumGain.
        /// </summary>
        private Range<double> GetSpeechLimitedAllowableGain(int frequency, int comfort)
        {
            var convertedPoint = comfort - // ImplicitComfortTarget
                      Fitting.CriticalBandToFixedWidthBinOffsets[Fitting.REF_BIN_WIDTH_Hz][frequency]
                    - Fitting.SpeechAverageToPeakOffset
                    - Fitting.LTASS65[frequency]
                    - PreferredMinimumComfortSpeechGap; // GainLimited
            // A double copy of the gain range, so the fractional ceiling is clamped without
            // rounding.
            var allowableGainRange = Range.Create<double>(AllowableMaximumGain.Minimum, AllowableMaximumGain.Maximum);
            return Range.Create<double>(AllowableMaximumGain.Minimum, allowableGainRange.Clamp(convertedPoint));
        }

        /// <summary>
        /// True only when all three ranges hold, the MOL-comfort gap is allowed, and audibility
        /// sits exactly PreferredAudibilityComfortGap below comfort. Comfort is checked against the
        /// audiogram-narrowed range for the point's own frequency.
        /// </summary>
        public bool SatisfiesAllowableRanges(IFittingPoint point)
        {
            if (point == null)
            {
                throw new ArgumentNullException(nameof(point));
            }

            return AllowableAudibilityTarget.Includes(point.AudibilityTarget)
                && GetEffectiveAllowableComfort(point.Frequency).Includes(point.ComfortTarget)
                && AllowableMol.Includes(point.MaximumOutputLimit)
                && AllowableMolComfortGap.Includes(point.MaximumOutputLimit - point.ComfortTarget)
                && (PreferredAudibilityComfortGap == point.ComfortTarget - point.AudibilityTarget);
        }

        public bool SatisfiesSpeechPeakToComfortGapRule(IFittingPoint point)
        {
            if (point == null)
            {
                throw new ArgumentNullException(nameof(point));
            }

            var thirdOctaveComfortTarget = point.GetThirdOctaveComfortTarget();

            // Passes when gain is at most third-octave comfort minus long-term speech level,
            // average-to-peak offset and the preferred gap; equality passes.
            return PreferredMinimumComfortSpeechGap <= thirdOctaveComfortTarget - Fitting.LTASS65[point.Frequency] - Fitting.SpeechAverageToPeakOffset - point.MaximumGain;
        }

        /// <summary>
        /// Adjusts the given <see cref="FittingPoint"/> guaranteeing that all validation rules are respected.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="adjustment"></param>
        /// <returns></returns>
        public IFittingPoint PerformAdjustment(IFittingPoint input, FittingAdjustment adjustment)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            
            // Comfort is bounded by the audiogram-narrowed range for the input's frequency, while
            // MOL uses the static AllowableMol.
            var effectiveComfort = GetEffectiveAllowableComfort(input.Frequency);

            // Both receive the same target adjustment, so their gap is kept where soft limits
            // allow, and EnforceGap trims whichever moved further when the gap leaves its range.
            var safeAdjustedAllowableComfortAndAllowableMol = EnforceGap(Tuple.Create(new Parameter(input.ComfortTarget, effectiveComfort),
                                                                                          new Parameter(input.MaximumOutputLimit, AllowableMol)),
                                                                         adjustment.TargetAdjustment,
                                                                         AllowableMolComfortGap);

            var safeAdjustedComfort = safeAdjustedAllowableComfortAndAllowableMol.Item1;
            var safeAdjustedMol = safeAdjustedAllowableComfortAndAllowableMol.Item2;

            // Audibility is derived rather than adjusted, which keeps the exact gap that
            // SatisfiesAllowableRanges checks.
            var safeAdjustedAudibilityTarget = safeAdjustedComfort - PreferredAudibilityComfortGap;

            // Gain moves independently of comfort and is soft-limited only by
            // AllowableMaximumGain.
            var safeAdjustedGain = AllowableMaximumGain.SoftLimit(input.MaximumGain, adjustment.GainAdjustment);

            var accepted = new FittingPoint(input.Frequency,
                                            safeAdjustedAudibilityTarget,
                                            safeAdjustedComfort,
                                            safeAdjustedGain,
                                            safeAdjustedMol,
                                            FittingPurpose);
            return accepted;
        }

        /// <summary>
        /// Presumes that the input has exceeded the validation context's allowable ranges,
        /// and returns a new point with the adjusted values as if there was no prescriptive validation context.
        /// </summary>
        /// <param name="predictedThirdOctaveMol">The predicted mol.</param>
        /// <param name="predictedThirdOctaveComfort">The predicted comfort.</param>
        /// <param name="predictedGain">The predicted gain.</param>
        /// <returns></returns>
        internal IFittingPoint GetAdjustedPrediction(double predictedThirdOctaveMol,
                                                     double predictedThirdOctaveComfort,
                                                     double predictedGain)
        {
            // The MOL floor is raised to the narrowed comfort minimum plus the minimum gap,
            // clamped into AllowableMol, so a clamped comfort can still pair with an allowed MOL.
            var effectiveComfort = GetEffectiveAllowableComfort(Frequency);
            var effectiveMol = new Range<int>(AllowableMol.Clamp(effectiveComfort.Minimum + AllowableMolComfortGap.Minimum),
                                              AllowableMol.Maximum);
            // Predictions arrive as third-octave levels. Adding the band-to-bin offset and
            // rounding half away from zero converts them to the integer scale the ranges use.
            var implicitSpeechComfortTarget = (int)Math.Round(predictedThirdOctaveComfort + Fitting.CriticalBandToFixedWidthBinOffsets[Fitting.REF_BIN_WIDTH_Hz][Frequency], MidpointRounding.AwayFromZero);
            var implicitSpeechMaximumOutputLimit = (int)Math.Round(predictedThirdOctaveMol + Fitting.CriticalBandToFixedWidthBinOffsets[Fitting.REF_BIN_WIDTH_Hz][Frequency], MidpointRounding.AwayFromZero);

            // Clamping based on speech threshold would tell us this isn't actually a requestable point...
                var effectiveThirdOctaveComfort = effectiveComfort.Clamp(implicitSpeechComfortTarget);
                var effectiveThirdOctaveMol = effectiveMol.Clamp(implicitSpeechMaximumOutputLimit);

                // We have to consider the actual gap because the (potentially inflated) threshold impacts the MOL here...
                var effectiveOutputGap = Range.DistanceFrom(AllowableMolComfortGap, effectiveThirdOctaveMol - effectiveThirdOctaveComfort);
                // A gap short of the range (positive distance) is closed by raising MOL. An
                // oversized gap (negative distance) is closed by raising comfort, so a distance of
                // -3 lifts comfort by 3.
                var effectiveOutputMol = effectiveOutputGap > 0
                                            ? effectiveThirdOctaveMol + effectiveOutputGap
                                            : effectiveThirdOctaveMol;
                var effectiveOutputComfort = effectiveOutputGap < 0
                                                ? effectiveThirdOctaveComfort - effectiveOutputGap
                                                : effectiveThirdOctaveComfort;

                // And finally, the gain...
                var allowableGainRange = GetSpeechLimitedAllowableGain(Frequency, effectiveOutputComfort);
                // Gain is bounded by the speech-peak ceiling for the final comfort and then
                // floored, so a clamped 12.7 becomes 12.
                var gain = (int) Math.Floor(allowableGainRange.Clamp(predictedGain));
                return new FittingPoint(Frequency,
                                        effectiveOutputComfort - PreferredAudibilityComfortGap,
                                        effectiveOutputComfort, 
                                        gain, 
                                        effectiveOutputMol,
                                        FittingPurpose);

        }

        /// <summary>
        /// Builds the loudest or softest point at frequency f. Loud takes the top of narrowed
        /// comfort, the top MOL and the floored speech-limited gain ceiling. Soft takes the comfort
        /// floor, MOL at the minimum gap above it, and the gain minimum rounded up.
        /// </summary>
        internal IFittingPoint GetExtremePoint(bool isLoud, int f)
        {
            var availableSpeechComfortTarget = GetEffectiveAllowableComfort(f);
            var comfortTarget = isLoud
                                    ? availableSpeechComfortTarget.Maximum
                                    : availableSpeechComfortTarget.Minimum;
            var targetMol = isLoud
                                ? AllowableMol.Maximum
                                : comfortTarget + AllowableMolComfortGap.Minimum;
            // Clamped, so audibility stays inside AllowableAudibilityTarget even when comfort
            // minus the gap falls below its minimum.
            var audibilityTarget = AllowableAudibilityTarget.Clamp(comfortTarget - PreferredAudibilityComfortGap);
            var speechLimitedGainRange = GetSpeechLimitedAllowableGain(f, comfortTarget);
            var gain = isLoud
                           ? (int) Math.Floor(speechLimitedGainRange.Maximum)
                           : (int) Math.Ceiling(speechLimitedGainRange.Minimum);
            var point = new FittingPoint(f,
                                         audibilityTarget,
                                         comfortTarget,
                                         gain,
                                         targetMol,
                                         FittingPurpose);
            return point;
        }
    }
}
