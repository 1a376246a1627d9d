using System;

using DORRAVEL.InfoPredict.Adjustment;

namespace DORRAVEL.InfoPredict
{
    /// <summary>
    /// Predicts one fitting point from the tables and lets the device context adjust it.
    /// </summary>
    internal static class PredictionFittingPoint
    {
        /// <summary>
        /// The hearing threshold must be a row of the tables (a 5 dB step). A measured comfort
        /// level takes the place of the predicted one, and the table gain is capped at
        /// fallbackMaxOP.
        /// </summary>
        internal static IFittingPoint Predict(FittingValidationContext context, int frequency, int hearingThreshold, int? measuredComfort, double predictedComfort, int fallbackMaxOP)
        {
            var thirdOctaveMol = Fitting.OSPL90_THIRD_OCTAVE[hearingThreshold][frequency] + Fitting.OSPL90_OFFSET;
            var thirdOctaveComfort = measuredComfort ?? predictedComfort;
            var gain = Math.Min(Fitting.DSL_GAINS_dB[hearingThreshold][frequency], fallbackMaxOP);

            return context[frequency].GetAdjustedPrediction(thirdOctaveMol, thirdOctaveComfort, gain);
        }
    }
}
