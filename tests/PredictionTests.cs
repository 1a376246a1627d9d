using System;
using System.Collections.Generic;
using System.Linq;

using DORRAVEL.InfoPredict.Adjustment;
using DORRAVEL.Models.Audiology;
using DORRAVEL.Models.Fitting;
using Xunit;

namespace DORRAVEL.InfoPredict.Tests
{
    public class PredictionTests
    {
        static readonly Dictionary<int, int> Audiogram = new Dictionary<int, int> { { 1000, 40 }, { 4000, 60 } };

        static SpeechPerceptionTest Spt(double maxPhonDiff, bool isReliable = true)
        {
            var values = Enum.GetValues(typeof(SpeechPerceptionTest.Feature)).Cast<SpeechPerceptionTest.Feature>().ToDictionary(f => f, f => 0.0);
            values[SpeechPerceptionTest.Feature.Intercept] = 1;
            values[SpeechPerceptionTest.Feature.MaxPhonDiff] = maxPhonDiff;
            return new SpeechPerceptionTest(values, isReliable);
        }

        static void AssertPoint(IFittingPoint point, int audibility, int comfort, int mol, int maxGain)
        {
            Assert.Equal(new[] { audibility, comfort, mol, maxGain, maxGain - 30 },
                         new[] { point.AudibilityTarget, point.ComfortTarget, point.MaximumOutputLimit, point.MaximumGain, point.MinimumGain });
        }

        [Fact]
        public void PredictsAnAudiogramFromASpeechPerceptionTest()
        {
            var audiogram = Fitting.GetPredictedAudiogram(Spt(2));
            Assert.Equal(26, audiogram[250]);
            Assert.Equal(53, audiogram[1000]);
            Assert.Equal(83, audiogram[4000]);
            Assert.Equal(77, audiogram[8000]);

            Assert.Equal(Fitting.DefaultAudiogram, Fitting.GetPredictedAudiogram(Spt(2, false)));
        }

        [Fact]
        public void PredictsInsituLevelsFromAnAudiogramAndFromASpeechTest()
        {
            var fromAudiogram = Fitting.PredictInsituFromAudiogram(Audiogram);
            Assert.Equal(94, fromAudiogram[125]);
            Assert.Equal(82, fromAudiogram[1000]);
            Assert.Equal(88, fromAudiogram[1500]);
            Assert.Equal(92, fromAudiogram[6000]);

            // The test's audiogram has 30 dB HL at 250 Hz, held down to 125 Hz, and 82 at 4000 Hz.
            var fromSpt = Fitting.PredictInsituFromSpt(Spt(0));
            Assert.Equal(91, fromSpt[125]);
            Assert.Equal(100, fromSpt[4000]);

            Assert.True(Fitting.CanPredictInsituFromAudiogram((IReadOnlyDictionary<int, int>)Audiogram));
            Assert.False(Fitting.CanPredictInsituFromAudiogram((IDictionary<int, int>)new Dictionary<int, int> { { 1000, 40 } }));
        }

        [Fact]
        public void InsituPredictionBranchesAtSixtyDecibelsAndClamps()
        {
            Assert.Equal(88, Fitting.GetPredictedInsitu(1000, 60), 3);
            Assert.Equal(101, Fitting.GetPredictedInsitu(1000, 80), 3);
            Assert.Equal(120, Fitting.GetPredictedInsitu(125, 140), 3);
            Assert.Equal(50, Fitting.GetPredictedInsitu(1000, -100), 3);
            Assert.Throws<ArgumentException>(() => Fitting.PredictInsituFromAudiogram(new Dictionary<int, int> { { 1000, 40 } }));
        }

        [Fact]
        public void FormatsMeasuredInsituLevelsForTheAidType()
        {
            var measured = new Dictionary<int, int> { { 1000, 60 }, { 4000, 90 } };

            var lowPower = Fitting.FormatInsituLevels(measured, false);
            Assert.Equal(new[] { 1000, 1500, 2000, 3000, 4000 }, lowPower.Keys.OrderBy(f => f));
            Assert.Equal(new[] { 70, 74, 75, 84, 90 }, new[] { 1000, 1500, 2000, 3000, 4000 }.Select(f => lowPower[f]));

            var power = Fitting.FormatInsituLevels(measured, true);
            Assert.Equal(72, power[500]);
            Assert.Equal(75, power[2000]);

            Assert.False(Fitting.CanFormatInsituDictionary(new Dictionary<int, int> { { 1000, 60 } }));
            Assert.Throws<ArgumentException>(() => Fitting.FormatInsituLevels(new Dictionary<int, int> { { 1000, 60 } }, false));
        }

#pragma warning disable 618
        [Fact]
        public void PredictsANewFittingThroughEachOverload()
        {
            // Default audiogram at 1000 Hz: 25 dB HL, in-situ 77.5, MOL 102 - 6; the gap of 18
            // lifts comfort to 79, and the speech ceiling 79 - 12 - 52 - 3 caps the gain of 15.
            var byDefault = Fitting.PredictNewFitting((IDictionary<int, int>)null, null, null, false);
            Assert.Equal(ProgramCode.APT_Full_On, byDefault.FittingPurpose);
            AssertPoint(byDefault[1000], 59, 79, 96, 12);

            // 2000 Hz: 50 dB HL lifts the comfort floor to 61; measured 85 - 5 is 80 and MOL
            // 112 - 6 - 5 is 101, so comfort rises to 84 and the gain of 39 is capped at 29.
            var measured = Fitting.PredictNewFitting(Audiogram, null, new Dictionary<int, int> { { 1000, 80 }, { 4000, 90 } }, false);
            AssertPoint(measured[2000], 64, 84, 101, 29);

            // 500 Hz: the test's 34 dB HL predicts 82.2 in situ, while the tables read 35 dB HL.
            var context = new FittingValidationContext(140, 100, new Dictionary<int, int>());
            var fromSpt = Fitting.PredictNewFitting(context, Spt(0), null, false);
            AssertPoint(fromSpt[500], 67, 87, 102, 9);

            // 4000 Hz: comfort 86 - 10 rises to 81 against MOL 98; gain ceiling 33. 6000 Hz: the MOL
            // falls back to 98 - 6; the correction then takes 2 and 8 off.
            var sie = FittingValidationContext.CreateSieFittingValidationContext(Audiogram, false, ProgramCode.Manual, true);
            var extended = Fitting.PredictNewFitting(sie, null, null);
            AssertPoint(extended[4000], 59, 79, 96, 31);
            AssertPoint(extended[6000], 52, 72, 84, 27);
        }

        [Fact]
        public void PredictNewFittingRules()
        {
            Assert.Throws<ArgumentNullException>(() => Fitting.PredictNewFitting(null, null, null));
            var context = new FittingValidationContext(140, 100, Audiogram, isHighPowerModel: true);
            Assert.Throws<ArgumentException>(() => Fitting.PredictNewFitting(context, null, null, false));

            Assert.Equal(Fitting.PredictNewFitting(context, null, null).Values,
                         Fitting.PredictNewFitting(context, null, new Dictionary<int, int>()).Values);

            // With the typical calibration range nothing is corrected. At 6000 Hz the table MOL
            // 114 - 6 - 12.5 (96) is held 6 dB below the predicted 98 at 4000 Hz, and the gain of
            // 46 meets only the device ceiling of 35.
            var sie = FittingValidationContext.CreateSieFittingValidationContext(Audiogram, false, ProgramCode.Manual, false);
            var typical = Fitting.PredictNewFitting(sie, null, null);
            AssertPoint(typical[4000], 61, 81, 98, 33);
            AssertPoint(typical[6000], 60, 80, 92, 35);
        }
#pragma warning restore 618
    }
}
