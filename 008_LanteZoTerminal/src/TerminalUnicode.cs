/*
 * Answers Unicode property questions for terminal display and reorders the units of one name for
 * right-to-left display. IsAmbiguous and ClassOfTable share one lookup scheme: sorted parallel
 * arrays of inclusive range starts and ends, searched with Array.BinarySearch, with BidiValues
 * giving the class of each bidi range. VisualOrder classifies each unit through FirstCode and
 * ClassOf and rewrites a class array in a fixed order of passes. It hands that array to
 * ResolvePairedBrackets, fills neutral runs, assigns levels, reverses runs and swaps glyphs
 * through Mirror. All shared state is static readonly tables; each call works on its own arrays
 * and only reads the input list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanteZo.Terminal;

/// <summary>
/// The Unicode-version-coupled terminal primitives the terminal relies on: East
/// Asian Ambiguous width, bidirectional class lookup for the displayed-name
/// bidi pre-pass, and the paragraph-level UAX #9 runs L1-L2 subset that
/// component reports applied to one name. Regenerate from the
/// current UnicodeData.txt, EastAsianWidth.txt, and Bidi_Class.txt files when
/// <see cref="UnicodeVersion"/> changes.
/// </summary>
internal static class TerminalUnicode
{
    /// <summary>
    /// Every range table below must come from data of this one version; changing it without
    /// regenerating the tables leaves IsAmbiguous and ClassOf answering for the old data.
    /// </summary>
    internal const string UnicodeVersion = "15.1.0";
    /// <summary>
    /// Maps each opening bracket to the closing character ResolvePairedBrackets waits for on its
    /// stack; only keys here can open a pair, and a closer pairs only if it equals a pending value.
    /// </summary>
    private static readonly Dictionary<char, char> ClosingOf = new Dictionary<char, char>
    {
        ['('] = ')',
        ['['] = ']',
        ['{'] = '}',
        ['（'] = '）',
        ['［'] = '］',
        ['｛'] = '｝',
    };
    /// <summary>
    /// Character swaps applied in the final output step of VisualOrder to single-character,
    /// unescaped units that land at an odd level; each entry has its reverse, so swapping is
    /// symmetric.
    /// </summary>
    private static readonly Dictionary<char, char> Mirrors = new Dictionary<char, char>
    {
        ['('] = ')',
        [')'] = '(',
        ['['] = ']',
        [']'] = '[',
        ['{'] = '}',
        ['}'] = '{',
        ['<'] = '>',
        ['>'] = '<',
        ['«'] = '»',
        ['»'] = '«',
        ['‹'] = '›',
        ['›'] = '‹',
        ['≤'] = '≥',
        ['≥'] = '≤',
    };
    /// <summary>
    /// Inclusive range starts, sorted ascending and paired by index with AmbiguousEnds; both arrays
    /// must keep the same length and the ranges must not overlap, or the binary search in
    /// IsAmbiguous picks the wrong range.
    /// </summary>
    private static readonly int[] AmbiguousStarts =
    {   
        161, 164, 167, 170, 173, 176, 182, 188, 198, 208, 215, 222, 230, 232, 236, 240, 242, 247, 252, 254, 257, 273, 275, 283, 294, 299, 305, 312, 319, 324, 328, 333, 338, 358, 363, 462, 464, 466, 468, 470, 472, 474, 476, 593, 609, 708, 711, 713, 717, 720, 728, 733, 735, 768, 913, 931, 945, 963, 1025, 1040, 1105, 8208, 8211, 8216, 8220, 8224, 8228, 8240, 8242, 8245, 8251, 8254, 8308, 8319, 8321, 8364, 8451, 8453, 8457, 8467, 8470, 8481, 8486, 8491, 8531, 8539, 8544, 8560, 8585, 8592, 8632, 8658, 8660, 8679, 8704, 8706, 8711, 8715, 8719, 8721, 8725, 8730, 8733, 8739, 8741, 8743, 8750, 8756, 8764, 8776, 8780, 8786, 8800, 8804, 8810, 8814, 8834, 8838, 8853, 8857, 8869, 8895, 8978, 9312, 9451, 9552, 9600, 9618, 9632, 9635, 9650, 9654, 9660, 9664, 9670, 9675, 9678, 9698, 9711, 9733, 9737, 9742, 9756, 9758, 9792, 9794, 9824, 9827, 9831, 9836, 9839, 9886, 9919, 9926, 9935, 9941, 9955, 9960, 9963, 9972, 9974, 9979, 9982, 10045, 10102, 11094, 12872, 57344, 65024, 65533, 127232, 127248, 127280, 127344, 127375, 127387, 917760, 983040, 1048576
    };
    /// <summary>
    /// Inclusive range ends; AmbiguousEnds[k] closes the range opened by AmbiguousStarts[k].
    /// </summary>
    private static readonly int[] AmbiguousEnds =
    {   
        161, 164, 168, 170, 174, 180, 186, 191, 198, 208, 216, 225, 230, 234, 237, 240, 243, 250, 252, 254, 257, 273, 275, 283, 295, 299, 307, 312, 322, 324, 331, 333, 339, 359, 363, 462, 464, 466, 468, 470, 472, 474, 476, 593, 609, 708, 711, 715, 717, 720, 731, 733, 735, 879, 929, 937, 961, 969, 1025, 1103, 1105, 8208, 8214, 8217, 8221, 8226, 8231, 8240, 8243, 8245, 8251, 8254, 8308, 8319, 8324, 8364, 8451, 8453, 8457, 8467, 8470, 8482, 8486, 8491, 8532, 8542, 8555, 8569, 8585, 8601, 8633, 8658, 8660, 8679, 8704, 8707, 8712, 8715, 8719, 8721, 8725, 8730, 8736, 8739, 8741, 8748, 8750, 8759, 8765, 8776, 8780, 8786, 8801, 8807, 8811, 8815, 8835, 8839, 8853, 8857, 8869, 8895, 8978, 9449, 9547, 9587, 9615, 9621, 9633, 9641, 9651, 9655, 9661, 9665, 9672, 9675, 9681, 9701, 9711, 9734, 9737, 9743, 9756, 9758, 9792, 9794, 9825, 9829, 9834, 9837, 9839, 9887, 9919, 9933, 9939, 9953, 9955, 9961, 9969, 9972, 9977, 9980, 9983, 10045, 10111, 11097, 12879, 63743, 65039, 65533, 127242, 127277, 127337, 127373, 127376, 127404, 917999, 1048573, 1114109
    };

    /// <summary>
    /// True for code points the terminal's ambiguous width selection treats as
    /// two cells. Keeping the lookup beside its generated table makes both
    /// tables ship together under generated-file review.
    /// </summary>
    internal static bool IsAmbiguous(int code)
    {
        // Every range starts at or above 0xA1, so smaller values, negative ones included, are
        // answered without a search.
        if (code < 0xA1)
        {
            return false;
        }
        // A non-negative result means code is exactly a range start, which always lies inside its
        // own range.
        var index = Array.BinarySearch(AmbiguousStarts, code);
        if (index >= 0)
        {
            return true;
        }
        // On a miss, BinarySearch returns the bitwise complement of the index of the first start
        // greater than code; one less is the last range starting below it. Example: 168 is not a
        // start, the next start 170 sits at index 3, so index becomes 2, whose range is 167 to
        // 168, and 168 counts as ambiguous; 165 lands on index 1, range 164 to 164, and does not.
        index = ~index - 1;
        // index is -1 only for values below the first start; the early return already excludes
        // those, and the check keeps the array read in bounds.
        return index >= 0 && code <= AmbiguousEnds[index];
    }

    /// <summary>
    /// Bidi range starts, sorted ascending; BidiStarts, BidiEnds and BidiValues are parallel arrays
    /// that must share one length and one order.
    /// </summary>
    private static readonly int[] BidiStarts =
    {
        0, 9, 10, 11, 12, 13, 14, 28, 31, 32, 33, 35, 38, 43, 44, 45, 46, 48, 58, 59, 91, 123, 127, 133, 134, 160, 161, 162, 166, 171, 173, 174, 176, 178, 180, 182, 185, 187, 215, 247, 697, 706, 722, 741, 751, 768, 884, 894, 900, 903, 1014, 1155, 1418, 1421, 1423, 1425, 1470, 1471, 1472, 1473, 1475, 1476, 1478, 1479, 1488, 1519, 1536, 1542, 1544, 1545, 1547, 1548, 1549, 1550, 1552, 1563, 1611, 1632, 1642, 1643, 1645, 1648, 1649, 1750, 1757, 1758, 1759, 1765, 1767, 1769, 1770, 1774, 1776, 1786, 1807, 1809, 1810, 1840, 1869, 1958, 1969, 1984, 2027, 2036, 2038, 2042, 2045, 2046, 2070, 2074, 2075, 2084, 2085, 2088, 2089, 2096, 2112, 2137, 2142, 2144, 2160, 2192, 2200, 2208, 2250, 2274, 2275, 2362, 2364, 2369, 2381, 2385, 2402, 2433, 2492, 2497, 2509, 2530, 2546, 2555, 2558, 2561, 2620, 2625, 2631, 2635, 2641, 2672, 2677, 2689, 2748, 2753, 2759, 2765, 2786, 2801, 2810, 2817, 2876, 2879, 2881, 2893, 2901, 2914, 2946, 3008, 3021, 3059, 3065, 3066, 3072, 3076, 3132, 3134, 3142, 3146, 3157, 3170, 3192, 3201, 3260, 3276, 3298, 3328, 3387, 3393, 3405, 3426, 3457, 3530, 3538, 3542, 3633, 3636, 3647, 3655, 3761, 3764, 3784, 3864, 3893, 3895, 3897, 3898, 3953, 3968, 3974, 3981, 3993, 4038, 4141, 4146, 4153, 4157, 4184, 4190, 4209, 4226, 4229, 4237, 4253, 4957, 5008, 5120, 5760, 5787, 5906, 5938, 5970, 6002, 6068, 6071, 6086, 6089, 6107, 6109, 6128, 6144, 6155, 6158, 6159, 6277, 6313, 6432, 6439, 6450, 6457, 6464, 6468, 6622, 6679, 6683, 6742, 6744, 6752, 6754, 6757, 6771, 6783, 6832, 6912, 6964, 6966, 6972, 6978, 7019, 7040, 7074, 7080, 7083, 7142, 7144, 7149, 7151, 7212, 7222, 7376, 7380, 7394, 7405, 7412, 7416, 7616, 8125, 8127, 8141, 8157, 8173, 8189, 8192, 8203, 8207, 8208, 8232, 8233, 8234, 8235, 8236, 8237, 8238, 8239, 8240, 8245, 8260, 8261, 8287, 8288, 8294, 8295, 8296, 8297, 8298, 8304, 8308, 8314, 8316, 8320, 8330, 8332, 8352, 8400, 8448, 8451, 8456, 8468, 8470, 8478, 8485, 8487, 8489, 8494, 8506, 8512, 8522, 8528, 8585, 8592, 8722, 8723, 8724, 9083, 9110, 9280, 9312, 9352, 9450, 9901, 10496, 11126, 11159, 11493, 11503, 11513, 11647, 11744, 11776, 11904, 11931, 12032, 12272, 12288, 12289, 12296, 12330, 12336, 12342, 12349, 12441, 12443, 12448, 12539, 12736, 12783, 12829, 12880, 12924, 12977, 13004, 13175, 13278, 13311, 19904, 42128, 42509, 42607, 42611, 42612, 42622, 42654, 42736, 42752, 42888, 43010, 43014, 43019, 43045, 43048, 43052, 43064, 43124, 43204, 43232, 43263, 43302, 43335, 43392, 43443, 43446, 43452, 43493, 43561, 43569, 43573, 43587, 43596, 43644, 43696, 43698, 43703, 43710, 43713, 43756, 43766, 43882, 44005, 44008, 44013, 64285, 64286, 64287, 64297, 64298, 64312, 64318, 64320, 64323, 64326, 64336, 64467, 64830, 64848, 64914, 64975, 65008, 65021, 65024, 65040, 65056, 65072, 65104, 65105, 65106, 65108, 65109, 65110, 65119, 65120, 65122, 65124, 65128, 65129, 65131, 65136, 65142, 65279, 65281, 65283, 65286, 65291, 65292, 65293, 65294, 65296, 65306, 65307, 65339, 65371, 65504, 65506, 65509, 65512, 65529, 65793, 65856, 65936, 65952, 66045, 66272, 66273, 66422, 67584, 67592, 67594, 67639, 67644, 67647, 67671, 67751, 67808, 67828, 67835, 67871, 67872, 67903, 67968, 68028, 68050, 68097, 68101, 68108, 68112, 68117, 68121, 68152, 68159, 68160, 68176, 68192, 68288, 68325, 68331, 68352, 68409, 68416, 68440, 68472, 68505, 68521, 68608, 68736, 68800, 68858, 68864, 68900, 68912, 69216, 69248, 69291, 69293, 69296, 69373, 69376, 69424, 69446, 69457, 69488, 69506, 69510, 69552, 69600, 69633, 69688, 69714, 69744, 69747, 69759, 69811, 69817, 69826, 69888, 69927, 69933, 70003, 70016, 70070, 70089, 70095, 70191, 70196, 70198, 70206, 70209, 70367, 70371, 70400, 70459, 70464, 70502, 70512, 70712, 70722, 70726, 70750, 70835, 70842, 70847, 70850, 71090, 71100, 71103, 71132, 71219, 71229, 71231, 71264, 71339, 71341, 71344, 71351, 71453, 71458, 71463, 71727, 71737, 71995, 71998, 72003, 72148, 72154, 72160, 72193, 72201, 72243, 72251, 72263, 72273, 72281, 72330, 72344, 72752, 72760, 72850, 72874, 72882, 72885, 73009, 73018, 73020, 73023, 73031, 73104, 73109, 73111, 73459, 73472, 73526, 73536, 73538, 73685, 73693, 73697, 78912, 78919, 92912, 92976, 94031, 94095, 94178, 94180, 113821, 113824, 118528, 118576, 119143, 119155, 119163, 119173, 119210, 119273, 119296, 119362, 119365, 119552, 120539, 120597, 120655, 120713, 120771, 120782, 121344, 121403, 121461, 121476, 121499, 121505, 122880, 122888, 122907, 122915, 122918, 123023, 123184, 123566, 123628, 123647, 124140, 124928, 125127, 125136, 125184, 125252, 125259, 125264, 125278, 126065, 126209, 126464, 126469, 126497, 126500, 126503, 126505, 126516, 126521, 126523, 126530, 126535, 126537, 126539, 126541, 126545, 126548, 126551, 126553, 126555, 126557, 126559, 126561, 126564, 126567, 126572, 126580, 126585, 126590, 126592, 126603, 126625, 126629, 126635, 126704, 126976, 127024, 127136, 127153, 127169, 127185, 127232, 127243, 127279, 127338, 127405, 127584, 127744, 128732, 128752, 128768, 128891, 128992, 129008, 129024, 129040, 129104, 129120, 129168, 129200, 129280, 129632, 129648, 129664, 129680, 129727, 129742, 129760, 129776, 129792, 129940, 130032, 917505, 917536, 917760
    };
    /// <summary>
    /// Inclusive end of the bidi range at the same index.
    /// </summary>
    private static readonly int[] BidiEnds =
    {
        8, 9, 10, 11, 12, 13, 27, 30, 31, 32, 34, 37, 42, 43, 44, 45, 47, 57, 58, 64, 96, 126, 132, 133, 159, 160, 161, 165, 169, 172, 173, 175, 177, 179, 180, 184, 185, 191, 215, 247, 698, 719, 735, 749, 767, 879, 885, 894, 901, 903, 1014, 1161, 1418, 1422, 1423, 1469, 1470, 1471, 1472, 1474, 1475, 1477, 1478, 1479, 1514, 1524, 1541, 1543, 1544, 1546, 1547, 1548, 1549, 1551, 1562, 1610, 1631, 1641, 1642, 1644, 1647, 1648, 1749, 1756, 1757, 1758, 1764, 1766, 1768, 1769, 1773, 1775, 1785, 1805, 1808, 1809, 1839, 1866, 1957, 1968, 1969, 2026, 2035, 2037, 2041, 2042, 2045, 2069, 2073, 2074, 2083, 2084, 2087, 2088, 2093, 2110, 2136, 2139, 2142, 2154, 2190, 2193, 2207, 2249, 2273, 2274, 2306, 2362, 2364, 2376, 2381, 2391, 2403, 2433, 2492, 2500, 2509, 2531, 2547, 2555, 2558, 2562, 2620, 2626, 2632, 2637, 2641, 2673, 2677, 2690, 2748, 2757, 2760, 2765, 2787, 2801, 2815, 2817, 2876, 2879, 2884, 2893, 2902, 2915, 2946, 3008, 3021, 3064, 3065, 3066, 3072, 3076, 3132, 3136, 3144, 3149, 3158, 3171, 3198, 3201, 3260, 3277, 3299, 3329, 3388, 3396, 3405, 3427, 3457, 3530, 3540, 3542, 3633, 3642, 3647, 3662, 3761, 3772, 3790, 3865, 3893, 3895, 3897, 3901, 3966, 3972, 3975, 3991, 4028, 4038, 4144, 4151, 4154, 4158, 4185, 4192, 4212, 4226, 4230, 4237, 4253, 4959, 5017, 5120, 5760, 5788, 5908, 5939, 5971, 6003, 6069, 6077, 6086, 6099, 6107, 6109, 6137, 6154, 6157, 6158, 6159, 6278, 6313, 6434, 6440, 6450, 6459, 6464, 6469, 6655, 6680, 6683, 6742, 6750, 6752, 6754, 6764, 6780, 6783, 6862, 6915, 6964, 6970, 6972, 6978, 7027, 7041, 7077, 7081, 7085, 7142, 7145, 7149, 7153, 7219, 7223, 7378, 7392, 7400, 7405, 7412, 7417, 7679, 8125, 8129, 8143, 8159, 8175, 8190, 8202, 8205, 8207, 8231, 8232, 8233, 8234, 8235, 8236, 8237, 8238, 8239, 8244, 8259, 8260, 8286, 8287, 8292, 8294, 8295, 8296, 8297, 8303, 8304, 8313, 8315, 8318, 8329, 8331, 8334, 8384, 8432, 8449, 8454, 8457, 8468, 8472, 8483, 8485, 8487, 8489, 8494, 8507, 8516, 8525, 8543, 8587, 8721, 8722, 8723, 9013, 9108, 9254, 9290, 9351, 9371, 9899, 10239, 11123, 11157, 11263, 11498, 11505, 11519, 11647, 11775, 11869, 11929, 12019, 12245, 12287, 12288, 12292, 12320, 12333, 12336, 12343, 12351, 12442, 12444, 12448, 12539, 12771, 12783, 12830, 12895, 12926, 12991, 13007, 13178, 13279, 13311, 19967, 42182, 42511, 42610, 42611, 42621, 42623, 42655, 42737, 42785, 42888, 43010, 43014, 43019, 43046, 43051, 43052, 43065, 43127, 43205, 43249, 43263, 43309, 43345, 43394, 43443, 43449, 43453, 43493, 43566, 43570, 43574, 43587, 43596, 43644, 43696, 43700, 43704, 43711, 43713, 43757, 43766, 43883, 44005, 44008, 44013, 64285, 64286, 64296, 64297, 64310, 64316, 64318, 64321, 64324, 64335, 64450, 64829, 64847, 64911, 64967, 64975, 65020, 65023, 65039, 65049, 65071, 65103, 65104, 65105, 65106, 65108, 65109, 65118, 65119, 65121, 65123, 65126, 65128, 65130, 65131, 65140, 65276, 65279, 65282, 65285, 65290, 65291, 65292, 65293, 65295, 65305, 65306, 65312, 65344, 65381, 65505, 65508, 65510, 65518, 65533, 65793, 65932, 65948, 65952, 66045, 66272, 66299, 66426, 67589, 67592, 67637, 67640, 67644, 67669, 67742, 67759, 67826, 67829, 67867, 67871, 67897, 67903, 68023, 68047, 68096, 68099, 68102, 68111, 68115, 68119, 68149, 68154, 68159, 68168, 68184, 68255, 68324, 68326, 68342, 68405, 68415, 68437, 68466, 68497, 68508, 68527, 68680, 68786, 68850, 68863, 68899, 68903, 68921, 69246, 69289, 69292, 69293, 69297, 69375, 69415, 69445, 69456, 69465, 69505, 69509, 69513, 69579, 69622, 69633, 69702, 69733, 69744, 69748, 69761, 69814, 69818, 69826, 69890, 69931, 69940, 70003, 70017, 70078, 70092, 70095, 70193, 70196, 70199, 70206, 70209, 70367, 70378, 70401, 70460, 70464, 70508, 70516, 70719, 70724, 70726, 70750, 70840, 70842, 70848, 70851, 71093, 71101, 71104, 71133, 71226, 71229, 71232, 71276, 71339, 71341, 71349, 71351, 71455, 71461, 71467, 71735, 71738, 71996, 71998, 72003, 72151, 72155, 72160, 72198, 72202, 72248, 72254, 72263, 72278, 72283, 72342, 72345, 72758, 72765, 72871, 72880, 72883, 72886, 73014, 73018, 73021, 73029, 73031, 73105, 73109, 73111, 73460, 73473, 73530, 73536, 73538, 73692, 73696, 73713, 78912, 78933, 92916, 92982, 94031, 94098, 94178, 94180, 113822, 113827, 118573, 118598, 119145, 119162, 119170, 119179, 119213, 119274, 119361, 119364, 119365, 119638, 120539, 120597, 120655, 120713, 120771, 120831, 121398, 121452, 121461, 121476, 121503, 121519, 122886, 122904, 122913, 122916, 122922, 123023, 123190, 123566, 123631, 123647, 124143, 125124, 125135, 125142, 125251, 125258, 125259, 125273, 125279, 126132, 126269, 126467, 126495, 126498, 126500, 126503, 126514, 126519, 126521, 126523, 126530, 126535, 126537, 126539, 126543, 126546, 126548, 126551, 126553, 126555, 126557, 126559, 126562, 126564, 126570, 126578, 126583, 126588, 126590, 126601, 126619, 126627, 126633, 126651, 126705, 127019, 127123, 127150, 127167, 127183, 127221, 127242, 127247, 127279, 127343, 127405, 127589, 128727, 128748, 128764, 128886, 128985, 129003, 129008, 129035, 129095, 129113, 129159, 129197, 129201, 129619, 129645, 129660, 129672, 129725, 129733, 129755, 129768, 129784, 129938, 129994, 130041, 917505, 917631, 917999
    };
    /// <summary>
    /// Class of each range, cast straight to BidiClass in ClassOfTable, so each byte must equal the
    /// underlying value of the intended enum member.
    /// </summary>
    private static readonly byte[] BidiValues =
    {
        9, 11, 10, 11, 12, 10, 9, 10, 11, 12, 13, 5, 13, 4, 7, 4, 7, 3, 7, 13, 13, 13, 9, 10, 9, 7, 13, 5, 13, 13, 9, 13, 5, 3, 13, 13, 3, 13, 13, 13, 13, 13, 13, 13, 13, 8, 13, 13, 13, 13, 13, 8, 13, 13, 5, 8, 1, 8, 1, 8, 1, 8, 1, 8, 1, 1, 6, 13, 2, 5, 2, 7, 2, 13, 8, 2, 8, 6, 5, 6, 2, 8, 2, 8, 6, 13, 8, 2, 8, 13, 8, 2, 3, 2, 2, 8, 2, 8, 2, 8, 2, 1, 8, 1, 13, 1, 8, 1, 8, 1, 8, 1, 8, 1, 8, 1, 1, 8, 1, 2, 2, 6, 8, 2, 8, 6, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 5, 5, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 5, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 13, 5, 13, 8, 8, 8, 8, 8, 8, 8, 8, 13, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 5, 8, 8, 8, 8, 8, 8, 8, 8, 13, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 13, 13, 12, 13, 8, 8, 8, 8, 8, 8, 8, 8, 5, 8, 13, 13, 8, 9, 8, 8, 8, 8, 8, 8, 8, 13, 13, 13, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 13, 13, 13, 13, 13, 13, 12, 9, 1, 13, 12, 10, 14, 16, 18, 15, 17, 7, 5, 13, 7, 13, 12, 9, 19, 20, 21, 22, 9, 3, 3, 4, 13, 3, 4, 13, 5, 8, 13, 13, 13, 13, 13, 13, 13, 13, 13, 5, 13, 13, 13, 13, 13, 13, 4, 5, 13, 13, 13, 13, 13, 3, 13, 13, 13, 13, 13, 13, 8, 13, 8, 8, 13, 13, 13, 13, 13, 12, 13, 13, 8, 13, 13, 13, 8, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 8, 13, 8, 13, 8, 8, 13, 13, 8, 8, 8, 8, 13, 8, 5, 13, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 13, 8, 8, 8, 1, 8, 1, 4, 1, 1, 1, 1, 1, 1, 2, 2, 13, 2, 2, 13, 2, 13, 8, 13, 8, 13, 7, 13, 7, 13, 7, 13, 5, 13, 4, 13, 13, 5, 13, 2, 2, 9, 13, 5, 13, 4, 7, 4, 7, 3, 7, 13, 13, 13, 5, 13, 5, 13, 13, 13, 13, 13, 13, 8, 8, 3, 8, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 13, 1, 1, 1, 1, 1, 8, 8, 8, 1, 1, 1, 8, 8, 1, 1, 1, 1, 8, 1, 1, 13, 1, 1, 1, 1, 1, 1, 1, 1, 1, 2, 8, 6, 6, 1, 8, 1, 1, 8, 1, 2, 8, 2, 1, 8, 1, 1, 1, 8, 8, 13, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 13, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 13, 5, 13, 8, 8, 8, 8, 8, 8, 13, 8, 8, 9, 8, 8, 8, 9, 8, 8, 8, 13, 13, 8, 13, 13, 13, 13, 13, 13, 13, 3, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 5, 8, 1, 1, 8, 1, 8, 1, 1, 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 13, 13, 13, 13, 13, 13, 13, 3, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 3, 9, 9, 8
    };

    /// <summary>
    /// The Unicode bidi class for a scalar value, coupled to
    /// <see cref="UnicodeVersion"/>. Code points with no Bidi_Class entry
    /// (their default is Left_To_Right) are absent from the table and fall
    /// out as L. ASCII letters and digits have dedicated branches:
    /// corpora are often pure ASCII periods and avoid a table scan for every
    /// visible character when the call is not inlined; punctuation and
    /// control ranges still use the table.
    /// </summary>
    internal static BidiClass ClassOf(int code)
    {
        // Lowercase a-z and uppercase A-Z return L, and digits 0-9 return EN; every other value,
        // including ASCII punctuation and controls, goes through ClassOfTable.
        return code < 128
            ? (code >= 0x61 && code <= 0x7A) || (code >= 0x41 && code <= 0x5A)
                ? BidiClass.L
                : code is >= 0x30 and <= 0x39
                    ? BidiClass.EN
                    : ClassOfTable(code)
            : ClassOfTable(code);
    }

    /// <summary>
    /// Looks up code in the bidi range tables with the same search-then-step-back scheme as
    /// IsAmbiguous, returning L for anything outside every range.
    /// </summary>
    private static BidiClass ClassOfTable(int code)
    {
        var index = Array.BinarySearch(BidiStarts, code);
        if (index < 0)
        {
            // A miss steps back to the last range whose start is below code.
            index = ~index - 1;
        }
        // index is -1 for values below the first start, and a code past the chosen range's end
        // falls into a gap between ranges; both give L.
        return index < 0 || code > BidiEnds[index] ? BidiClass.L : (BidiClass)BidiValues[index];
    }

    /// <summary>
    /// One display unit of a name. Text is classified by its first scalar only, and Escaped units
    /// are treated as ON: they are never mirrored, never paired as brackets and never reset as
    /// trailing spaces.
    /// </summary>
    internal readonly record struct Unit(string Text, bool Escaped);

    /// <summary>
    /// The paragraph-level bidi subset for one component of a displayed name:
    /// UAX #9 L1-L2 over the paragraph direction of the containing name.
    /// Separator and whitespace characters reset to the paragraph direction,
    /// paragraph separators, explicit formatting controls and declared
    /// bidi-isolate slots become neutral for run shaping, combining-mark runs
    /// follow their base character, remaining European numbers take the text
    /// direction; reversing each maximal run at an odd level then reorders the
    /// name. All-LTR text returns the same instance untouched: the common case
    /// stays one pass, no state.
    /// </summary>
    internal static IReadOnlyList<Unit> VisualOrder(IReadOnlyList<Unit> units)
    {
        var count = units.Count;
        // An empty list is returned as is; this also keeps levels.Max below from running on an
        // empty array.
        if (count == 0)
        {
            return units;
        }
        // classes holds one working class per unit and is rewritten in place by each pass; the
        // order of the passes matters because later ones read what earlier ones wrote.
        var classes = new BidiClass[count];
        // anyNonLeft records whether any unit needs reordering at all.
        var anyNonLeft = false;
        // Scratch copy of the class under test, reused by the pattern checks in several passes.
        BidiClass leftThenKey = BidiClass.L;
        for (var i = 0; i < count; i++)
        {
            // Only the first scalar of each unit's text decides its class.
            classes[i] = units[i].Escaped
                ? BidiClass.ON
                : ClassOf(FirstCode(units[i].Text));
            leftThenKey = classes[i];
            // Paragraph separators and every explicit embedding, override and isolate control are
            // flattened to ON, so no pass below handles them specially.
            if (leftThenKey is BidiClass.B
                or BidiClass.LRE or BidiClass.LRO or BidiClass.RLE or BidiClass.RLO or BidiClass.PDF
                or BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI)
            {
                classes[i] = BidiClass.ON;
            }
            leftThenKey = classes[i];
            // Only R, AL and AN trigger reordering; EN without any of them never gets a level of
            // its own, so digits among left-to-right text need no work.
            if (leftThenKey is BidiClass.R or BidiClass.AL or BidiClass.AN)
            {
                anyNonLeft = true;
            }
        }
        if (!anyNonLeft)
        {
            // Fast path: pure ASCII/left-to-right text.
            return units;
        }
        // NSM takes the class of the unit before it. Because the loop runs forward and writes in
        // place, a run of marks all inherit the class before the run, and a mark at position 0
        // becomes L.
        for (var i = 0; i < count; i++)
        {
            if (classes[i] == BidiClass.NSM)
            {
                classes[i] = i == 0 ? BidiClass.L : classes[i - 1];
            }
        }
        // lastStrong starts as L, standing for the left-to-right start of the paragraph.
        var lastStrong = BidiClass.L;
        for (var i = 0; i < count; i++)
        {
            leftThenKey = classes[i];
            // EN turns into AN when the nearest strong class before it is AL. Example: AL, EN, L,
            // EN gives AL, AN, L, EN.
            if (leftThenKey is BidiClass.L or BidiClass.R or BidiClass.AL)
            {
                lastStrong = classes[i];
            }
            else if (classes[i] == BidiClass.EN && lastStrong == BidiClass.AL)
            {
                classes[i] = BidiClass.AN;
            }
        }
        // AL becomes R only after the number pass above, which needs to see AL; after this loop AL
        // no longer appears.
        for (var i = 0; i < count; i++)
        {
            if (classes[i] == BidiClass.AL)
            {
                classes[i] = BidiClass.R;
            }
        }
        // A single ES between two EN becomes EN, and a single CS between two EN or two AN takes
        // their class; the first and last units lack two neighbours and are never changed.
        // Example: EN, CS, EN becomes EN, EN, EN, while EN, CS, AN stays as is.
        for (var i = 1; i + 1 < count; i++)
        {
            if (classes[i] == BidiClass.ES
                && classes[i - 1] == BidiClass.EN
                && classes[i + 1] == BidiClass.EN)
            {
                classes[i] = BidiClass.EN;
            }
            else if (classes[i] == BidiClass.CS
                     && classes[i - 1] == classes[i + 1]
                     && (classes[i - 1] == BidiClass.EN || classes[i - 1] == BidiClass.AN))
            {
                classes[i] = classes[i - 1];
            }
        }
        // Each maximal run of ET becomes EN when the unit just before or just after the run is EN.
        // Example: ET, ET, EN gives EN, EN, EN; ET between two L stays ET until the next pass.
        for (var i = 0; i < count; i++)
        {
            if (classes[i] != BidiClass.ET)
            {
                continue;
            }
            var end = i;
            while (end < count && classes[end] == BidiClass.ET)
            {
                end++;
            }
            // The i > 0 and end < count checks guard the neighbour reads at the text edges.
            if ((i > 0 && classes[i - 1] == BidiClass.EN)
                || (end < count && classes[end] == BidiClass.EN))
            {
                for (var j = i; j < end; j++)
                {
                    classes[j] = BidiClass.EN;
                }
            }
            // Jumps past the run; the loop's increment then resumes at end.
            i = end - 1;
        }
        // Separators and terminators that no rule above turned into numbers become ON and are
        // resolved with the other neutrals.
        for (var i = 0; i < count; i++)
        {
            leftThenKey = classes[i];
            if (leftThenKey is BidiClass.ES or BidiClass.ET or BidiClass.CS)
            {
                classes[i] = BidiClass.ON;
            }
        }
        // Second strong scan: with AL gone, an EN whose nearest preceding strong class is L, or
        // that has none, becomes L. Example: EN, R, EN becomes L, R, EN, so the leading number is
        // laid out left-to-right.
        lastStrong = BidiClass.L;
        for (var i = 0; i < count; i++)
        {
            leftThenKey = classes[i];
            if (leftThenKey is BidiClass.L or BidiClass.R)
            {
                lastStrong = classes[i];
            }
            else if (classes[i] == BidiClass.EN && lastStrong == BidiClass.L)
            {
                classes[i] = BidiClass.L;
            }
        }
        // Brackets are resolved before the general neutral fill, so a pair can take a strong class
        // and then act as a neighbour for the neutrals around it.
        ResolvePairedBrackets(units, classes);
        // Each maximal run of neutrals takes the direction of its neighbours when both sides
        // agree, and otherwise L, the paragraph direction; the ends of the text count as L.
        for (var i = 0; i < count; i++)
        {
            if (!IsNeutral(classes[i]))
            {
                continue;
            }
            var end = i;
            while (end < count && IsNeutral(classes[end]))
            {
                end++;
            }
            // Direction maps every non-L class to R, so EN and AN beside a neutral run count as
            // right-to-left. Example: R, WS, EN fills the space with R; L, WS, R fills it with L.
            var before = i == 0 ? BidiClass.L : Direction(classes[i - 1]);
            var after = end == count ? BidiClass.L : Direction(classes[end]);
            var fill = before == after ? before : BidiClass.L;
            for (var j = i; j < end; j++)
            {
                classes[j] = fill;
            }
            i = end - 1;
        }
        // R gets level 1, EN and AN get 2, and everything else, L and filled neutrals, stays at 0,
        // the left-to-right paragraph level.
        var levels = new int[count];
        for (var i = 0; i < count; i++)
        {
            levels[i] = classes[i] switch
            {
                BidiClass.R => 1,
                BidiClass.EN or BidiClass.AN => 2,
                _ => 0,
            };
        }
        // L1: trailing unescaped spaces reset to the paragraph level.
        for (var i = count - 1; i >= 0; i--)
        {
            // Only units whose text is exactly one space count; the scan stops at the first other
            // unit from the end, so spaces inside the name keep their resolved level.
            if (units[i].Text == " " && !units[i].Escaped)
            {
                levels[i] = 0;
            }
            else
            {
                break;
            }
        }
        // permutation[i] is the original index of the unit shown at visual position i; runs are
        // reversed in this array while levels stays indexed by original position.
        var permutation = Enumerable.Range(0, count).ToArray();
        var maxLevel = levels.Max();
        // From the highest level down to 1, each maximal visual run at or above the current level
        // is reversed. Example: R, EN, EN, R have levels 1, 2, 2, 1; pass 2 reverses positions 1
        // to 2, giving 0, 2, 1, 3, and pass 1 reverses all four, giving 3, 1, 2, 0, so the two
        // digits keep their left-to-right order between the swapped letters.
        for (var current = maxLevel; current >= 1; current--)
        {
            for (var i = 0; i < count;)
            {
                if (levels[permutation[i]] < current)
                {
                    i++;
                    continue;
                }
                var end = i;
                while (end < count && levels[permutation[end]] >= current)
                {
                    end++;
                }
                // end - i is at least 1 here, since the unit at i passed the level check.
                Array.Reverse(permutation, i, end - i);
                i = end;
            }
        }
        // Builds a new array in visual order rather than writing into the input list.
        var ordered = new Unit[count];
        for (var i = 0; i < count; i++)
        {
            var unit = units[permutation[i]];
            // Only odd levels mirror, so numbers at level 2 and left-to-right units at 0 keep
            // their glyphs; a unit without a single-character entry in Mirrors is copied
            // unchanged.
            ordered[i] = levels[permutation[i]] % 2 == 1 && !unit.Escaped
                    && Mirror(unit.Text)
                    is { } mirrored
                ? unit with { Text = mirrored }
                : unit;
        }
        return ordered;
    }

    /// <summary>
    /// N0's bracket conversion for the ON/neutral runs this component of
    /// the paragraph's sibling has resolved: a 63-deep stack of pending closing
    /// brackets, forcing only unescaped single-character BMP ON segments. Cells
    /// that already resolved as L or R are not ON and never match; a matched
    /// pair whose interior and opener neighbours all carry strong classes
    /// different from the paragraph direction takes that opposite class
    /// on both cells (N0 b/c).
    /// </summary>
    private static void ResolvePairedBrackets(
        IReadOnlyList<Unit> units,
        BidiClass[] classes)
    {
        // pairs collects matched opener and closer indices; stack holds pending openers with the
        // closing character each expects, innermost last.
        var pairs = new List<(int Opener, int Closer)>();
        var stack = new List<(char Closing, int Opener)>();
        for (var i = 0; i < units.Count; i++)
        {
            // Only unescaped one-character units still classed ON take part; a bracket that
            // earlier passes already made L, R or a number never pairs.
            if (units[i].Escaped || units[i].Text.Length != 1 || classes[i] != BidiClass.ON)
            {
                continue;
            }
            var code = units[i].Text[0];
            if (ClosingOf.TryGetValue(code, out var closing))
            {
                // When 63 openers are pending, a further opener stops the whole scan; pairs
                // already found are still resolved below, and later brackets stay unpaired.
                if (stack.Count == 63)
                {
                    break;
                }
                stack.Add((closing, i));
                continue;
            }
            // Any other ON character is tried as a closer against the pending openers, from
            // innermost outward.
            for (var j = stack.Count - 1; j >= 0; j--)
            {
                if (stack[j].Closing != code)
                {
                    continue;
                }
                pairs.Add((stack[j].Opener, i));
                // A match discards that opener and every opener nested inside it, so an unclosed
                // inner bracket cannot pair with anything later. Example: ( [ ) pairs the
                // parentheses and drops the square bracket.
                stack.RemoveRange(j, stack.Count - j);
                break;
            }
        }
        // Pairs are found in closing order; sorting by opener processes enclosing pairs before the
        // pairs inside them, so an outer bracket's new class is visible to the look-back of an
        // inner pair.
        pairs.Sort((a, b) => a.Opener.CompareTo(b.Opener));
        foreach (var (opener, closer) in pairs)
        {
            var sawOpposite = false;
            var sawMatching = false;
            // Interior scan: L sets sawOpposite, while R, EN and AN set sawMatching; every other
            // class is ignored.
            for (var i = opener + 1; i < closer; i++)
            {
                switch (classes[i])
                {
                    case BidiClass.L:
                        sawOpposite = true;
                        break;
                    case BidiClass.R or BidiClass.EN or BidiClass.AN:
                        sawMatching = true;
                        break;
                }
            }
            // With no strong or numeric class inside, both brackets stay ON and are left to the
            // neutral fill.
            if (!sawOpposite && !sawMatching)
            {
                continue;
            }
            // Any L inside settles the pair as L.
            var resolved = BidiClass.L;
            // With only R, EN or AN inside, the nearest L, R, EN or AN before the opener decides:
            // one of the last three gives R, while L or reaching the start of the text keeps L.
            // Example: R ( R ) gives R on both brackets; L ( R ) gives L.
            if (!sawOpposite)
            {
                for (var previous = opener - 1; previous >= 0; previous--)
                {
                    if (classes[previous] == BidiClass.L)
                    {
                        break;
                    }
                    if (classes[previous] is BidiClass.R or BidiClass.EN or BidiClass.AN)
                    {
                        resolved = BidiClass.R;
                        break;
                    }
                }
            }
            // Both brackets receive the same class, so they take one direction in the neutral and
            // level passes.
            classes[opener] = classes[closer] = resolved;
        }
    }

    /// <summary>
    /// The scalar the displayed name's bidi pass treats as this component's
    /// first code point for its whole-component class, or U+FFFD when no
    /// scalar value backs the unit; lone surrogate halves from invalid UTF-16
    /// land here rather than carrying whatever class the code unit's value
    /// would suggest.
    /// </summary>
    internal static int FirstCode(string text)
    {
        if (text.Length == 0)
        {
            return 0xFFFD;
        }
        // A high surrogate followed by a low one is combined into its scalar value; one without a
        // partner falls through to the check below.
        if (char.IsHighSurrogate(text[0]) && text.Length > 1 && char.IsLowSurrogate(text[1]))
        {
            return char.ConvertToUtf32(text[0], text[1]);
        }
        return char.IsSurrogate(text[0]) ? 0xFFFD : text[0];
    }

    /// <summary>
    /// Classes the neutral-run pass in VisualOrder overwrites from their neighbours; escaped units
    /// reach that pass as ON.
    /// </summary>
    private static bool IsNeutral(BidiClass value)
    {
        return value is BidiClass.BN
            or BidiClass.B
            or BidiClass.S
            or BidiClass.WS
            or BidiClass.ON;
    }

    /// <summary>
    /// Collapses a resolved class to a side for neutral filling: L stays L, and every other class,
    /// numbers included, counts as R.
    /// </summary>
    private static BidiClass Direction(BidiClass value)
    {
        return value == BidiClass.L ? BidiClass.L : BidiClass.R;
    }

    /// <summary>
    /// Returns the mirrored glyph as a string, or null for multi-character text or a character
    /// without an entry, which VisualOrder treats as keeping the unit unchanged.
    /// </summary>
    private static string? Mirror(string text)
    {
        return text.Length != 1 || !Mirrors.TryGetValue(text[0], out var mirrored)
            ? null
            : mirrored.ToString();
    }
}
