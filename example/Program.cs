/*
 * Runs the library's three predictions on fixed inputs and prints each result. The first is a
 * fitting from an audiogram plus measured in-situ levels, the second is in-situ levels predicted
 * from the audiogram alone, and the third is an audiogram predicted from a speech perception test
 * with every feature set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DORRAVEL.InfoPredict;
using DORRAVEL.Models.Audiology;

namespace DORRAVEL.InfoPredict.Example
{
    /// <summary>
    /// Predicts a fitting, in-situ levels and an audiogram as a caller of the library does.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var audiogram = new Dictionary<int, int>
            {
                { 250, 30 }, { 500, 35 }, { 1000, 45 }, { 2000, 55 }, { 4000, 65 }, { 8000, 70 }
            };
            var measuredInsitu = new Dictionary<int, int> { { 1000, 80 }, { 2000, 85 }, { 4000, 90 } };

#pragma warning disable 618 // the public overload that builds its own validation context
            var fitting = Fitting.PredictNewFitting(audiogram, null, measuredInsitu, false);
#pragma warning restore 618

            Console.WriteLine("Fitting ({0})", fitting.FittingPurpose);
            Console.WriteLine("Frequency  Audibility  Comfort  MOL  MaxGain  MinGain");
            // Ordered by frequency so the rows print low to high, whatever order the fitting's
            // values come in.
            foreach (var point in fitting.Values.OrderBy(p => p.Frequency))
            {
                Console.WriteLine("{0,9}  {1,10}  {2,7}  {3,3}  {4,7}  {5,7}",
                    point.Frequency, point.AudibilityTarget, point.ComfortTarget, point.MaximumOutputLimit, point.MaximumGain, point.MinimumGain);
            }

            var insitu = Fitting.PredictInsituFromAudiogram(audiogram);
            Console.WriteLine();
            Console.WriteLine("Predicted in-situ levels: {0}", string.Join(", ", Fitting.FittingFrequencies.Select(f => f + " Hz " + insitu[f])));

            // Every feature gets a value because GetValue throws for a feature the test was not
            // given; the intercept is then overwritten with 1.
            var features = Enum.GetValues(typeof(SpeechPerceptionTest.Feature)).Cast<SpeechPerceptionTest.Feature>().ToDictionary(f => f, f => 0.5);
            features[SpeechPerceptionTest.Feature.Intercept] = 1;
            // The test is marked reliable; the prediction tests show that an unreliable test
            // yields Fitting.DefaultAudiogram instead.
            var predicted = Fitting.GetPredictedAudiogram(new SpeechPerceptionTest(features, true));
            Console.WriteLine("Audiogram from a speech perception test: {0}", string.Join(", ", predicted.OrderBy(kv => kv.Key).Select(kv => kv.Key + " Hz " + kv.Value)));
        }
    }
}
