// Stand-in for DORRAVEL.Models, which is not available here: only the members that InfoPredict
// uses.
using System.Collections.Generic;

namespace DORRAVEL.Models.Audiology
{
    /// <summary>
    /// The result of a speech perception test: one value for each feature, and whether the test
    /// may be used for a fitting.
    /// </summary>
    public sealed class SpeechPerceptionTest
    {
        public enum Feature
        {
            LTASS65_ASL,
            ASL_4meter,
            Residual_4Talk,
            VowelSpecies_4Talk,
            MaxPhonDiff,
            NoiseAdapt_4Talk,
            SunnyDay_4Talk,
            LTASS65_ASL_7,
            Commute_4Talk,
            BG_Noise_4Talk,
            BG_Speech_4Talk,
            Gothenburg_7Talk,
            Intercept
        }

        private readonly Dictionary<Feature, double> values;

        public SpeechPerceptionTest(IDictionary<Feature, double> values, bool isReliableForFitting)
        {
            this.values = new Dictionary<Feature, double>(values);
            IsReliableForFitting = isReliableForFitting;
        }

        public bool IsReliableForFitting { get; }

        /// <summary>
        /// A feature that the test was not given throws.
        /// </summary>
        public double GetValue(Feature feature)
        {
            return values[feature];
        }
    }
}
