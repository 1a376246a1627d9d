/*
 * Builds, for each frequency in Fitting.FittingFrequencies, a FittingValidationContextPoint
 * holding a maximum MOL and a maximum max-gain limit, and keeps the audiogram and model settings
 * that those points can read back through their reference to this context. Static factory methods
 * choose fixed or frequency-dependent limits and a calibration range for each device family. Both
 * internal constructors chain to the private one, which sets the shared properties before the
 * points are filled. PerformAdjustment hands a point to the context point for its frequency, and
 * the extreme-fitting methods assemble a Fitting from each frequency's extreme point.
 */
using DORRAVEL.Models.Fitting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRAVEL.InfoPredict.Adjustment
{
    public sealed class FittingValidationContext
    {
        /// <summary>
        /// Only three frequencies are given, but the table-based constructor indexes it at every
        /// fitting frequency, so it is wrapped in an InterpolatedDictionary over
        /// Fitting.FittingFrequencies.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, int> KnowlesPowerTubeMaxMol =
             new InterpolatedDictionary(new Dictionary<int, int> { { 2000, 130 }, { 3000, 125 }, { 4000, 115 } }, Fitting.FittingFrequencies);

        /// <summary>
        /// The same limit of 100 at every fitting frequency.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, int> KnowlesPowerTubeMaxMaxGain = Fitting.FittingFrequencies.ToDictionary(f => f, f => 100);

        private static readonly IReadOnlyDictionary<int, int> SonionPowerMaxMol = 
            new InterpolatedDictionary(new Dictionary<int, int> { { 1000, 120 }, { 2000, 125 }, { 4000, 115 } }, Fitting.FittingFrequencies);

        private static readonly IReadOnlyDictionary<int, int> SonionPowerTubeMaxMaxGain = Fitting.FittingFrequencies.ToDictionary(f => f, f => 100);

        /// <summary>
        /// Default calibration range, also used when a constructor receives a null range.
        /// </summary>
        internal static Range<double> TypicalHltCalibrationFrequencyRange { get; } = new Range<double>(200, 4250);

        internal static Range<double> TypicalDorravelCalibrationFrequencyRange { get; } = new Range<double>(200, 5000);

        /// <summary>
        /// Keyed by fitting frequency and set once in either internal constructor; the indexer
        /// below throws for any frequency outside Fitting.FittingFrequencies.
        /// </summary>
        private readonly IReadOnlyDictionary<int, FittingValidationContextPoint> points;

        public FittingValidationContextPoint this[int frequency] { get { return points[frequency]; } }

        /// <summary>
        /// Fixed limits 130 and 60, high-power, and a null range that falls back to the 200–4250
        /// default.
        /// </summary>
        internal static FittingValidationContext CreateLsFittingValidationContext(IDictionary<int, int> audiogram, ProgramCode fittingPurpose)
        {
            return new FittingValidationContext(130, 60, audiogram, 
                isHighPowerModel: true, 
                fittingPurpose: fittingPurpose, 
                expectedCalibrationFrequencyRange: null,
                debugName: "LS (earhook)"
            );
        }

        internal static FittingValidationContext CreateLofFittingValidationContext(IDictionary<int, int> audiogram, ProgramCode fittingPurpose)
        {
            return new FittingValidationContext(120, 50, audiogram, 
                isHighPowerModel: false, 
                fittingPurpose: fittingPurpose, 
                expectedCalibrationFrequencyRange: null, 
                debugName: "LOF"
            );
        }

        internal static FittingValidationContext CreateBte64FittingValidationContext(IDictionary<int, int> audiogram, ProgramCode fittingPurpose)
        {
            return new FittingValidationContext(140, 70, audiogram, 
                isHighPowerModel: true,
                fittingPurpose: fittingPurpose, 
                expectedCalibrationFrequencyRange: null, 
                debugName: "BTE-64"
            );
        }

        /// <summary>
        /// The extended flag selects 200–5000 instead of 200–4250, and usePowerTubes picks the
        /// interpolated tube tables over the fixed limits 110 and 35 while also being passed on as
        /// isHighPowerModel.
        /// </summary>
        internal static FittingValidationContext CreateSieFittingValidationContext(IDictionary<int, int> audiogram, bool usePowerTubes, ProgramCode fittingPurpose, bool useExtendedCalibrationRange)
        {
            var range = useExtendedCalibrationRange ? TypicalDorravelCalibrationFrequencyRange : TypicalHltCalibrationFrequencyRange;

            return usePowerTubes ? new FittingValidationContext(KnowlesPowerTubeMaxMol, KnowlesPowerTubeMaxMaxGain, audiogram, usePowerTubes, fittingPurpose, range, "Power SIE")
                                 : new FittingValidationContext(110, 35, audiogram, usePowerTubes, fittingPurpose, range, "SIE");
        }

        /// <summary>
        /// Unlike SIE, both variants always use the 200–5000 range.
        /// </summary>
        internal static FittingValidationContext CreateFacettFittingValidationContext(IDictionary<int, int> audiogram, bool usePowerTubes, ProgramCode fittingPurpose)
        {
            return usePowerTubes ? new FittingValidationContext(SonionPowerMaxMol, SonionPowerTubeMaxMaxGain, audiogram, usePowerTubes, fittingPurpose, TypicalDorravelCalibrationFrequencyRange, "Power Facett")
                                 : new FittingValidationContext(115, 35, audiogram, usePowerTubes, fittingPurpose, TypicalDorravelCalibrationFrequencyRange, "Facett");
        }

        internal static FittingValidationContext CreateMaestroFittingValidationContext(IDictionary<int, int> audiogram, bool usePowerFitting, ProgramCode fittingPurpose)
        {
            // Pediatric purpose lowers the second limit from 50 to 30; the value is passed in the
            // maxMaxGain position.
            var maxSwitchAdjustment = fittingPurpose == ProgramCode.Pediatric ? 30 : 50;
            return new FittingValidationContext(120, maxSwitchAdjustment, audiogram, 
                isHighPowerModel: usePowerFitting, 
                fittingPurpose: fittingPurpose, 
                expectedCalibrationFrequencyRange: null, 
                debugName: "Maestro"
            );
        }

        /// <summary>
        /// The chained constructor runs first, so a null audiogram is reported before a null table;
        /// both tables need an entry for every fitting frequency or building the points throws.
        /// </summary>
        internal FittingValidationContext(IReadOnlyDictionary<int, int> maxMol, IReadOnlyDictionary<int, int> maxMaxGain, IDictionary<int, int> audiogram, 
                            bool isHighPowerModel = false, 
                            ProgramCode fittingPurpose = ProgramCode.Manual,
                            Range<double>? expectedCalibrationFrequencyRange = null,
                            string debugName = null)
            : this(audiogram, isHighPowerModel, fittingPurpose, expectedCalibrationFrequencyRange, debugName)
        {
            if (maxMol == null) throw new ArgumentNullException("maxMol");
            if (maxMaxGain == null) throw new ArgumentNullException("maxMaxGain");

            // Each point gets this context while points is still null, so indexing the context
            // from within a point constructor would fail.
            this.points = Fitting.FittingFrequencies.ToDictionary(f => f, f => new FittingValidationContextPoint(maxMol[f], maxMaxGain[f], f, this));
        }

        internal FittingValidationContext(int maxMol, int maxMaxGain, IDictionary<int, int> audiogram, 
                            bool isHighPowerModel = false, 
                            ProgramCode fittingPurpose = ProgramCode.Manual,
                            Range<double>? expectedCalibrationFrequencyRange = null,
                            string debugName = null)
            : this(audiogram, isHighPowerModel, fittingPurpose, expectedCalibrationFrequencyRange, debugName)
        {
            // Every frequency gets the same two limits.
            this.points = Fitting.FittingFrequencies.ToDictionary(f => f, f => new FittingValidationContextPoint(maxMol, maxMaxGain, f, this));
        }

        private FittingValidationContext(IDictionary<int, int> audiogram, 
                            bool isHighPowerModel = false, 
                            ProgramCode fittingPurpose = ProgramCode.Manual,
                            Range<double>? expectedCalibrationFrequencyRange = null,
                            string debugName = null)
        {
            this.DebugName = debugName;

            this.FittingPurpose = fittingPurpose;

            // A null range becomes the 200–4250 default, so ExpectedCalibrationFrequencyRange is
            // never left unset.
            this.ExpectedCalibrationFrequencyRange = expectedCalibrationFrequencyRange ?? TypicalHltCalibrationFrequencyRange;
            this.IsHighPowerModel = isHighPowerModel;

            // This check follows the other assignments; an empty audiogram passes here and only
            // affects whether interpolation is possible.
            if (audiogram == null) throw new ArgumentNullException("audiogram", "Audiogram may be empty, but must not be null");

            Audiogram = audiogram;

            // EffectiveAudiogram covers Fitting.AudiologyFrequencies rather than the fitting
            // frequencies, and stays null when interpolation is not possible, so readers must
            // handle null.
            if (InterpolatedDictionary.CanInterpolateDictionary(audiogram))
            {
                this.EffectiveAudiogram = new InterpolatedDictionary(audiogram, Fitting.AudiologyFrequencies);
            }
            else
            {
                this.EffectiveAudiogram = null;
            }
        }

        internal ProgramCode FittingPurpose { get; }
        public bool IsHighPowerModel { get; }
        public IDictionary<int, int> Audiogram { get; }
        public IReadOnlyDictionary<int, int> EffectiveAudiogram { get; }
        public Range<double> ExpectedCalibrationFrequencyRange { get; }
        
        public string DebugName { get; }

        /// <summary>
        /// The point's Frequency picks the context point, so a frequency outside
        /// Fitting.FittingFrequencies throws from the dictionary lookup.
        /// </summary>
        public IFittingPoint PerformAdjustment(IFittingPoint input, FittingAdjustment adjustment)
        {
            if (input == null) throw new ArgumentNullException("input");

            return this[input.Frequency].PerformAdjustment(input, adjustment);
        }

        public IFitting GetLoudestAllowableFitting(ProgramCode fittingPurpose)
        {
            return GetExtremeFitting(isLoud: true, fittingPurpose: fittingPurpose);
        }

        public IFitting GetSoftestAllowableFitting(ProgramCode fittingPurpose)
        {
            return GetExtremeFitting(isLoud: false, fittingPurpose: fittingPurpose);
        }

        /// <summary>
        /// Uses the fittingPurpose argument rather than the FittingPurpose property, and yields one
        /// point per fitting frequency in that collection's order.
        /// </summary>
        IFitting GetExtremeFitting(bool isLoud, ProgramCode fittingPurpose)
        {
            return new Fitting(Fitting.FittingFrequencies.Select(f => this[f].GetExtremePoint(isLoud, f)), fittingPurpose);
        }
    }
}
