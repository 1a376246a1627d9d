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
        /// level takes the place of the predicted one, and the table MOL is capped at
        /// fallbackMaxOP, an output level as a fitting point holds it.
        /// </summary>
        internal static IFittingPoint Predict(FittingValidationContext context, int frequency, int hearingThreshold, int? measuredComfort, double predictedComfort, int fallbackMaxOP)
        {
            var thirdOctaveMol = Math.Min(Fitting.OSPL90_THIRD_OCTAVE[hearingThreshold][frequency] + Fitting.OSPL90_OFFSET,
                                          fallbackMaxOP - Fitting.CriticalBandToFixedWidthBinOffsets[Fitting.REF_BIN_WIDTH_Hz][frequency]);
            var thirdOctaveComfort = measuredComfort ?? predictedComfort;
            var gain = Fitting.DSL_GAINS_dB[hearingThreshold][frequency];

            return context[frequency].GetAdjustedPrediction(thirdOctaveMol, thirdOctaveComfort, gain);
        }
    }
}
