/*
 * Maps BS-240 channel numbers to short test-code strings using one fixed dictionary, which is
 * built once when the class is first used. Lookups go only through ForChannel, which returns null
 * for a channel that has no entry.
 */
using System.Collections.Generic;

namespace PelneNex.MindrayBS240.Hl7
{
    internal static class Bs240ChannelToTestCode
    {
        /// <summary>
        /// Build fills this once in the static initializer and nothing in the class changes it
        /// afterwards, so every lookup reads the same shared instance.
        /// </summary>
        private static readonly Dictionary<int, string> ChannelToCode = Build();

        /// <summary>
        /// Channels run without gaps from 1 to 70, with one code each. Any number outside that
        /// range, including 0 and negative numbers, has no entry.
        /// </summary>
        private static Dictionary<int, string> Build()
        {
            return new Dictionary<int, string>
            {
                [1] = "ALT",
                [2] = "AST",
                [3] = "ALP",
                [4] = "GGT",
                [5] = "TBIL",
                [6] = "TP",
                [7] = "ALB",
                [8] = "CREA",
                [9] = "UREA",
                [10] = "P",
                [11] = "GLU",
                [12] = "CHOL",
                [13] = "TG",
                [14] = "DBIL",
                [15] = "TBA",
                [16] = "PAB",
                [17] = "CHE",
                [18] = "ADA",
                [19] = "NT5",
                [20] = "UA",
                [21] = "CREAU",
                [22] = "TPU",
                [23] = "FRA",
                [24] = "HBA1C",
                [25] = "HDL",
                [26] = "LDL",
                [27] = "APOA1",
                [28] = "APOB",
                [29] = "LPA",
                [30] = "HCY",
                [31] = "LDH",
                [32] = "HBDH",
                [33] = "CK",
                [34] = "CKMB",
                [35] = "IGA",
                [36] = "IGG",
                [37] = "IGM",
                [38] = "C3",
                [39] = "C4",
                [40] = "CRP",
                [41] = "HSCRP",
                [42] = "ASO",
                [43] = "RF",
                [44] = "IGE",
                [45] = "DDIM",
                [46] = "CA",
                [47] = "MG",
                [48] = "FE",
                [49] = "CO2",
                [50] = "AMY",
                [51] = "LIP",
                [52] = "PAMY",
                [53] = "UIBC",
                [54] = "G6PD",
                [55] = "ACE",
                [56] = "MALB",
                [57] = "FER",
                [58] = "TRF",
                [59] = "RBP",
                [60] = "BHB",
                [61] = "CYSC",
                [62] = "B2MG",
                [63] = "MYO",
                [64] = "NA",
                [65] = "K",
                [66] = "CL",
                [67] = "KB",
                [68] = "HB",
                [69] = "SDMA",
                [70] = "GLOB",
            };
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown channel. For example, ForChannel(40)
        /// gives "CRP" but ForChannel(71) gives null, so callers must check the result before using
        /// it.
        /// </summary>
        public static string ForChannel(int channelNo)
        {
            return ChannelToCode.TryGetValue(channelNo, out var code) ? code : null;
        }
    }
}
