/*
 * Stores one fitting point per fitting frequency and predicts a new fitting from an audiogram, a
 * speech perception test, or measured in-situ levels. PredictNewFitting first picks an audiogram:
 * the context's effective one, or else one predicted from the test or the default. It clamps that
 * audiogram and rounds it to 5 dB steps, then derives predicted in-situ levels and interpolates
 * any measured ones. GetFittingPoints turns these into one point per fitting frequency, in
 * ascending order, and applies a feedback adjustment to each point, and the points are wrapped in
 * a new Fitting. An instance acts as a dictionary keyed by frequency: adding, removing and
 * clearing throw, but a point at an existing fitting frequency can be replaced. The static tables
 * hold the per-frequency reference values these steps look up.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DORRAVEL.InfoPredict.Adjustment;
using DORRAVEL.Models.Audiology;
using DORRAVEL.Models.Fitting;

namespace DORRAVEL.InfoPredict
{
    /// <summary>
    /// A private Dictionary backs both the writable and read-only dictionary interfaces. The
    /// constructor fixes the key set to exactly FittingFrequencies, and no member shown adds or
    /// removes a key afterwards, so lookups by any of those ten frequencies always succeed.
    /// </summary>
    public class Fitting : IFitting, IDictionary<int, IFittingPoint>, IReadOnlyDictionary<int, IFittingPoint>
    {
        #region Constants

        internal const int AUDIOGRAM_MIN_SIZE = 4;
        /// <summary>
        /// Maps nine frequencies in Hz, from 250 to 6000, to hearing levels. It is used when no
        /// speech test is given or the test is unreliable. It has no 125 or 8000 entry, so
        /// PredictNewFitting passes it through InterpolatedDictionary with AudiologyFrequencies,
        /// which does include those two keys.
        /// </summary>
        internal static readonly Dictionary<int, int> AUDIOGRAM_DEFAULT = new Dictionary<int, int>
        {
            { 250, 20 }, { 500, 20 }, { 750, 20 }, { 1000, 25 }, { 1500, 35 }, { 2000, 40 }, { 3000, 45 }, { 4000, 45 }, { 6000, 30 }
        };
        /// <summary>
        /// Lower end of InsituValidRange; every value from GetPredictedInsitu is clamped to at
        /// least this.
        /// </summary>
        internal const int INSITU_MIN_VAL = 50;
        /// <summary>
        /// Upper end of InsituValidRange. For example, a 140 dB threshold at 8000 Hz gives 81 +
        /// 0.65 * 80 + 18 = 151 before clamping, which is cut to 120.
        /// </summary>
        internal const int INSITU_MAX_VAL = 120;
        internal const int OSPL90_OFFSET = -6;

        //Known Limits
        internal const int MaximumAllowableValue_dBSPL = 140;
        /// <summary>
        /// Used with MaximumAllowableValue_dBSPL and the gain limits below as fixed bounds; only
        /// the maximum values are passed on, by the obsolete PredictNewFitting overload.
        /// </summary>
        internal const int MinimumAllowableValue_dBSPL = 0;
        internal const int MaximumAllowableMaxGain_dB = 100;
        internal const int MinimumAllowableMaxGain_dB = -65;
        internal const int MIN_GAIN_MAX_GAIN_RATIO = -30;
        /// <summary>
        /// Math.Max is not a constant expression, so this must be static readonly rather than
        /// const; it evaluates to -13.
        /// </summary>
        internal static readonly int COMF_MOL_RATIO = Math.Max(-13, -17);
        internal const int AUD_COMF_RATIO = -20;
        internal const int MIN_MINGAIN_MAXGAIN_RATIO = -48;
        internal const int MAX_MINGAIN_MAXGAIN_RATIO = 0;

        /// <summary>
        /// The minimum preferred separation in terms of level between levels representing comfortable speech and loud noises
        /// T4+ series only
        /// Not used in PRE_Bali and does not appear to have been used in Opus.
        /// </summary>
        internal const int MinComfortMolGap = 9;

        /// <summary>
        /// The maximum preferred separation in terms of level between levels representing comfortable speech and loud noises
        /// T4+ series only
        /// Not used in PRE_Bali and does not appear to have been used in Opus.
        /// </summary>
        internal const int MaxComfortMolGap = 17;

        /// <summary>
        /// The minimum preferred separation in terms of level between levels representing comfortable speech and soft speech
        /// T4+ series only
        /// </summary>
        public const int PreferredMinimumComfortSpeechGap = 3;

        /// <summary>
        /// Keyed by frequency in Hz from 125 to 6000. It is a mutable static field that is not
        /// read-only, so any change to it is seen by every user of the class.
        /// </summary>
        internal static Dictionary<int, int> LTASS65 = new Dictionary<int, int>
        {
            { 125, 55 }, { 250, 56 }, { 500, 58 }, { 750, 54 }, { 1000, 52 }, { 1500, 49 }, { 2000, 45 }, { 3000, 43 }, { 4000, 43 }, { 6000, 40 }
        };

        internal const int SpeechAverageToPeakOffset = 12;

        /// <summary>
        /// Private and mutable, but reachable only as a fresh copy through
        /// HearingLevelToSplOffsets, so callers cannot change these offsets. It covers 125 to 8000
        /// Hz, including the fractional values.
        /// </summary>
        private static Dictionary<int, double> HL_To_SPL_OFFSETS = new Dictionary<int, double>
        {
            { 125, 26 }, { 250, 18.7 }, { 500, 14.7 }, { 750, 13 }, { 1000, 11.2 }, { 1500, 11.4 }, { 2000, 16.3 }, { 3000, 17 }, { 4000, 15.2 }, { 6000, 20.2 }, { 8000, 19 }
        };

        /// <summary>
        /// Base level per frequency for GetPredictedInsitu, and the floor applied by
        /// FormatInsituLevels. Its keys span 125 to 8000 Hz. Looking up any other frequency through
        /// the indexer throws KeyNotFoundException, so every audiogram or in-situ key that reaches
        /// those methods must be one of these eleven.
        /// </summary>
        internal static readonly Dictionary<int, int> phon70 = new Dictionary<int, int>
        {
            { 125, 82 }, { 250, 77 }, { 500, 72 }, { 750, 70 }, { 1000, 70 }, { 1500, 74 }, { 2000, 70 }, { 3000, 67 }, { 4000, 68 }, { 6000, 74 }, { 8000, 81 }
        };

        /// <summary>
        /// The rounding step applied to the audiogram in PredictNewFitting. It matches the 5 dB
        /// spacing of the hearing-level rows in DSL_GAINS_dB.
        /// </summary>
        internal const int HearingThresholdStepSize = 5;

        /// <summary>
        /// Lower bound of the clamp applied before rounding in PredictNewFitting. It equals the
        /// lowest row key of DSL_GAINS_dB.
        /// </summary>
        public const int MinimumHearingLevel = -10;
        /// <summary>
        /// Upper bound of that clamp. It equals the highest row key of DSL_GAINS_dB, so a rounded
        /// threshold always lands on a row that exists.
        /// </summary>
        public const int MaximumHearingLevel = 140;

        /// <summary>
        /// A static dictionary of built in fitting tables, mapping hearing threshold (in 5dB steps) and frequency (in Hertz)
        /// to gain (in dB)
        /// </summary>
        internal static readonly TwoKeyDictionary<int, int, int> DSL_GAINS_dB = new TwoKeyDictionary<int, int, int>
        {
            //  { <hearing level>, { <frequency>, <gain> }
            {
                MinimumHearingLevel,
                new Dictionary<int, int>
                    { {125, -6}, {250, -6}, {500, -5}, {750, -3}, {1000, -3}, {1500, -3}, {2000, 4}, {3000, 8}, {4000, 6}, {6000, 0}, {8000, 0} }
            },
            {
                -5,
                new Dictionary<int, int>
                    { {125, -3}, {250, -3}, {500, -2}, {750, 0}, {1000, 0}, {1500, 1}, {2000, 8}, {3000, 12}, {4000, 10}, {6000, 4}, {8000, 4} }
            },
            {
                0,
                new Dictionary<int, int>
                    { {125, 0}, {250, 0}, {500, 2}, {750, 3}, {1000, 3}, {1500, 5}, {2000, 12}, {3000, 16}, {4000, 14}, {6000, 8}, {8000, 8} }
            },
            {
                5,
                new Dictionary<int, int>
                    { {125, 3}, {250, 3}, {500, 4}, {750, 5}, {1000, 5}, {1500, 8}, {2000, 15}, {3000, 18}, {4000, 17}, {6000, 11}, {8000, 11} }
            },
            {
                10,
                new Dictionary<int, int>
                    { {125, 5}, {250, 5}, {500, 6}, {750, 7}, {1000, 8}, {1500, 10}, {2000, 17}, {3000, 20}, {4000, 19}, {6000, 14}, {8000, 14} }
            },
            {
                15,
                new Dictionary<int, int>
                    { {125, 7}, {250, 7}, {500, 8}, {750, 10}, {1000, 10}, {1500, 13}, {2000, 19}, {3000, 23}, {4000, 21}, {6000, 17}, {8000, 17} }
            },
            {
                20,
                new Dictionary<int, int>
                    { {125, 9}, {250, 9}, {500, 11}, {750, 12}, {1000, 13}, {1500, 15}, {2000, 22}, {3000, 25}, {4000, 24}, {6000, 20}, {8000, 20} }
            },
            {
                25,
                new Dictionary<int, int>
                    { {125, 12}, {250, 12}, {500, 13}, {750, 14}, {1000, 15}, {1500, 18}, {2000, 24}, {3000, 28}, {4000, 27}, {6000, 23}, {8000, 23} }
            },
            {
                30,
                new Dictionary<int, int>
                    { {125, 14}, {250, 14}, {500, 15}, {750, 17}, {1000, 18}, {1500, 20}, {2000, 27}, {3000, 30}, {4000, 29}, {6000, 26}, {8000, 26} }
            },
            {
                35,
                new Dictionary<int, int>
                    { {125, 17}, {250, 17}, {500, 18}, {750, 19}, {1000, 21}, {1500, 23}, {2000, 30}, {3000, 33}, {4000, 32}, {6000, 29}, {8000, 29} }
            },
            {
                40,
                new Dictionary<int, int>
                    { {125, 20}, {250, 20}, {500, 20}, {750, 22}, {1000, 24}, {1500, 26}, {2000, 33}, {3000, 36}, {4000, 35}, {6000, 32}, {8000, 32} }
            },
            {
                45,
                new Dictionary<int, int>
                    { {125, 20}, {250, 20}, {500, 23}, {750, 25}, {1000, 27}, {1500, 29}, {2000, 36}, {3000, 39}, {4000, 38}, {6000, 36}, {8000, 36} }
            },
            {
                50,
                new Dictionary<int, int>
                    { {125, 20}, {250, 20}, {500, 26}, {750, 28}, {1000, 30}, {1500, 32}, {2000, 39}, {3000, 42}, {4000, 41}, {6000, 39}, {8000, 39} }
            },
            {
                55,
                new Dictionary<int, int>
                    { {125, 23}, {250, 23}, {500, 29}, {750, 31}, {1000, 33}, {1500, 35}, {2000, 42}, {3000, 45}, {4000, 45}, {6000, 43}, {8000, 43} }
            },
            {
                60,
                new Dictionary<int, int>
                    { {125, 26}, {250, 26}, {500, 32}, {750, 34}, {1000, 36}, {1500, 38}, {2000, 46}, {3000, 48}, {4000, 48}, {6000, 46}, {8000, 46} }
            },
            {
                65,
                new Dictionary<int, int>
                    { {125, 30}, {250, 30}, {500, 35}, {750, 37}, {1000, 40}, {1500, 42}, {2000, 49}, {3000, 52}, {4000, 51}, {6000, 50}, {8000, 50} }
            },
            {
                70,
                new Dictionary<int, int>
                    { {125, 33}, {250, 33}, {500, 38}, {750, 40}, {1000, 43}, {1500, 45}, {2000, 52}, {3000, 55}, {4000, 55}, {6000, 54}, {8000, 54} }
            },
            {
                75,
                new Dictionary<int, int>
                    { {125, 37}, {250, 37}, {500, 42}, {750, 43}, {1000, 46}, {1500, 48}, {2000, 56}, {3000, 59}, {4000, 58}, {6000, 58}, {8000, 58} }
            },
            {
                80,
                new Dictionary<int, int>
                    { {125, 40}, {250, 40}, {500, 45}, {750, 47}, {1000, 50}, {1500, 52}, {2000, 59}, {3000, 62}, {4000, 62}, {6000, 61}, {8000, 61} }
            },
            {
                85,
                new Dictionary<int, int>
                    { {125, 43}, {250, 43}, {500, 48}, {750, 50}, {1000, 53}, {1500, 55}, {2000, 63}, {3000, 66}, {4000, 65}, {6000, 65}, {8000, 65} }
            },
            {
                90,
                new Dictionary<int, int>
                    { {125, 47}, {250, 47}, {500, 52}, {750, 54}, {1000, 57}, {1500, 59}, {2000, 66}, {3000, 69}, {4000, 69}, {6000, 69}, {8000, 69} }
            },
            {
                95,
                new Dictionary<int, int>
                    { {125, 50}, {250, 50}, {500, 55}, {750, 57}, {1000, 60}, {1500, 62}, {2000, 70}, {3000, 73}, {4000, 73}, {6000, 73}, {8000, 73} }
            },
            {
                100,
                new Dictionary<int, int>
                    { {125, 54}, {250, 54}, {500, 59}, {750, 61}, {1000, 64}, {1500, 66}, {2000, 73}, {3000, 76}, {4000, 76}, {6000, 76}, {8000, 76} }
            },
            {
                105,
                new Dictionary<int, int>
                    { {125, 54}, {250, 54}, {500, 62}, {750, 64}, {1000, 68}, {1500, 70}, {2000, 77}, {3000, 80}, {4000, 80}, {6000, 80}, {8000, 80} }
            },
            {
                110,
                new Dictionary<int, int>
                    { {125, 57}, {250, 57}, {500, 66}, {750, 68}, {1000, 71}, {1500, 73}, {2000, 80}, {3000, 83}, {4000, 84}, {6000, 84}, {8000, 84} }
            },
            {
                115,
                new Dictionary<int, int>
                    { {125, 60}, {250, 60}, {500, 69}, {750, 71}, {1000, 75}, {1500, 77}, {2000, 84}, {3000, 87}, {4000, 88}, {6000, 88}, {8000, 88} }
            },
            {
                120,
                new Dictionary<int, int>
                    { {125, 64}, {250, 64}, {500, 73}, {750, 75}, {1000, 79}, {1500, 80}, {2000, 87}, {3000, 90}, {4000, 91}, {6000, 91}, {8000, 91} }
            },
            {
                125,
                new Dictionary<int, int>
                    { {125, 67}, {250, 67}, {500, 76}, {750, 78}, {1000, 82}, {1500, 84}, {2000, 91}, {3000, 94}, {4000, 95}, {6000, 95}, {8000, 95} }
            },
            {
                130,
                new Dictionary<int, int>
                    { {125, 71}, {250, 71}, {500, 80}, {750, 82}, {1000, 86}, {1500, 88}, {2000, 94}, {3000, 97}, {4000, 99}, {6000, 99}, {8000, 99} }
            },
            {
                135,
                new Dictionary<int, int>
                    { {125, 75}, {250, 75}, {500, 84}, {750, 86}, {1000, 90}, {1500, 92}, {2000, 98}, {3000, 101}, {4000, 103}, {6000, 103}, {8000, 103} }
            },
            {
                140,
                new Dictionary<int, int>
                    { { 125, 79 }, { 250, 79 }, { 500, 88 }, { 750, 90 }, { 1000, 94 }, { 1500, 96 }, { 2000, 102 }, { 3000, 105 }, { 4000, 107 }, {6000, 107}, {8000, 107} }
            }
        };

        /// <summary>
        /// A static dictionary of built in fitting reference tables, mapping level (in 5dB steps) and frequency (in Hertz) to output level (in dB)
        /// </summary> 
        internal static readonly TwoKeyDictionary<int, int, int> OSPL90_THIRD_OCTAVE = new TwoKeyDictionary<int, int, int>
        {
            //  { <level>, { <frequency>, <output level> }
            {
                -20,
                new Dictionary<int, int>
                    { {125, 99}, {250, 99}, {500, 96}, {750, 96}, {1000, 95}, {1500, 97}, {2000, 98}, {3000, 99}, {4000, 100}, {6000, 100}, {8000, 100} }
            },
            {
                -15,
                new Dictionary<int, int>
                    { {125, 99}, {250, 99}, {500, 96}, {750, 96}, {1000, 95}, {1500, 97}, {2000, 98}, {3000, 99}, {4000, 100}, {6000, 100}, {8000, 100} }
            },
            {
                MinimumHearingLevel,
                new Dictionary<int, int>
                    { {125, 99}, {250, 99}, {500, 96}, {750, 96}, {1000, 95}, {1500, 97}, {2000, 98}, {3000, 99}, {4000, 100}, {6000, 100}, {8000, 100} }
            },
            {
                -5,
                new Dictionary<int, int>
                    { {125, 99}, {250, 99}, {500, 96}, {750, 96}, {1000, 95}, {1500, 97}, {2000, 98}, {3000, 99}, {4000, 100}, {6000, 100}, {8000, 100} }
            },
            {
                0,
                new Dictionary<int, int>
                    { {125, 99}, {250, 99}, {500, 96}, {750, 96}, {1000, 95}, {1500, 97}, {2000, 98}, {3000, 99}, {4000, 100}, {6000, 100}, {8000, 100} }
            },
            {
                5,
                new Dictionary<int, int>
                    { {125, 100}, {250, 100}, {500, 97}, {750, 97}, {1000, 96}, {1500, 98}, {2000, 100}, {3000, 101}, {4000, 101}, {6000, 101}, {8000, 101} }
            },
            {
                10,
                new Dictionary<int, int>
                    { {125, 100}, {250, 100}, {500, 97}, {750, 98}, {1000, 98}, {1500, 100}, {2000, 101}, {3000, 102}, {4000, 102}, {6000, 102}, {8000, 102} }
            },
            {
                15,
                new Dictionary<int, int>
                    { {125, 101}, {250, 101}, {500, 98}, {750, 99}, {1000, 99}, {1500, 101}, {2000, 102}, {3000, 103}, {4000, 103}, {6000, 103}, {8000, 103} }
            },
            {
                20,
                new Dictionary<int, int>
                    { {125, 102}, {250, 102}, {500, 99}, {750, 100}, {1000, 101}, {1500, 103}, {2000, 104}, {3000, 104}, {4000, 104}, {6000, 104}, {8000, 104} }
            },
            {
                25,
                new Dictionary<int, int>
                    { {125, 104}, {250, 104}, {500, 101}, {750, 102}, {1000, 102}, {1500, 104}, {2000, 105}, {3000, 106}, {4000, 106}, {6000, 106}, {8000, 106} }
            },
            {
                30,
                new Dictionary<int, int>
                    { {125, 105}, {250, 105}, {500, 102}, {750, 103}, {1000, 104}, {1500, 106}, {2000, 107}, {3000, 107}, {4000, 107}, {6000, 107}, {8000, 107} }
            },
            {
                35,
                new Dictionary<int, int>
                    { {125, 106}, {250, 106}, {500, 103}, {750, 104}, {1000, 105}, {1500, 107}, {2000, 108}, {3000, 108}, {4000, 108}, {6000, 108}, {8000, 108} }
            },
            {
                40,
                new Dictionary<int, int>
                    { {125, 108}, {250, 108}, {500, 105}, {750, 106}, {1000, 107}, {1500, 108}, {2000, 109}, {3000, 109}, {4000, 109}, {6000, 109}, {8000, 109} }
            },
            {
                45,
                new Dictionary<int, int>
                    { {125, 109}, {250, 109}, {500, 106}, {750, 107}, {1000, 108}, {1500, 110}, {2000, 111}, {3000, 111}, {4000, 110}, {6000, 110}, {8000, 110} }
            },
            {
                50,
                new Dictionary<int, int>
                    { {125, 111}, {250, 111}, {500, 108}, {750, 109}, {1000, 110}, {1500, 111}, {2000, 112}, {3000, 112}, {4000, 112}, {6000, 112}, {8000, 112} }
            },
            {
                55,
                new Dictionary<int, int>
                    { {125, 112}, {250, 112}, {500, 109}, {750, 110}, {1000, 111}, {1500, 112}, {2000, 113}, {3000, 113}, {4000, 113}, {6000, 113}, {8000, 113} }
            },
            {
                60,
                new Dictionary<int, int>
                    { {125, 113}, {250, 113}, {500, 110}, {750, 112}, {1000, 113}, {1500, 114}, {2000, 115}, {3000, 115}, {4000, 114}, {6000, 114}, {8000, 114} }
            },
            {
                65,
                new Dictionary<int, int>
                    { {125, 117}, {250, 117}, {500, 114}, {750, 115}, {1000, 115}, {1500, 116}, {2000, 117}, {3000, 117}, {4000, 117}, {6000, 117}, {8000, 117} }
            },
            {
                70,
                new Dictionary<int, int>
                    { {125, 120}, {250, 120}, {500, 117}, {750, 118}, {1000, 118}, {1500, 119}, {2000, 120}, {3000, 120}, {4000, 119}, {6000, 119}, {8000, 119} }
            },
            {
                75,
                new Dictionary<int, int>
                    { {125, 123}, {250, 123}, {500, 120}, {750, 121}, {1000, 121}, {1500, 122}, {2000, 122}, {3000, 122}, {4000, 122}, {6000, 122}, {8000, 122} }
            },
            {
                80,
                new Dictionary<int, int>
                    { {125, 127}, {250, 127}, {500, 124}, {750, 124}, {1000, 123}, {1500, 124}, {2000, 125}, {3000, 125}, {4000, 124}, {6000, 124}, {8000, 124} }
            },
            {
                85,
                new Dictionary<int, int>
                    { {125, 130}, {250, 130}, {500, 127}, {750, 127}, {1000, 126}, {1500, 127}, {2000, 128}, {3000, 128}, {4000, 127}, {6000, 127}, {8000, 127} }
            },
            {
                90,
                new Dictionary<int, int>
                    { {125, 134}, {250, 134}, {500, 131}, {750, 130}, {1000, 128}, {1500, 129}, {2000, 130}, {3000, 130}, {4000, 129}, {6000, 129}, {8000, 129} }
            },
            {
                95,
                new Dictionary<int, int>
                    { {125, 137}, {250, 137}, {500, 134}, {750, 133}, {1000, 131}, {1500, 132}, {2000, 133}, {3000, 133}, {4000, 132}, {6000, 132}, {8000, 132} }
            },
            {
                100,
                new Dictionary<int, int>
                    { {125, 140}, {250, 140}, {500, 137}, {750, 136}, {1000, 134}, {1500, 135}, {2000, 135}, {3000, 135}, {4000, 135}, {6000, 135}, {8000, 135} }
            },
            {
                105,
                new Dictionary<int, int>
                    { {125, 144}, {250, 144}, {500, 141}, {750, 139}, {1000, 136}, {1500, 137}, {2000, 138}, {3000, 138}, {4000, 137}, {6000, 137}, {8000, 137} }
            },
            {
                110,
                new Dictionary<int, int>
                    { {125, 147}, {250, 147}, {500, 144}, {750, 142}, {1000, 139}, {1500, 140}, {2000, 141}, {3000, 141}, {4000, 140}, {6000, 140}, {8000, 140} }
            },
            {
                115,
                new Dictionary<int, int>
                    { {125, 150}, {250, 150}, {500, 147}, {750, 145}, {1000, 142}, {1500, 143}, {2000, 143}, {3000, 143}, {4000, 142}, {6000, 142}, {8000, 142} }
            },
            {
                120,
                new Dictionary<int, int>
                    { {125, 154}, {250, 154}, {500, 151}, {750, 148}, {1000, 144}, {1500, 145}, {2000, 146}, {3000, 146}, {4000, 145}, {6000, 145}, {8000, 145} }
            },
            {
                125,
                new Dictionary<int, int>
                    { {125, 154}, {250, 154}, {500, 151}, {750, 148}, {1000, 144}, {1500, 145}, {2000, 146}, {3000, 146}, {4000, 145}, {6000, 145}, {8000, 145} }
            },
            {
                130,
                new Dictionary<int, int>
                    { {125, 154}, {250, 154}, {500, 151}, {750, 148}, {1000, 144}, {1500, 145}, {2000, 146}, {3000, 146}, {4000, 145}, {6000, 145}, {8000, 145} }
            },
            {
                135,
                new Dictionary<int, int>
                    { {125, 154}, {250, 154}, {500, 151}, {750, 148}, {1000, 144}, {1500, 145}, {2000, 146}, {3000, 146}, {4000, 145}, {6000, 145}, {8000, 145} }
            },
            {
                140,
                new Dictionary<int, int>
                    { {125, 154}, {250, 154}, {500, 151}, {750, 148}, {1000, 144}, {1500, 145}, {2000, 146}, {3000, 146}, {4000, 145}, {6000, 145}, {8000, 145} }
            }
        };

        /// <summary>
        /// A two key dictionary consisting of Critical Band Centre Frequencies and bin frequencies, and describing the level offset (in dB) of a noise signal at the indicated
        /// critical band centre frequency to the same level at the reference bin frequency.
        /// </summary>
        internal static readonly TwoKeyDictionary<double, int, double> CriticalBandToFixedWidthBinOffsets = new TwoKeyDictionary<double, int, double>
        {
            { 62.5, new Dictionary<int, double> { { 125, -5.0 }, { 250, -5 }, { 500, -5.0 }, { 750, -7.5 }, { 1000, -10.0 }, { 1500, -12.5 }, { 2000, -15.0 }, { 3000, -17.5 }, { 4000, -20.0 }, { 6000, -22.5 }, { 8000, -25.0 } } },
            { 125, new Dictionary<int, double> { { 125, 0.0 }, { 250, 0 }, { 500, 0.0 }, { 750, -2.5 }, { 1000, -5.0 }, { 1500, -7.5 }, { 2000, -10.0 }, { 3000, -12.5 }, { 4000, -15.0 }, { 6000, -17.5 }, { 8000, -20.0 } } },
            { 250, new Dictionary<int, double> { { 125, 5.0 }, { 250, 5 }, { 500, 5.0 }, { 750, 2.5 }, { 1000, 0.0 }, { 1500, -2.5 }, { 2000, -5.0 }, { 3000, -7.5 }, { 4000, -10.0 }, { 6000, -12.5 }, { 8000, -15.0 } } },
            { 500, new Dictionary<int, double> { { 125, 10.0 }, { 250, 10 }, { 500, 10.0 }, { 750, 7.5 }, { 1000, 5.0 }, { 1500, 2.5 }, { 2000, 0.0 }, { 3000, -2.5 }, { 4000, -5.0 }, { 6000, -7.5 }, { 8000, -10.0 } } }
        };

        internal const int REF_BIN_WIDTH_Hz = 250;

        /// <summary>
        /// Starting value per frequency for the linear model in GetPredictedAudiogram. Every
        /// frequency in every coefficient row must appear here, or the += there throws
        /// KeyNotFoundException. It starts at 250 Hz, so the predicted audiogram has no 125 Hz
        /// entry.
        /// </summary>
        internal static readonly Dictionary<int, double> sptAudiogramConstants = new Dictionary<int, double>
        {
            { 250, 40.81608949 }, { 500, 48.32601753 }, { 750, 55.04308411 }, { 1000, 59.24280594 }, { 1500, 62.24304703 }, { 2000, 64.2727059 }, { 3000, 61.72446755 }, { 4000, 64.58409496 }, { 6000, 72.08464341 }, { 8000, 77.62141134 }
        };

        /// <summary>
        /// For each test feature, a coefficient per frequency. GetPredictedAudiogram adds feature
        /// value times coefficient onto sptAudiogramConstants. Intercept is handled like every
        /// other feature, so its contribution is GetValue(Intercept) times its coefficient.
        /// </summary>
        internal static readonly Dictionary<SpeechPerceptionTest.Feature, Dictionary<int, double>> sptAudiogramCoefficients = new Dictionary<SpeechPerceptionTest.Feature, Dictionary<int, double>>
        {
            {
                SpeechPerceptionTest.Feature.LTASS65_ASL, new Dictionary<int, double>
                {
                    { 250, -5.015561233 }, { 500, -7.407722621 }, { 750, -9.261292523 }, { 1000, -9.873951076 }, { 1500, -10.93218192 }, { 2000, -10.50313249 }, { 3000, -8.554150521 }, { 4000, -5.824022334 }, { 6000, -3.039427715 }, { 8000, -0.515183383 }
                }
            },
            {
                SpeechPerceptionTest.Feature.ASL_4meter, new Dictionary<int, double>
                {
                    { 250, -1.441384244 }, { 500, -2.142273517 }, { 750, -2.580259587 }, { 1000, -1.548489683 }, { 1500, -0.302666639 }, { 2000, 2.746939897 }, { 3000, 4.883437683 }, { 4000, 5.851685871 }, { 6000, 6.419010122 }, { 8000, 6.698341323 }
                }
            },
            {
                SpeechPerceptionTest.Feature.Residual_4Talk, new Dictionary<int, double>
                {
                    { 250, 2.238159262 }, { 500, 3.941072362 }, { 750, 6.70377003 }, { 1000, 5.88451767 }, { 1500, 4.898136202 }, { 2000, -0.245209429 }, { 3000, -12.44895063 }, { 4000, -21.13881574 }, { 6000, -33.14591277 }, { 8000, -42.31777222 }
                }
            },
            {
                SpeechPerceptionTest.Feature.VowelSpecies_4Talk, new Dictionary<int, double>
                {
                    { 250, -0.152010669 }, { 500, -1.015511837 }, { 750, -2.05102771 }, { 1000, -1.795129938 }, { 1500, -2.265507162 }, { 2000, 0.364588098 }, { 3000, 3.458172099 }, { 4000, 4.734785623 }, { 6000, 6.062718101 }, { 8000, 5.999280102 }
                }
            },
            {
                SpeechPerceptionTest.Feature.MaxPhonDiff, new Dictionary<int, double>
                {
                    { 250, -1.725650729 }, { 500, 0.258273853 }, { 750, 3.056894966 }, { 1000, 3.912426628 }, { 1500, 9.762409773 }, { 2000, 8.012214307 }, { 3000, 3.885763675 }, { 4000, 0.462024517 }, { 6000, -6.887590853 }, { 8000, -8.468715786 }
                }
            },
            {
                SpeechPerceptionTest.Feature.NoiseAdapt_4Talk, new Dictionary<int, double>
                {
                    { 250, -0.824747316 }, { 500, 0.880707042 }, { 750, 0.646640565 }, { 1000, 0.438815662 }, { 1500, -1.816433084 }, { 2000, -6.871940159 }, { 3000, -11.40616667 }, { 4000, -9.881812805 }, { 6000, -6.524422272 }, { 8000, -1.064124671 }
                }
            },
            {
                SpeechPerceptionTest.Feature.SunnyDay_4Talk, new Dictionary<int, double>
                {
                    { 250, 6.489241785 }, { 500, 5.699301874 }, { 750, 2.878376918 }, { 1000, -0.617998055 }, { 1500, -6.422386356 }, { 2000, -7.309602659 }, { 3000, -1.317294941 }, { 4000, 0.531606126 }, { 6000, 2.20999121 }, { 8000, 0.409859646 }
                }
            },
            {
                SpeechPerceptionTest.Feature.LTASS65_ASL_7, new Dictionary<int, double>
                {
                    { 250, -6.715027666 }, { 500, -8.652282628 }, { 750, -9.383329778 }, { 1000, -9.431409234 }, { 1500, -8.533126206 }, { 2000, -6.764282033 }, { 3000, -3.431111289 }, { 4000, -2.076323844 }, { 6000, -0.538321827 }, { 8000, 0.669435685 }
                }
            },
            {
                SpeechPerceptionTest.Feature.Commute_4Talk, new Dictionary<int, double>
                {
                    { 250, -14.21436477 }, { 500, -15.34500298 }, { 750, -12.77125723 }, { 1000, -10.27702931 }, { 1500, -3.153342719 }, { 2000, 3.791021244 }, { 3000, 11.35821584 }, { 4000, 9.293001409 }, { 6000, 8.918424747 }, { 8000, 7.437821306 }
                }
            },
            {
                SpeechPerceptionTest.Feature.BG_Noise_4Talk, new Dictionary<int, double>
                {
                    { 250, -0.107769184 }, { 500, -0.569124822 }, { 750, -2.348406141 }, { 1000, -3.899512937 }, { 1500, -10.21607853 }, { 2000, -14.39297098 }, { 3000, -18.32893298 }, { 4000, -17.4121843 }, { 6000, -14.3237076 }, { 8000, -12.56850182 }
                }
            },
            {
                SpeechPerceptionTest.Feature.BG_Speech_4Talk, new Dictionary<int, double>
                {
                    { 250, -0.612124274 }, { 500, -1.244039444 }, { 750, -2.906868733 }, { 1000, -4.353824133 }, { 1500, -9.797573619 }, { 2000, -13.42391502 }, { 3000, -16.72262079 }, { 4000, -15.82533605 }, { 6000, -13.24629604 }, { 8000, -11.70237282 }
                }
            },
            {
                SpeechPerceptionTest.Feature.Gothenburg_7Talk, new Dictionary<int, double>
                {
                    { 250, 4.277170321 }, { 500, 3.511320677 }, { 750, 0.843835667 }, { 1000, -2.174398231 }, { 1500, -7.879809594 }, { 2000, -8.952024151 }, { 3000, -3.606174416 }, { 4000, -1.429815065 }, { 6000, 1.605720626 }, { 8000, 1.238634611 }
                }
            },
            {
                SpeechPerceptionTest.Feature.Intercept, new Dictionary<int, double>
                {
                    { 250, -10.96851449 }, { 500, -14.79506875 }, { 750, -14.95873114 }, { 1000, -13.91776812 }, { 1500, -2.2104206 }, { 2000, 4.215619665 }, { 3000, 13.74948747 }, { 4000, 17.46431413 }, { 6000, 14.30092642 }, { 8000, 16.81152183 }
                }
            }
        };

        #endregion

        /// <summary>
        /// Backing store, filled once in the constructor with one point per frequency. Keys,
        /// Values, the enumerator and CopyTo all read it directly, and the indexer setter replaces
        /// values in place.
        /// </summary>
        private Dictionary<int, IFittingPoint> fittingDictionary;

        /// <summary>
        /// Shared by every call to GetPredictedInsitu; Clamp keeps results within 50 to 120.
        /// </summary>
        private static readonly Range<double> InsituValidRange = new Range<double>(INSITU_MIN_VAL, INSITU_MAX_VAL);

        /// <summary>
        /// The ten fitting frequencies in ascending order, with 4000 before 6000. The constructor
        /// requires exactly this key set, and GetFittingPoints depends on this order for its 6 kHz
        /// fallback.
        /// </summary>
        public static ReadOnlyCollection<int> FittingFrequencies { get; } = new ReadOnlyCollection<int>(new[] { 125, 250, 500, 750, 1000, 1500, 2000, 3000, 4000, 6000 });
        /// <summary>
        /// FittingFrequencies plus 8000 Hz. PredictNewFitting uses it as the target keys when it
        /// interpolates a predicted or default audiogram.
        /// </summary>
        public static ReadOnlyCollection<int> AudiologyFrequencies { get; } = new ReadOnlyCollection<int>(new[] { 125, 250, 500, 750, 1000, 1500, 2000, 3000, 4000, 6000, 8000 });

        public static ReadOnlyCollection<int> AudiogramTypicalFrequencies { get; } = new ReadOnlyCollection<int>(new[] { 250, 500, 750, 1000, 1500, 2000, 3000, 4000, 6000 });

        /// <summary>
        /// Returns a new copy on every call, so a caller that changes the result leaves
        /// AUDIOGRAM_DEFAULT untouched.
        /// </summary>
        public static Dictionary<int, int> DefaultAudiogram => new Dictionary<int, int>(AUDIOGRAM_DEFAULT);

        /// <summary>
        /// Filters FittingFrequencies to 1000, 1500, 2000, 3000 and 4000. It is lazy and
        /// re-evaluated each time it is enumerated.
        /// </summary>
        internal static IEnumerable<int> LowPowerInsituFrequencies => FittingFrequencies.Where(f => f >= 1000 && f <= 4000);
        /// <summary>
        /// Puts 500 ahead of the low-power set, giving 500, 1000, 1500, 2000, 3000, 4000.
        /// </summary>
        internal static IEnumerable<int> HighPowerInsituFrequencies => new[] { 500 }.Concat(LowPowerInsituFrequencies);

        /// <summary>
        /// A copy, like DefaultAudiogram, so the private offset table cannot be changed through it.
        /// </summary>
        public static Dictionary<int, double> HearingLevelToSplOffsets => new Dictionary<int, double>(HL_To_SPL_OFFSETS);

        /// <summary>
        /// Another copy, guarding the internal phon70 table from callers.
        /// </summary>
        public static Dictionary<int, int> Phon70 => new Dictionary<int, int>(phon70);

        /// <summary>
        /// Creates an instance of Fitting using the specified points enumerable
        /// </summary>
        /// <param name="points">An enumerable of fitting points</param>
        /// <exception cref="ArgumentException">Thrown if *any* of the frequencies defined in <see cref="FittingFrequencies"/> are missing in the points enumerable</exception>
        /// <param name="fittingPurpose"></param>
        public Fitting(IEnumerable<IFittingPoint> points, ProgramCode fittingPurpose)
        {
            // Checked before ToDictionary, which would otherwise fail on the null enumerable with
            // a less direct exception.
            if (points == null)
            {
                throw new ArgumentNullException(nameof(points));
            }

            if (fittingPurpose == ProgramCode.Unknown)
            {
                throw new ArgumentException("Fitting purpose must not be \"Unknown\"");
            }

            // ToDictionary throws ArgumentException if two points share a frequency. It enumerates
            // the points exactly once, which matters when they come lazily from GetFittingPoints.
            this.fittingDictionary = points.ToDictionary(p => p.Frequency, p => p);
            // Union minus intersection is the symmetric difference. A fitting frequency with no
            // point throws, and so does a point at any other frequency: ten valid points plus one
            // at 8000 leaves 8000 in the difference and throws.
            if ((FittingFrequencies.Union(this.fittingDictionary.Keys)).Except(FittingFrequencies.Intersect(this.fittingDictionary.Keys)).Any())
            {
                throw new ArgumentException("The points enumerable did not contain data at all necessary frequencies");
            }

            // Set only here; the private setter is not used anywhere else in this class.
            this.FittingPurpose = fittingPurpose;

            // These views are built only after the dictionary has been filled and checked. Each
            // one wraps this instance with a selector that reads one field from each point.
            this.AudibilityTargets = new ProjectionDictionary<int, IFittingPoint, int>(this, p => p.AudibilityTarget);
            this.ComfortTargets = new ProjectionDictionary<int, IFittingPoint, int>(this, p => p.ComfortTarget);
            this.MaxGains = new ProjectionDictionary<int, IFittingPoint, int>(this, p => p.MaximumGain);
            this.MinGains = new ProjectionDictionary<int, IFittingPoint, int>(this, p => p.MinimumGain);
            this.MaxOutputLimits = new ProjectionDictionary<int, IFittingPoint, int>(this, p => p.MaximumOutputLimit);
        }

        public ProgramCode FittingPurpose { get; private set; }

        #region IDictionary<int, IFittingPoint> interface implementation

        /// <summary>
        /// Adding would break the rule that the keys are exactly FittingFrequencies, so this
        /// throws. The indexer setter is the only way to write.
        /// </summary>
        void IDictionary<int, IFittingPoint>.Add(int key, IFittingPoint value)
        {
            throw new NotSupportedException("Collection is immutable");
        }

        /// <summary>
        /// Keys is an ICollection&lt;int&gt;, so this call uses the key collection's own Contains
        /// rather than a LINQ scan.
        /// </summary>
        public bool ContainsKey(int key)
        {
            return this.Keys.Contains(key);
        }

        /// <summary>
        /// Returns the backing dictionary's key collection rather than a copy; that collection is
        /// read-only to callers.
        /// </summary>
        public ICollection<int> Keys
        {
            get
            {
                return this.fittingDictionary.Keys;
            }
        }

        IEnumerable<int> IReadOnlyDictionary<int, IFittingPoint>.Keys
        {
            get
            {
                return this.Keys;
            }
        }

        /// <summary>
        /// Throws for the same reason Add does: removing a key would leave a fitting frequency
        /// without a point.
        /// </summary>
        bool IDictionary<int, IFittingPoint>.Remove(int key)
        {
            throw new NotSupportedException("Collection is immutable");
        }

        /// <summary>
        /// Passes straight to the backing dictionary, so a missing key yields false and a null
        /// value rather than an exception.
        /// </summary>
        public bool TryGetValue(int key, out IFittingPoint value)
        {
            return this.fittingDictionary.TryGetValue(key, out value);
        }

        /// <summary>
        /// The backing dictionary's value collection, which reflects replacements made through the
        /// indexer.
        /// </summary>
        public ICollection<IFittingPoint> Values
        {
            get
            {
                return this.fittingDictionary.Values;
            }
        }

        IEnumerable<IFittingPoint> IReadOnlyDictionary<int, IFittingPoint>.Values
        {
            get
            {
                return this.Values;
            }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for any frequency outside the fixed key set. The
        /// setter only ever replaces an existing entry, because its checks reject any key that is
        /// not a fitting frequency.
        /// </summary>
        public IFittingPoint this[int key]
        {
            get
            {
                return this.fittingDictionary[key];
            }
            set
            {
                // Checked first, because the next check reads value.Frequency.
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                // Keeps each key equal to its point's Frequency, which the constructor also
                // guarantees through ToDictionary.
                if (value.Frequency != key)
                {
                    throw new ArgumentException("Key did not match the frequency of the supplied point");
                }

                // Because the key must be a fitting frequency and all ten are present from
                // construction, this assignment never grows the dictionary.
                if (!FittingFrequencies.Contains(value.Frequency))
                {
                    throw new ArgumentException("Supplied point has a frequency which is not a standard audiological frequency");
                }

                // Replaces the stored point. The projection views read through this instance, so
                // later reads through them use the stored points.
                this.fittingDictionary[key] = value;
            }
        }

        /// <summary>
        /// Adding a pair is rejected just as the keyed Add is.
        /// </summary>
        void ICollection<KeyValuePair<int, IFittingPoint>>.Add(KeyValuePair<int, IFittingPoint> item)
        {
            throw new NotSupportedException("Collection is immutable");
        }

        /// <summary>
        /// Clearing would remove every required frequency, so it throws.
        /// </summary>
        void ICollection<KeyValuePair<int, IFittingPoint>>.Clear()
        {
            throw new NotSupportedException("Collection is immutable");
        }

        /// <summary>
        /// Throws NotSupportedException rather than searching, so callers must use TryGetValue to
        /// test for a pair.
        /// </summary>
        bool ICollection<KeyValuePair<int, IFittingPoint>>.Contains(KeyValuePair<int, IFittingPoint> item)
        {
            throw new NotSupportedException("Collection is immutable");
        }

        /// <summary>
        /// Dictionary implements CopyTo only explicitly, so the cast to the interface is needed to
        /// reach it.
        /// </summary>
        void ICollection<KeyValuePair<int, IFittingPoint>>.CopyTo(KeyValuePair<int, IFittingPoint>[] array, int arrayIndex)
        {
            ((IDictionary<int, IFittingPoint>)this.fittingDictionary).CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Once construction succeeds this is always ten, the number of fitting frequencies.
        /// </summary>
        public int Count
        {
            get
            {
                return this.Keys.Count;
            }
        }

        /// <summary>
        /// Reports false. Writes through the indexer and SetPoint succeed, while Add, Remove and
        /// Clear throw.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Throws like the other removal paths.
        /// </summary>
        bool ICollection<KeyValuePair<int, IFittingPoint>>.Remove(KeyValuePair<int, IFittingPoint> item)
        {
            throw new NotSupportedException("Collection is immutable");
        }

        /// <summary>
        /// Returns the struct enumerator of the backing dictionary. The two interface versions
        /// below box it.
        /// </summary>
        protected Dictionary<int, IFittingPoint>.Enumerator GetEnumerator()
        {
            return fittingDictionary.GetEnumerator();
        }

        IEnumerator<KeyValuePair<int, IFittingPoint>> IEnumerable<KeyValuePair<int, IFittingPoint>>.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Set once in the constructor as projections selecting MinimumGain from each point.
        /// </summary>
        public IReadOnlyDictionary<int, int> MinGains { get; }

        /// <summary>
        /// Projection selecting MaximumGain from each point.
        /// </summary>
        public IReadOnlyDictionary<int, int> MaxGains { get; }

        /// <summary>
        /// Projection selecting AudibilityTarget from each point.
        /// </summary>
        public IReadOnlyDictionary<int, int> AudibilityTargets { get; }

        /// <summary>
        /// Projection selecting ComfortTarget from each point.
        /// </summary>
        public IReadOnlyDictionary<int, int> ComfortTargets { get; }

        /// <summary>
        /// Projection selecting MaximumOutputLimit from each point.
        /// </summary>
        public IReadOnlyDictionary<int, int> MaxOutputLimits { get; }

        /// <summary>
        /// Replaces the point at the value's own frequency, so the caller does not have to pass the
        /// key separately.
        /// </summary>
        public void SetPoint(IFittingPoint value)
        {
            // Needed here because value.Frequency is read to form the key before the indexer's own
            // null check runs.
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Goes through the indexer, so a frequency that is not a fitting frequency throws.
            this[value.Frequency] = value;
        }

        #region Insitu methods

        /// <summary>
        /// Chains two steps: the test gives a predicted audiogram, and that audiogram gives
        /// predicted in-situ levels without rounding.
        /// </summary>
        internal static IDictionaryWhichIsReadOnly<int, double> PredictFloatingPointInsituFromSpt(SpeechPerceptionTest spt)
        {
            return PredictFloatingPointInsituFromAudiogram(GetPredictedAudiogram(spt));
        }

        /// <summary>
        /// Predicts an audiogram with a linear model: for each frequency, the constant plus the sum
        /// over all features of GetValue(feature) times that frequency's coefficient. For example,
        /// if GetValue returned 1 for Intercept and 0 for every other feature, 250 Hz would give
        /// 40.816 - 10.969 = 29.848, which rounds to 30.
        /// </summary>
        public static Dictionary<int, int> GetPredictedAudiogram(SpeechPerceptionTest perceptionModel)
        {
            // An unreliable test returns the nine-frequency default instead. That default lacks
            // 8000 Hz, while the model's own result covers 250 to 8000.
            if (!perceptionModel.IsReliableForFitting)
            {
                return DefaultAudiogram;
            }

            // Copies the constants so the shared table is not changed by the accumulation.
            var audiogram = new Dictionary<int, double>(sptAudiogramConstants);
            foreach (var testCoefficient in sptAudiogramCoefficients)
            {
                foreach (var frequencyCoefficient in testCoefficient.Value)
                {
                    var frequency = frequencyCoefficient.Key;
                    var feature = testCoefficient.Key;

                    // Each feature adds onto the running value for each frequency, so a frequency
                    // missing from the constants would throw here.
                    audiogram[frequency] += perceptionModel.GetValue(feature) * frequencyCoefficient.Value;
                }
            }

            // Rounds half away from zero, so 42.5 becomes 43 and -2.5 becomes -3, before narrowing
            // to int.
            return audiogram.ToDictionary(kv => kv.Key, kv => (int)Math.Round(kv.Value, MidpointRounding.AwayFromZero));
        }

        public static IDictionaryWhichIsReadOnly<int, int> PredictInsituFromSpt(SpeechPerceptionTest spt)
        {
            // Math.Round here uses the default to-even rounding, so 72.5 becomes 72. This differs
            // from the away-from-zero rounding in GetPredictedAudiogram.
            return new ProjectionDictionary<int, double, int>(PredictFloatingPointInsituFromSpt(spt), v => (int)Math.Round(v));
        }

        /// <summary>
        /// Predicts an in-situ threshold from the hearing loss threshold and frequency.
        /// </summary>
        /// <param name="freq">Frequency, in Hertz.</param>
        /// <param name="threshold">Hearing threshold, in dB HL.</param>
        /// <returns>Predicted in-situ level, in dB SPL.</returns>
        internal static double GetPredictedInsitu(int freq, int threshold)
        {
            // Previous to Opus, the trend for predicted sliders would exhibit
            // a discontinuity when the hearing threshold exceeds 60 dB, on the
            // whole frequency range (from 125 Hz to 6 kHz). This may be in
            // order to cover for noticeable loudness discomfort taking place
            // above those levels... or maybe a quick and dirty fix for
            // something that should (they thought) seldom happen.

            // The original 2-coefficient formula is restored as that of smaller
            // hearing levels; the extended version is applied to the larger
            // hearing threshold values.

            if (threshold <= 60)
            {
                // Below 60 dB the level rises by 0.3 per dB. At 1000 Hz, where phon70 is 70, a 40
                // dB threshold gives 70 + 12 = 82. At exactly 60 this gives about 88.
                return InsituValidRange.Clamp(phon70[freq] + 0.3f * threshold);
            }

            // Above 60 dB the slope is 0.65, offset by 18, which meets the lower branch at 60. At
            // 1000 Hz, 61 dB gives 88.65 and 100 dB gives 70 + 26 + 18 = 114.
            return InsituValidRange.Clamp(phon70[freq] + 0.65f * (threshold - 60) + 18f);
        }

        /// <summary>
        /// Builds in-situ predictions over the audiogram's keys, so every key must be present in
        /// phon70 or the lookup in GetPredictedInsitu throws.
        /// </summary>
        internal static IDictionaryWhichIsReadOnly<int, double> PredictFloatingPointInsituFromAudiogram(IReadOnlyDictionary<int, int> airAudiogram)
        {
            IReadOnlyDictionary<int, int> interpolatedAudiogram;

            // An audiogram that already holds all ten fitting frequencies is used as it is, so any
            // extra keys such as 8000 carry through to the result.
            if (!FittingFrequencies.Except(airAudiogram.Keys).Any())
            {
                interpolatedAudiogram = airAudiogram;
            }
            else if (CanPredictInsituFromAudiogram(airAudiogram))
            {
                // A partial audiogram that CanInterpolateDictionary accepts is interpolated onto
                // exactly the ten fitting frequencies.
                interpolatedAudiogram = InterpolatedDictionary.FromReadOnlyDictionary(airAudiogram, FittingFrequencies);
            }
            else
            {
                // Reached only when some fitting frequency is missing and the audiogram cannot be
                // interpolated.
                throw new ArgumentException("Audiogram must contain more than one single point", nameof(airAudiogram));
            }

            // The selector takes both key and value, so each entry becomes
            // GetPredictedInsitu(frequency, threshold).
            return new ProjectionDictionary<int, int, double>(interpolatedAudiogram, GetPredictedInsitu);
        }

        public static IDictionaryWhichIsReadOnly<int, int> PredictInsituFromAudiogram(IReadOnlyDictionary<int, int> airAudiogram)
        {
            // The same to-even rounding as PredictInsituFromSpt, applied to the audiogram-based
            // prediction.
            return new ProjectionDictionary<int, double, int>(PredictFloatingPointInsituFromAudiogram(airAudiogram), v => (int)Math.Round(v));
        }

        /// <summary>
        /// Interpolates the supplied insitu levels onto the insitu frequencies of the aid type,
        /// raising each level to at least the 70 phon level of its frequency.
        /// </summary>
        public static IDictionaryWhichIsReadOnly<int, int> FormatInsituLevels(IDictionary<int, int> insitus, bool isPowerAid)
        {
            // Rejects input that InterpolatedDictionary cannot work from, before any interpolation
            // is attempted.
            if (!CanFormatInsituDictionary(insitus))
            {
                throw new ArgumentException("More than one insitu level must be specified", nameof(insitus));
            }

            // Power aids get levels at 500 to 4000 Hz, others at 1000 to 4000 Hz. Each level is
            // raised to at least phon70 for its frequency; for example, 65 at 1000 Hz becomes 70.
            return new ProjectionDictionary<int, int, int>(
                new InterpolatedDictionary(insitus, (isPowerAid)?HighPowerInsituFrequencies:LowPowerInsituFrequencies),
                (f, x) => Math.Max(x, phon70[f]));
        }
        #endregion

        /// <summary>
        /// Both overloads delegate to the same check. A Dictionary&lt;int, int&gt; argument
        /// converts to both parameter types, so such a call needs a cast to choose one.
        /// </summary>
        public static bool CanPredictInsituFromAudiogram(IReadOnlyDictionary<int, int> audiogram)
        {
            return InterpolatedDictionary.CanInterpolateDictionary(audiogram);
        }

        /// <summary>
        /// Overload for callers that hold an IDictionary rather than an IReadOnlyDictionary.
        /// </summary>
        public static bool CanPredictInsituFromAudiogram(IDictionary<int, int> audiogram)
        {
            return InterpolatedDictionary.CanInterpolateDictionary(audiogram);
        }

        /// <summary>
        /// Same check as CanPredictInsituFromAudiogram, applied to measured in-situ levels before
        /// FormatInsituLevels.
        /// </summary>
        public static bool CanFormatInsituDictionary(IDictionary<int, int> insitu)
        {
            return InterpolatedDictionary.CanInterpolateDictionary(insitu);
        }

        [Obsolete("Full Opus support requires the use of PredictNewFitting(FittingValidationContext, SpeechPerceptionTest, IDictionary<int, int>)")]
        public static IFitting PredictNewFitting(IDictionary<int, int> hearingThresholdLevels, SpeechPerceptionTest spt, IDictionary<int, int> insituSliderLevels, bool isHighPowerModel)
        {
            // Builds a validation context from the fixed output and gain maxima. A null threshold
            // dictionary becomes an empty one, then the call goes to the main overload.
            return PredictNewFitting(new FittingValidationContext(MaximumAllowableValue_dBSPL, MaximumAllowableMaxGain_dB, hearingThresholdLevels ?? new Dictionary<int, int>(), isHighPowerModel), spt, insituSliderLevels);
        }

        /// <summary>
        /// Kept for callers that still pass the high-power flag separately; it only checks that the
        /// flag agrees with the context.
        /// </summary>
        [Obsolete("The useHighPowerFittingRules parameter is ambiguous with FittingValidationContext.IsHighPowerModel. Use PredictNewFitting(FittingValidationContext, SpeechPerceptionTest, IDictionary<int, int>)")]
        public static IFitting PredictNewFitting(FittingValidationContext validationContext, SpeechPerceptionTest spt, IDictionary<int, int> insituComfortLevels, bool useHighPowerFittingRules)
        {
            if (validationContext == null)
            {
                throw new ArgumentNullException(nameof(validationContext));
            }

            // A mismatch throws rather than letting one of the two values silently win.
            if (validationContext.IsHighPowerModel != useHighPowerFittingRules)
            {
                throw new ArgumentException("The validation context IsHighPowerModel value does not agree with that of the useHighPowerFittingRules parameter");
            }

            return PredictNewFitting(validationContext, spt, insituComfortLevels);
        }

        /// <summary>
        /// The main prediction path. The fitting points it builds are enumerated inside the Fitting
        /// constructor, so any error raised while predicting a point surfaces from that constructor
        /// call.
        /// </summary>
        public static IFitting PredictNewFitting(FittingValidationContext validationContext, SpeechPerceptionTest spt, IDictionary<int, int> insituComfortLevels)
        {
            if (validationContext == null)
            {
                throw new ArgumentNullException(nameof(validationContext));
            }

            // The -10 to 140 dB clamp bounds, matching the row range of DSL_GAINS_dB.
            var bounds = Range.Create(MinimumHearingLevel, MaximumHearingLevel);

            // The context's EffectiveAudiogram wins when set. Otherwise a reliable test gives a
            // predicted audiogram, and an unreliable or absent test gives the default; either way
            // it is interpolated onto AudiologyFrequencies.
            var htlAudiogram = validationContext.EffectiveAudiogram ?? new InterpolatedDictionary(spt != null ? GetPredictedAudiogram(spt) : AUDIOGRAM_DEFAULT, AudiologyFrequencies);
            // Each threshold is clamped, then rounded to the nearest multiple of 5. For example,
            // 38 becomes 40, -12 becomes -10 and 150 becomes 140. An integer divided by 5 never
            // falls exactly on a half, so the midpoint rule has no effect here.
            var roundedAudiogram = new ProjectionDictionary<int, int, int>(htlAudiogram, u => (int)(Math.Round(bounds.Clamp(u) / (double)HearingThresholdStepSize, MidpointRounding.AwayFromZero) * HearingThresholdStepSize));

            IReadOnlyDictionary<int, double> autogenerateSlider;
            // With a test present, predicted in-situ levels come from the test's own predicted
            // audiogram, not from roundedAudiogram, even when the context supplies an effective
            // audiogram.
            if (spt != null)
            {
                autogenerateSlider = PredictFloatingPointInsituFromSpt(spt);
            }
            else
            {
                // Without a test, the prediction uses the rounded audiogram. Its 8000 Hz key is
                // kept, because all fitting frequencies are already present.
                autogenerateSlider = PredictFloatingPointInsituFromAudiogram(roundedAudiogram);
            }

            // Null means no measured levels; GetFittingPoints then passes null per frequency
            // through the null-conditional lookup.
            IReadOnlyDictionary<int, int> insituLevels = null;

            // An empty dictionary is treated the same as null rather than being handed to
            // interpolation.
            if (insituComfortLevels != null && insituComfortLevels.Count > 0)
            {
                // Measured levels are interpolated onto all ten fitting frequencies, so every
                // lookup in GetFittingPoints finds a value.
                insituLevels = new InterpolatedDictionary(insituComfortLevels, FittingFrequencies);
            }

            // GetFittingPoints is an iterator, so no point is predicted until the constructor
            // below enumerates it.
            var points = GetFittingPoints(validationContext, roundedAudiogram, insituLevels, autogenerateSlider);

            // The purpose is fixed to APT_Full_On, which also satisfies the constructor's rule
            // against Unknown.
            return new Fitting(points, ProgramCode.APT_Full_On);
        }

        /// <summary>
        /// For example, with an upper limit of 8000 Hz, 6000 Hz gets -8, 4000 Hz gets -2 and 3000
        /// Hz gets 0. With a limit of 4500 Hz or below, every frequency gets 0.
        /// </summary>
        private static FittingAdjustment GetFeedbackCorrection(int frequency, double upperCalibrationLimit)
        {
            //Correct up to -8dB at 6kHz but only if the upper calibration limit goes beyond 4.5kHz
            var value = (upperCalibrationLimit <= 4500d) ? 0 :
                        (frequency >= 6000) ? -8 :
                        (frequency >= 4000) ? -2 :
                        0;

            // The same value is passed for both arguments of the adjustment.
            return new FittingAdjustment(value, value);
        }

        /// <summary>
        /// Yields one point per fitting frequency, in FittingFrequencies order. htl and
        /// iclPredicted must hold every fitting frequency, and iclMeasured must too unless it is
        /// null.
        /// </summary>
        private static IEnumerable<IFittingPoint> GetFittingPoints(FittingValidationContext context, IReadOnlyDictionary<int, int> htl, IReadOnlyDictionary<int, int> iclMeasured, IReadOnlyDictionary<int, double> iclPredicted)
        {
            // Holds the predicted point for the previous frequency, feeding the above-4 kHz output
            // fallback.
            IFittingPoint previous = null;

            foreach (var frequency in FittingFrequencies)
            {
                // Above 4 kHz the output ceiling falls back to 6 dB below the previous point's
                // MOL, so this relies on FittingFrequencies being in ascending order with
                // 4000 before 6000; a point above 4 kHz listed first would dereference a null
                // previous. Up to 4 kHz the fallback is int.MaxValue, which leaves the ceiling to
                // the prediction.
                var fallbackMaxOP = frequency <= 4000 ? int.MaxValue : previous.MaximumOutputLimit - 6;
                // The null-conditional lookup passes null when no measured levels exist. When they
                // do exist, a missing frequency throws KeyNotFoundException.
                var point = PredictionFittingPoint.Predict(context, frequency, htl[frequency], iclMeasured?[frequency], iclPredicted[frequency], fallbackMaxOP);
                // previous must hold the unadjusted predicted point, taken before the feedback
                // adjustment, so the 6 kHz fallback uses the predicted 4 kHz MOL rather than the
                // corrected one.
                previous = point;

                // Computed for each frequency from the top of the context's expected calibration
                // range; it is zero at every frequency when that range ends at or below 4500 Hz.
                var feedbackCorrection = GetFeedbackCorrection(frequency, context.ExpectedCalibrationFrequencyRange.Maximum);

                //Only correct for feedback if the fitting range goes beyond 4.5kHz
                point = context.PerformAdjustment(point, feedbackCorrection);

                // Yields the adjusted point, so the Fitting holds the feedback-corrected values
                // while previous kept the uncorrected one.
                yield return point;
            }
        }

        /// <summary>
        /// Adds no members. The tables above use its collection initializer with an outer key and
        /// an inner Dictionary, so a value is read as table[firstKey][secondKey].
        /// </summary>
        internal class TwoKeyDictionary<K1, K2, T> : Dictionary<K1, Dictionary<K2, T>>
        {
        }
    }	
}
