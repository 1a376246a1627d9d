/*
 * Checks FittingValidationContext: the per-frequency limits each device factory gives, and how an
 * adjustment moves a point while keeping comfort and MOL apart. It also covers the loudest and
 * softest fittings a context allows and the per-point rule checks. Unlimited builds a context with
 * an empty audiogram, so no hearing threshold raises the comfort floor. The other contexts use 40
 * dB HL at 1000 Hz and 60 dB HL at 4000 Hz.
 */
using System.Collections.Generic;

using DORRAVEL.InfoPredict.Adjustment;
using DORRAVEL.Models.Fitting;
using Xunit;

namespace DORRAVEL.InfoPredict.Tests
{
    public class ValidationContextTests
    {
        static readonly Dictionary<int, int> Audiogram = new Dictionary<int, int> { { 1000, 40 }, { 4000, 60 } };

        static FittingValidationContext Unlimited()
        {
            return new FittingValidationContext(140, 100, new Dictionary<int, int>());
        }

        static void AssertLimits(FittingValidationContext context, int frequency, int maxMol, int maxGain)
        {
            Assert.Equal(maxMol, context[frequency].AllowableMol.Maximum);
            Assert.Equal(maxGain, context[frequency].AllowableMaximumGain.Maximum);
        }

        [Fact]
        public void DeviceFactoriesGiveTheirLimits()
        {
            // Each factory is read at 1000 Hz for its MOL and maximum-gain ceilings; the Pediatric
            // purpose cuts the Maestro gain ceiling from 50 to 30.
            AssertLimits(FittingValidationContext.CreateLsFittingValidationContext(Audiogram, ProgramCode.Manual), 1000, 130, 60);
            AssertLimits(FittingValidationContext.CreateLofFittingValidationContext(Audiogram, ProgramCode.Manual), 1000, 120, 50);
            AssertLimits(FittingValidationContext.CreateBte64FittingValidationContext(Audiogram, ProgramCode.Manual), 1000, 140, 70);
            AssertLimits(FittingValidationContext.CreateSieFittingValidationContext(Audiogram, false, ProgramCode.Manual, false), 1000, 110, 35);
            AssertLimits(FittingValidationContext.CreateFacettFittingValidationContext(Audiogram, false, ProgramCode.Manual), 1000, 115, 35);
            AssertLimits(FittingValidationContext.CreateMaestroFittingValidationContext(Audiogram, false, ProgramCode.Manual), 1000, 120, 50);
            AssertLimits(FittingValidationContext.CreateMaestroFittingValidationContext(Audiogram, false, ProgramCode.Pediatric), 1000, 120, 30);

            // The power tubes' tables are held flat beyond their ends and interpolated in octaves.
            var powerSie = FittingValidationContext.CreateSieFittingValidationContext(Audiogram, true, ProgramCode.Manual, true);
            Assert.True(powerSie.IsHighPowerModel);
            Assert.Equal(5000, powerSie.ExpectedCalibrationFrequencyRange.Maximum);
            AssertLimits(powerSie, 125, 130, 100);
            AssertLimits(powerSie, 6000, 115, 100);
            var powerFacett = FittingValidationContext.CreateFacettFittingValidationContext(Audiogram, true, ProgramCode.Manual);
            // The power Facett's MOL ceiling differs between 1500 and 3000 Hz, while its gain
            // ceiling stays at 100.
            AssertLimits(powerFacett, 1500, 123, 100);
            AssertLimits(powerFacett, 3000, 119, 100);
        }

        [Fact]
        public void AdjustsAFittingPoint()
        {
            // FittingAdjustment's first value moves the gain and its second moves the levels, so 5
            // and 5 raise gain, audibility, comfort and MOL by 5 each.
            var adjusted = Unlimited().PerformAdjustment(new FittingPoint(1000, 40, 60, 20, 75, ProgramCode.Manual), new FittingAdjustment(5, 5));
            Assert.Equal(new FittingPoint(1000, 45, 65, 25, 80, ProgramCode.Manual), adjusted);
        }

        [Fact]
        public void AdjustmentTrimsTheMoveThatBreaksTheComfortMolGap()
        {
            // A gap of 5 with both raised by 5 is 4 short of 9: comfort moves only 1.
            var comfortTrimmed = Unlimited().PerformAdjustment(new FittingPoint(1000, 40, 60, 20, 65, ProgramCode.Manual), new FittingAdjustment(0, 5));
            Assert.Equal(new FittingPoint(1000, 41, 61, 20, 70, ProgramCode.Manual), comfortTrimmed);

            // 40 dB HL at 1000 Hz holds comfort at 51; the MOL moves only 4 of its 10 down.
            var context = new FittingValidationContext(140, 100, Audiogram);
            var molTrimmed = context.PerformAdjustment(new FittingPoint(1000, 35, 55, 10, 64, ProgramCode.Manual), new FittingAdjustment(0, -10));
            // The starting gap is 64 - 55 = 9. Comfort stops at 51 after 4 dB, so the MOL also
            // moves only 4 dB, to 60, and audibility follows comfort down to 31.
            Assert.Equal(new FittingPoint(1000, 31, 51, 10, 60, ProgramCode.Manual), molTrimmed);
        }

        [Fact]
        public void GivesTheLoudestAndSoftestAllowableFittings()
        {
            var loudest = Unlimited().GetLoudestAllowableFitting(ProgramCode.Manual);
            Assert.Equal(ProgramCode.Manual, loudest.FittingPurpose);
            // The loudest point has MOL 140, with comfort 9 below it and audibility 20 below
            // comfort. The softest point keeps the same spacing, built upward from comfort 20.
            Assert.Equal(new FittingPoint(1000, 111, 131, 64, 140, ProgramCode.Manual), loudest[1000]);
            Assert.Equal(new FittingPoint(1000, 0, 20, -65, 29, ProgramCode.Manual), Unlimited().GetSoftestAllowableFitting(ProgramCode.Manual)[1000]);

            // 40 dB HL plus 11.2 raises the softest comfort at 1000 Hz to 51.
            var softest = new FittingValidationContext(140, 100, Audiogram).GetSoftestAllowableFitting(ProgramCode.Manual);
            // Only comfort, audibility and MOL rise with the floor; the gain stays at -65.
            Assert.Equal(new FittingPoint(1000, 31, 51, -65, 60, ProgramCode.Manual), softest[1000]);
        }

        [Fact]
        public void ChecksAPointAgainstTheRules()
        {
            // At 4000 Hz the third-octave comfort is 81 + 10: 91 - 43 - 12 leaves 3 above a gain of 33.
            var rules = Unlimited()[4000];
            var point = new FittingPoint(4000, 61, 81, 33, 98, ProgramCode.Manual);
            Assert.True(rules.SatisfiesAllowableRanges(point));
            Assert.True(rules.SatisfiesSpeechPeakToComfortGapRule(point));

            // A gain of 34 leaves only 2 dB under the speech-peak ceiling of 36, short of the 3 dB
            // the rule needs.
            Assert.False(rules.SatisfiesSpeechPeakToComfortGapRule(new FittingPoint(4000, 61, 81, 34, 98, ProgramCode.Manual)));
            // Moving audibility or the MOL by a single dB is enough to fail the range check.
            Assert.False(rules.SatisfiesAllowableRanges(new FittingPoint(4000, 62, 81, 33, 98, ProgramCode.Manual)));
            Assert.False(rules.SatisfiesAllowableRanges(new FittingPoint(4000, 61, 81, 33, 99, ProgramCode.Manual)));
        }
    }
}
