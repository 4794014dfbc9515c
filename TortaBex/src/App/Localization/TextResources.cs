using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Localization;

/// <summary>
/// Holds 298 texts packed back to back in one byte block. Each TextEntryNNN accessor reads from the
/// block by byte offset and byte length, and decodes its entry at most once once the result is
/// cached.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class TextResources {

/// <summary>
/// The static constructor fills this block and XOR-decodes it in place before any accessor can run.
/// It holds the decoded UTF-8 bytes of every entry, one after another. The highest byte any entry
/// reaches is entry 297's end, 5702 + 38 = 5740, so the block must hold at least 5740 bytes or that
/// accessor throws ArgumentOutOfRangeException from GetString.
/// </summary>
internal static byte[] EncodedBytes;

/// <summary>
/// Indexed by entry number, 0 through 297. A null slot means the entry has not been decoded yet.
/// Once a slot is set, every later call returns that same string instance.
/// </summary>
internal static string[] CachedStrings;


/// <summary>
/// Every accessor follows the same pattern. It returns the cached slot if set, otherwise it decodes
/// and stores the entry. The first argument to Decode must equal the slot read on the left of ??.
/// If they differ, the accessor keeps decoding on every call, or it overwrites another entry's
/// slot.
/// </summary>
public static string TextEntry000()
{
	// The first entry starts at byte 0. Each later offset is the previous offset plus the previous
	// length, so this entry's 11 bytes put entry 1 at offset 11.
	return CachedStrings[0] ?? TextResources.Decode(0, 0, 11);
}

/// <summary>
/// Offset and length count bytes, not characters. A range must start and end on whole UTF-8
/// sequences; if it cuts one, GetString puts U+FFFD in place of the partial bytes. When the text
/// holds multi-byte characters, the resulting string's Length is smaller than the byte length.
/// </summary>
private static string Decode(int index, int offset, int length)
{
	// When length is 0, GetString returns an empty string, not null. The slot then counts as
	// filled and the entry is not decoded again.
	string text = Encoding.UTF8.GetString(TextResources.EncodedBytes, offset, length);
	// Stores before returning, so the next call for this index takes the cached branch. Two
	// threads that miss at the same time both decode the same bytes and store equal text. The
	// later store replaces the earlier instance.
	TextResources.CachedStrings[index] = text;
	return text;
}

public static string TextEntry001()
{
	// Starts at 11, where entry 0 ends (0 + 11). Entry 2 then starts at 11 + 3 = 14.
	return CachedStrings[1] ?? TextResources.Decode(1, 11, 3);
}

public static string TextEntry002()
{
	return CachedStrings[2] ?? TextResources.Decode(2, 14, 9);
}

public static string TextEntry003()
{
	return CachedStrings[3] ?? TextResources.Decode(3, 23, 15);
}

public static string TextEntry004()
{
	return CachedStrings[4] ?? TextResources.Decode(4, 38, 15);
}

public static string TextEntry005()
{
	return CachedStrings[5] ?? TextResources.Decode(5, 53, 19);
}

public static string TextEntry006()
{
	return CachedStrings[6] ?? TextResources.Decode(6, 72, 15);
}

public static string TextEntry007()
{
	return CachedStrings[7] ?? TextResources.Decode(7, 87, 15);
}

public static string TextEntry008()
{
	return CachedStrings[8] ?? TextResources.Decode(8, 102, 24);
}

public static string TextEntry009()
{
	return CachedStrings[9] ?? TextResources.Decode(9, 126, 16);
}

public static string TextEntry010()
{
	return CachedStrings[10] ?? TextResources.Decode(10, 142, 18);
}

public static string TextEntry011()
{
	return CachedStrings[11] ?? TextResources.Decode(11, 160, 15);
}

public static string TextEntry012()
{
	return CachedStrings[12] ?? TextResources.Decode(12, 175, 20);
}

public static string TextEntry013()
{
	return CachedStrings[13] ?? TextResources.Decode(13, 195, 7);
}

public static string TextEntry014()
{
	return CachedStrings[14] ?? TextResources.Decode(14, 202, 9);
}

public static string TextEntry015()
{
	return CachedStrings[15] ?? TextResources.Decode(15, 211, 8);
}

public static string TextEntry016()
{
	return CachedStrings[16] ?? TextResources.Decode(16, 219, 5);
}

public static string TextEntry017()
{
	return CachedStrings[17] ?? TextResources.Decode(17, 224, 6);
}

public static string TextEntry018()
{
	return CachedStrings[18] ?? TextResources.Decode(18, 230, 10);
}

public static string TextEntry019()
{
	return CachedStrings[19] ?? TextResources.Decode(19, 240, 10);
}

public static string TextEntry020()
{
	return CachedStrings[20] ?? TextResources.Decode(20, 250, 14);
}

public static string TextEntry021()
{
	return CachedStrings[21] ?? TextResources.Decode(21, 264, 10);
}

public static string TextEntry022()
{
	return CachedStrings[22] ?? TextResources.Decode(22, 274, 10);
}

public static string TextEntry023()
{
	return CachedStrings[23] ?? TextResources.Decode(23, 284, 19);
}

public static string TextEntry024()
{
	return CachedStrings[24] ?? TextResources.Decode(24, 303, 11);
}

public static string TextEntry025()
{
	return CachedStrings[25] ?? TextResources.Decode(25, 314, 13);
}

public static string TextEntry026()
{
	return CachedStrings[26] ?? TextResources.Decode(26, 327, 10);
}

public static string TextEntry027()
{
	return CachedStrings[27] ?? TextResources.Decode(27, 337, 15);
}

public static string TextEntry028()
{
	return CachedStrings[28] ?? TextResources.Decode(28, 352, 7);
}

public static string TextEntry029()
{
	return CachedStrings[29] ?? TextResources.Decode(29, 359, 10);
}

public static string TextEntry030()
{
	return CachedStrings[30] ?? TextResources.Decode(30, 369, 12);
}

public static string TextEntry031()
{
	return CachedStrings[31] ?? TextResources.Decode(31, 381, 11);
}

public static string TextEntry032()
{
	return CachedStrings[32] ?? TextResources.Decode(32, 392, 9);
}

public static string TextEntry033()
{
	return CachedStrings[33] ?? TextResources.Decode(33, 401, 16);
}

public static string TextEntry034()
{
	return CachedStrings[34] ?? TextResources.Decode(34, 417, 13);
}

public static string TextEntry035()
{
	return CachedStrings[35] ?? TextResources.Decode(35, 430, 17);
}

public static string TextEntry036()
{
	return CachedStrings[36] ?? TextResources.Decode(36, 447, 16);
}

public static string TextEntry037()
{
	return CachedStrings[37] ?? TextResources.Decode(37, 463, 22);
}

public static string TextEntry038()
{
	return CachedStrings[38] ?? TextResources.Decode(38, 485, 7);
}

public static string TextEntry039()
{
	return CachedStrings[39] ?? TextResources.Decode(39, 492, 8);
}

public static string TextEntry040()
{
	return CachedStrings[40] ?? TextResources.Decode(40, 500, 9);
}

public static string TextEntry041()
{
	return CachedStrings[41] ?? TextResources.Decode(41, 509, 5);
}

public static string TextEntry042()
{
	return CachedStrings[42] ?? TextResources.Decode(42, 514, 10);
}

public static string TextEntry043()
{
	return CachedStrings[43] ?? TextResources.Decode(43, 524, 9);
}

public static string TextEntry044()
{
	return CachedStrings[44] ?? TextResources.Decode(44, 533, 11);
}

public static string TextEntry045()
{
	return CachedStrings[45] ?? TextResources.Decode(45, 544, 9);
}

public static string TextEntry046()
{
	return CachedStrings[46] ?? TextResources.Decode(46, 553, 11);
}

public static string TextEntry047()
{
	return CachedStrings[47] ?? TextResources.Decode(47, 564, 11);
}

public static string TextEntry048()
{
	return CachedStrings[48] ?? TextResources.Decode(48, 575, 12);
}

public static string TextEntry049()
{
	return CachedStrings[49] ?? TextResources.Decode(49, 587, 6);
}

public static string TextEntry050()
{
	return CachedStrings[50] ?? TextResources.Decode(50, 593, 17);
}

public static string TextEntry051()
{
	return CachedStrings[51] ?? TextResources.Decode(51, 610, 8);
}

public static string TextEntry052()
{
	return CachedStrings[52] ?? TextResources.Decode(52, 618, 14);
}

public static string TextEntry053()
{
	return CachedStrings[53] ?? TextResources.Decode(53, 632, 8);
}

public static string TextEntry054()
{
	return CachedStrings[54] ?? TextResources.Decode(54, 640, 15);
}

public static string TextEntry055()
{
	return CachedStrings[55] ?? TextResources.Decode(55, 655, 8);
}

public static string TextEntry056()
{
	return CachedStrings[56] ?? TextResources.Decode(56, 663, 9);
}

public static string TextEntry057()
{
	return CachedStrings[57] ?? TextResources.Decode(57, 672, 4);
}

public static string TextEntry058()
{
	return CachedStrings[58] ?? TextResources.Decode(58, 676, 9);
}

public static string TextEntry059()
{
	return CachedStrings[59] ?? TextResources.Decode(59, 685, 9);
}

public static string TextEntry060()
{
	return CachedStrings[60] ?? TextResources.Decode(60, 694, 10);
}

public static string TextEntry061()
{
	return CachedStrings[61] ?? TextResources.Decode(61, 704, 10);
}

public static string TextEntry062()
{
	return CachedStrings[62] ?? TextResources.Decode(62, 714, 12);
}

public static string TextEntry063()
{
	return CachedStrings[63] ?? TextResources.Decode(63, 726, 7);
}

public static string TextEntry064()
{
	return CachedStrings[64] ?? TextResources.Decode(64, 733, 9);
}

public static string TextEntry065()
{
	return CachedStrings[65] ?? TextResources.Decode(65, 742, 11);
}

public static string TextEntry066()
{
	return CachedStrings[66] ?? TextResources.Decode(66, 753, 5);
}

public static string TextEntry067()
{
	return CachedStrings[67] ?? TextResources.Decode(67, 758, 11);
}

public static string TextEntry068()
{
	return CachedStrings[68] ?? TextResources.Decode(68, 769, 7);
}

public static string TextEntry069()
{
	return CachedStrings[69] ?? TextResources.Decode(69, 776, 11);
}

public static string TextEntry070()
{
	return CachedStrings[70] ?? TextResources.Decode(70, 787, 5);
}

public static string TextEntry071()
{
	// The block is ordered by entry number, so a long entry only shifts the offsets after it.
	// Entry 72 starts at 792 + 58 = 850.
	return CachedStrings[71] ?? TextResources.Decode(71, 792, 58);
}

public static string TextEntry072()
{
	return CachedStrings[72] ?? TextResources.Decode(72, 850, 74);
}

public static string TextEntry073()
{
	return CachedStrings[73] ?? TextResources.Decode(73, 924, 8);
}

public static string TextEntry074()
{
	return CachedStrings[74] ?? TextResources.Decode(74, 932, 10);
}

public static string TextEntry075()
{
	return CachedStrings[75] ?? TextResources.Decode(75, 942, 9);
}

public static string TextEntry076()
{
	return CachedStrings[76] ?? TextResources.Decode(76, 951, 5);
}

public static string TextEntry077()
{
	return CachedStrings[77] ?? TextResources.Decode(77, 956, 6);
}

public static string TextEntry078()
{
	return CachedStrings[78] ?? TextResources.Decode(78, 962, 11);
}

public static string TextEntry079()
{
	return CachedStrings[79] ?? TextResources.Decode(79, 973, 11);
}

public static string TextEntry080()
{
	return CachedStrings[80] ?? TextResources.Decode(80, 984, 15);
}

public static string TextEntry081()
{
	return CachedStrings[81] ?? TextResources.Decode(81, 999, 11);
}

public static string TextEntry082()
{
	return CachedStrings[82] ?? TextResources.Decode(82, 1010, 11);
}

public static string TextEntry083()
{
	return CachedStrings[83] ?? TextResources.Decode(83, 1021, 20);
}

public static string TextEntry084()
{
	return CachedStrings[84] ?? TextResources.Decode(84, 1041, 12);
}

public static string TextEntry085()
{
	return CachedStrings[85] ?? TextResources.Decode(85, 1053, 14);
}

public static string TextEntry086()
{
	return CachedStrings[86] ?? TextResources.Decode(86, 1067, 11);
}

public static string TextEntry087()
{
	return CachedStrings[87] ?? TextResources.Decode(87, 1078, 16);
}

public static string TextEntry088()
{
	return CachedStrings[88] ?? TextResources.Decode(88, 1094, 7);
}

public static string TextEntry089()
{
	return CachedStrings[89] ?? TextResources.Decode(89, 1101, 11);
}

public static string TextEntry090()
{
	return CachedStrings[90] ?? TextResources.Decode(90, 1112, 13);
}

public static string TextEntry091()
{
	return CachedStrings[91] ?? TextResources.Decode(91, 1125, 12);
}

public static string TextEntry092()
{
	return CachedStrings[92] ?? TextResources.Decode(92, 1137, 10);
}

public static string TextEntry093()
{
	return CachedStrings[93] ?? TextResources.Decode(93, 1147, 17);
}

public static string TextEntry094()
{
	return CachedStrings[94] ?? TextResources.Decode(94, 1164, 13);
}

public static string TextEntry095()
{
	return CachedStrings[95] ?? TextResources.Decode(95, 1177, 18);
}

public static string TextEntry096()
{
	return CachedStrings[96] ?? TextResources.Decode(96, 1195, 17);
}

public static string TextEntry097()
{
	return CachedStrings[97] ?? TextResources.Decode(97, 1212, 23);
}

public static string TextEntry098()
{
	return CachedStrings[98] ?? TextResources.Decode(98, 1235, 7);
}

public static string TextEntry099()
{
	return CachedStrings[99] ?? TextResources.Decode(99, 1242, 9);
}

public static string TextEntry100()
{
	return CachedStrings[100] ?? TextResources.Decode(100, 1251, 10);
}

public static string TextEntry101()
{
	return CachedStrings[101] ?? TextResources.Decode(101, 1261, 5);
}

public static string TextEntry102()
{
	return CachedStrings[102] ?? TextResources.Decode(102, 1266, 11);
}

public static string TextEntry103()
{
	return CachedStrings[103] ?? TextResources.Decode(103, 1277, 10);
}

public static string TextEntry104()
{
	return CachedStrings[104] ?? TextResources.Decode(104, 1287, 12);
}

public static string TextEntry105()
{
	return CachedStrings[105] ?? TextResources.Decode(105, 1299, 10);
}

public static string TextEntry106()
{
	return CachedStrings[106] ?? TextResources.Decode(106, 1309, 12);
}

public static string TextEntry107()
{
	return CachedStrings[107] ?? TextResources.Decode(107, 1321, 12);
}

public static string TextEntry108()
{
	return CachedStrings[108] ?? TextResources.Decode(108, 1333, 13);
}

public static string TextEntry109()
{
	return CachedStrings[109] ?? TextResources.Decode(109, 1346, 6);
}

public static string TextEntry110()
{
	return CachedStrings[110] ?? TextResources.Decode(110, 1352, 19);
}

public static string TextEntry111()
{
	return CachedStrings[111] ?? TextResources.Decode(111, 1371, 9);
}

public static string TextEntry112()
{
	return CachedStrings[112] ?? TextResources.Decode(112, 1380, 15);
}

public static string TextEntry113()
{
	return CachedStrings[113] ?? TextResources.Decode(113, 1395, 9);
}

public static string TextEntry114()
{
	return CachedStrings[114] ?? TextResources.Decode(114, 1404, 16);
}

public static string TextEntry115()
{
	return CachedStrings[115] ?? TextResources.Decode(115, 1420, 8);
}

public static string TextEntry116()
{
	return CachedStrings[116] ?? TextResources.Decode(116, 1428, 10);
}

public static string TextEntry117()
{
	return CachedStrings[117] ?? TextResources.Decode(117, 1438, 4);
}

public static string TextEntry118()
{
	return CachedStrings[118] ?? TextResources.Decode(118, 1442, 10);
}

public static string TextEntry119()
{
	return CachedStrings[119] ?? TextResources.Decode(119, 1452, 10);
}

public static string TextEntry120()
{
	return CachedStrings[120] ?? TextResources.Decode(120, 1462, 11);
}

public static string TextEntry121()
{
	return CachedStrings[121] ?? TextResources.Decode(121, 1473, 10);
}

public static string TextEntry122()
{
	return CachedStrings[122] ?? TextResources.Decode(122, 1483, 13);
}

public static string TextEntry123()
{
	return CachedStrings[123] ?? TextResources.Decode(123, 1496, 7);
}

public static string TextEntry124()
{
	return CachedStrings[124] ?? TextResources.Decode(124, 1503, 9);
}

public static string TextEntry125()
{
	return CachedStrings[125] ?? TextResources.Decode(125, 1512, 12);
}

public static string TextEntry126()
{
	return CachedStrings[126] ?? TextResources.Decode(126, 1524, 5);
}

public static string TextEntry127()
{
	return CachedStrings[127] ?? TextResources.Decode(127, 1529, 13);
}

public static string TextEntry128()
{
	return CachedStrings[128] ?? TextResources.Decode(128, 1542, 7);
}

public static string TextEntry129()
{
	return CachedStrings[129] ?? TextResources.Decode(129, 1549, 12);
}

public static string TextEntry130()
{
	return CachedStrings[130] ?? TextResources.Decode(130, 1561, 6);
}

public static string TextEntry131()
{
	return CachedStrings[131] ?? TextResources.Decode(131, 1567, 13);
}

public static string TextEntry132()
{
	return CachedStrings[132] ?? TextResources.Decode(132, 1580, 50);
}

public static string TextEntry133()
{
	return CachedStrings[133] ?? TextResources.Decode(133, 1630, 41);
}

public static string TextEntry134()
{
	return CachedStrings[134] ?? TextResources.Decode(134, 1671, 55);
}

public static string TextEntry135()
{
	return CachedStrings[135] ?? TextResources.Decode(135, 1726, 6);
}

public static string TextEntry136()
{
	return CachedStrings[136] ?? TextResources.Decode(136, 1732, 49);
}

public static string TextEntry137()
{
	return CachedStrings[137] ?? TextResources.Decode(137, 1781, 16);
}

public static string TextEntry138()
{
	return CachedStrings[138] ?? TextResources.Decode(138, 1797, 18);
}

public static string TextEntry139()
{
	return CachedStrings[139] ?? TextResources.Decode(139, 1815, 28);
}

public static string TextEntry140()
{
	return CachedStrings[140] ?? TextResources.Decode(140, 1843, 21);
}

public static string TextEntry141()
{
	return CachedStrings[141] ?? TextResources.Decode(141, 1864, 50);
}

public static string TextEntry142()
{
	return CachedStrings[142] ?? TextResources.Decode(142, 1914, 18);
}

public static string TextEntry143()
{
	return CachedStrings[143] ?? TextResources.Decode(143, 1932, 4);
}

public static string TextEntry144()
{
	return CachedStrings[144] ?? TextResources.Decode(144, 1936, 9);
}

public static string TextEntry145()
{
	return CachedStrings[145] ?? TextResources.Decode(145, 1945, 37);
}

public static string TextEntry146()
{
	return CachedStrings[146] ?? TextResources.Decode(146, 1982, 9);
}

public static string TextEntry147()
{
	return CachedStrings[147] ?? TextResources.Decode(147, 1991, 18);
}

public static string TextEntry148()
{
	return CachedStrings[148] ?? TextResources.Decode(148, 2009, 21);
}

public static string TextEntry149()
{
	return CachedStrings[149] ?? TextResources.Decode(149, 2030, 2);
}

public static string TextEntry150()
{
	return CachedStrings[150] ?? TextResources.Decode(150, 2032, 85);
}

public static string TextEntry151()
{
	return CachedStrings[151] ?? TextResources.Decode(151, 2117, 5);
}

public static string TextEntry152()
{
	return CachedStrings[152] ?? TextResources.Decode(152, 2122, 84);
}

public static string TextEntry153()
{
	return CachedStrings[153] ?? TextResources.Decode(153, 2206, 26);
}

public static string TextEntry154()
{
	return CachedStrings[154] ?? TextResources.Decode(154, 2232, 4);
}

public static string TextEntry155()
{
	return CachedStrings[155] ?? TextResources.Decode(155, 2236, 4);
}

public static string TextEntry156()
{
	return CachedStrings[156] ?? TextResources.Decode(156, 2240, 61);
}

public static string TextEntry157()
{
	return CachedStrings[157] ?? TextResources.Decode(157, 2301, 13);
}

public static string TextEntry158()
{
	return CachedStrings[158] ?? TextResources.Decode(158, 2314, 61);
}

public static string TextEntry159()
{
	return CachedStrings[159] ?? TextResources.Decode(159, 2375, 26);
}

public static string TextEntry160()
{
	return CachedStrings[160] ?? TextResources.Decode(160, 2401, 6);
}

public static string TextEntry161()
{
	return CachedStrings[161] ?? TextResources.Decode(161, 2407, 13);
}

public static string TextEntry162()
{
	return CachedStrings[162] ?? TextResources.Decode(162, 2420, 36);
}

public static string TextEntry163()
{
	return CachedStrings[163] ?? TextResources.Decode(163, 2456, 53);
}

public static string TextEntry164()
{
	return CachedStrings[164] ?? TextResources.Decode(164, 2509, 54);
}

public static string TextEntry165()
{
	return CachedStrings[165] ?? TextResources.Decode(165, 2563, 14);
}

public static string TextEntry166()
{
	return CachedStrings[166] ?? TextResources.Decode(166, 2577, 98);
}

public static string TextEntry167()
{
	return CachedStrings[167] ?? TextResources.Decode(167, 2675, 18);
}

public static string TextEntry168()
{
	return CachedStrings[168] ?? TextResources.Decode(168, 2693, 32);
}

public static string TextEntry169()
{
	return CachedStrings[169] ?? TextResources.Decode(169, 2725, 29);
}

public static string TextEntry170()
{
	return CachedStrings[170] ?? TextResources.Decode(170, 2754, 37);
}

public static string TextEntry171()
{
	return CachedStrings[171] ?? TextResources.Decode(171, 2791, 25);
}

public static string TextEntry172()
{
	// This is a zero-length entry at 2816. It yields an empty string and leaves the running offset
	// unchanged.
	return CachedStrings[172] ?? TextResources.Decode(172, 2816, 0);
}

public static string TextEntry173()
{
	// Shares offset 2816 with entry 172 because that entry takes no bytes (2816 + 0). If bytes are
	// ever added to entry 172, this offset and every later one must grow by the same amount.
	return CachedStrings[173] ?? TextResources.Decode(173, 2816, 14);
}

public static string TextEntry174()
{
	return CachedStrings[174] ?? TextResources.Decode(174, 2830, 58);
}

public static string TextEntry175()
{
	return CachedStrings[175] ?? TextResources.Decode(175, 2888, 9);
}

public static string TextEntry176()
{
	return CachedStrings[176] ?? TextResources.Decode(176, 2897, 51);
}

public static string TextEntry177()
{
	return CachedStrings[177] ?? TextResources.Decode(177, 2948, 36);
}

public static string TextEntry178()
{
	// Entries 178 and 179 are one byte each, at 2984 and 2985. A single byte decodes to one
	// character only when it is below 0x80. A lone byte of 0x80 or above becomes U+FFFD.
	return CachedStrings[178] ?? TextResources.Decode(178, 2984, 1);
}

public static string TextEntry179()
{
	return CachedStrings[179] ?? TextResources.Decode(179, 2985, 1);
}

public static string TextEntry180()
{
	return CachedStrings[180] ?? TextResources.Decode(180, 2986, 4);
}

public static string TextEntry181()
{
	return CachedStrings[181] ?? TextResources.Decode(181, 2990, 40);
}

public static string TextEntry182()
{
	return CachedStrings[182] ?? TextResources.Decode(182, 3030, 11);
}

public static string TextEntry183()
{
	return CachedStrings[183] ?? TextResources.Decode(183, 3041, 11);
}

public static string TextEntry184()
{
	return CachedStrings[184] ?? TextResources.Decode(184, 3052, 13);
}

public static string TextEntry185()
{
	return CachedStrings[185] ?? TextResources.Decode(185, 3065, 22);
}

public static string TextEntry186()
{
	return CachedStrings[186] ?? TextResources.Decode(186, 3087, 38);
}

public static string TextEntry187()
{
	return CachedStrings[187] ?? TextResources.Decode(187, 3125, 3);
}

public static string TextEntry188()
{
	return CachedStrings[188] ?? TextResources.Decode(188, 3128, 10);
}

public static string TextEntry189()
{
	return CachedStrings[189] ?? TextResources.Decode(189, 3138, 14);
}

public static string TextEntry190()
{
	return CachedStrings[190] ?? TextResources.Decode(190, 3152, 13);
}

public static string TextEntry191()
{
	return CachedStrings[191] ?? TextResources.Decode(191, 3165, 10);
}

public static string TextEntry192()
{
	return CachedStrings[192] ?? TextResources.Decode(192, 3175, 11);
}

public static string TextEntry193()
{
	return CachedStrings[193] ?? TextResources.Decode(193, 3186, 8);
}

public static string TextEntry194()
{
	return CachedStrings[194] ?? TextResources.Decode(194, 3194, 15);
}

public static string TextEntry195()
{
	return CachedStrings[195] ?? TextResources.Decode(195, 3209, 14);
}

public static string TextEntry196()
{
	return CachedStrings[196] ?? TextResources.Decode(196, 3223, 16);
}

public static string TextEntry197()
{
	return CachedStrings[197] ?? TextResources.Decode(197, 3239, 14);
}

public static string TextEntry198()
{
	return CachedStrings[198] ?? TextResources.Decode(198, 3253, 16);
}

public static string TextEntry199()
{
	return CachedStrings[199] ?? TextResources.Decode(199, 3269, 16);
}

public static string TextEntry200()
{
	return CachedStrings[200] ?? TextResources.Decode(200, 3285, 17);
}

public static string TextEntry201()
{
	return CachedStrings[201] ?? TextResources.Decode(201, 3302, 11);
}

public static string TextEntry202()
{
	return CachedStrings[202] ?? TextResources.Decode(202, 3313, 14);
}

public static string TextEntry203()
{
	return CachedStrings[203] ?? TextResources.Decode(203, 3327, 21);
}

public static string TextEntry204()
{
	return CachedStrings[204] ?? TextResources.Decode(204, 3348, 22);
}

public static string TextEntry205()
{
	return CachedStrings[205] ?? TextResources.Decode(205, 3370, 19);
}

public static string TextEntry206()
{
	return CachedStrings[206] ?? TextResources.Decode(206, 3389, 16);
}

public static string TextEntry207()
{
	return CachedStrings[207] ?? TextResources.Decode(207, 3405, 18);
}

public static string TextEntry208()
{
	return CachedStrings[208] ?? TextResources.Decode(208, 3423, 16);
}

public static string TextEntry209()
{
	return CachedStrings[209] ?? TextResources.Decode(209, 3439, 14);
}

public static string TextEntry210()
{
	return CachedStrings[210] ?? TextResources.Decode(210, 3453, 21);
}

public static string TextEntry211()
{
	return CachedStrings[211] ?? TextResources.Decode(211, 3474, 16);
}

public static string TextEntry212()
{
	return CachedStrings[212] ?? TextResources.Decode(212, 3490, 16);
}

public static string TextEntry213()
{
	return CachedStrings[213] ?? TextResources.Decode(213, 3506, 22);
}

public static string TextEntry214()
{
	return CachedStrings[214] ?? TextResources.Decode(214, 3528, 27);
}

public static string TextEntry215()
{
	return CachedStrings[215] ?? TextResources.Decode(215, 3555, 13);
}

public static string TextEntry216()
{
	return CachedStrings[216] ?? TextResources.Decode(216, 3568, 14);
}

public static string TextEntry217()
{
	return CachedStrings[217] ?? TextResources.Decode(217, 3582, 12);
}

public static string TextEntry218()
{
	return CachedStrings[218] ?? TextResources.Decode(218, 3594, 15);
}

public static string TextEntry219()
{
	return CachedStrings[219] ?? TextResources.Decode(219, 3609, 17);
}

public static string TextEntry220()
{
	return CachedStrings[220] ?? TextResources.Decode(220, 3626, 13);
}

public static string TextEntry221()
{
	return CachedStrings[221] ?? TextResources.Decode(221, 3639, 15);
}

public static string TextEntry222()
{
	return CachedStrings[222] ?? TextResources.Decode(222, 3654, 17);
}

public static string TextEntry223()
{
	return CachedStrings[223] ?? TextResources.Decode(223, 3671, 16);
}

public static string TextEntry224()
{
	return CachedStrings[224] ?? TextResources.Decode(224, 3687, 10);
}

public static string TextEntry225()
{
	return CachedStrings[225] ?? TextResources.Decode(225, 3697, 16);
}

public static string TextEntry226()
{
	return CachedStrings[226] ?? TextResources.Decode(226, 3713, 12);
}

public static string TextEntry227()
{
	return CachedStrings[227] ?? TextResources.Decode(227, 3725, 16);
}

public static string TextEntry228()
{
	return CachedStrings[228] ?? TextResources.Decode(228, 3741, 11);
}

public static string TextEntry229()
{
	return CachedStrings[229] ?? TextResources.Decode(229, 3752, 8);
}

public static string TextEntry230()
{
	return CachedStrings[230] ?? TextResources.Decode(230, 3760, 12);
}

public static string TextEntry231()
{
	return CachedStrings[231] ?? TextResources.Decode(231, 3772, 14);
}

public static string TextEntry232()
{
	return CachedStrings[232] ?? TextResources.Decode(232, 3786, 12);
}

public static string TextEntry233()
{
	return CachedStrings[233] ?? TextResources.Decode(233, 3798, 10);
}

public static string TextEntry234()
{
	return CachedStrings[234] ?? TextResources.Decode(234, 3808, 13);
}

public static string TextEntry235()
{
	return CachedStrings[235] ?? TextResources.Decode(235, 3821, 12);
}

public static string TextEntry236()
{
	return CachedStrings[236] ?? TextResources.Decode(236, 3833, 12);
}

public static string TextEntry237()
{
	return CachedStrings[237] ?? TextResources.Decode(237, 3845, 15);
}

public static string TextEntry238()
{
	return CachedStrings[238] ?? TextResources.Decode(238, 3860, 14);
}

public static string TextEntry239()
{
	return CachedStrings[239] ?? TextResources.Decode(239, 3874, 15);
}

public static string TextEntry240()
{
	return CachedStrings[240] ?? TextResources.Decode(240, 3889, 24);
}

public static string TextEntry241()
{
	return CachedStrings[241] ?? TextResources.Decode(241, 3913, 9);
}

public static string TextEntry242()
{
	return CachedStrings[242] ?? TextResources.Decode(242, 3922, 14);
}

public static string TextEntry243()
{
	return CachedStrings[243] ?? TextResources.Decode(243, 3936, 16);
}

public static string TextEntry244()
{
	return CachedStrings[244] ?? TextResources.Decode(244, 3952, 17);
}

public static string TextEntry245()
{
	return CachedStrings[245] ?? TextResources.Decode(245, 3969, 14);
}

public static string TextEntry246()
{
	return CachedStrings[246] ?? TextResources.Decode(246, 3983, 15);
}

public static string TextEntry247()
{
	return CachedStrings[247] ?? TextResources.Decode(247, 3998, 10);
}

public static string TextEntry248()
{
	// This is the longest entry, 624 bytes from 4008 to 4631. Entry 249 therefore starts at 4008 +
	// 624 = 4632.
	return CachedStrings[248] ?? TextResources.Decode(248, 4008, 624);
}

public static string TextEntry249()
{
	return CachedStrings[249] ?? TextResources.Decode(249, 4632, 2);
}

public static string TextEntry250()
{
	return CachedStrings[250] ?? TextResources.Decode(250, 4634, 1);
}

public static string TextEntry251()
{
	return CachedStrings[251] ?? TextResources.Decode(251, 4635, 72);
}

public static string TextEntry252()
{
	return CachedStrings[252] ?? TextResources.Decode(252, 4707, 20);
}

public static string TextEntry253()
{
	return CachedStrings[253] ?? TextResources.Decode(253, 4727, 12);
}

public static string TextEntry254()
{
	return CachedStrings[254] ?? TextResources.Decode(254, 4739, 50);
}

public static string TextEntry255()
{
	return CachedStrings[255] ?? TextResources.Decode(255, 4789, 6);
}

public static string TextEntry256()
{
	return CachedStrings[256] ?? TextResources.Decode(256, 4795, 11);
}

public static string TextEntry257()
{
	return CachedStrings[257] ?? TextResources.Decode(257, 4806, 16);
}

public static string TextEntry258()
{
	return CachedStrings[258] ?? TextResources.Decode(258, 4822, 38);
}

public static string TextEntry259()
{
	return CachedStrings[259] ?? TextResources.Decode(259, 4860, 5);
}

public static string TextEntry260()
{
	return CachedStrings[260] ?? TextResources.Decode(260, 4865, 12);
}

public static string TextEntry261()
{
	return CachedStrings[261] ?? TextResources.Decode(261, 4877, 7);
}

public static string TextEntry262()
{
	return CachedStrings[262] ?? TextResources.Decode(262, 4884, 25);
}

public static string TextEntry263()
{
	return CachedStrings[263] ?? TextResources.Decode(263, 4909, 25);
}

public static string TextEntry264()
{
	return CachedStrings[264] ?? TextResources.Decode(264, 4934, 1);
}

public static string TextEntry265()
{
	return CachedStrings[265] ?? TextResources.Decode(265, 4935, 15);
}

public static string TextEntry266()
{
	return CachedStrings[266] ?? TextResources.Decode(266, 4950, 4);
}

public static string TextEntry267()
{
	return CachedStrings[267] ?? TextResources.Decode(267, 4954, 23);
}

public static string TextEntry268()
{
	return CachedStrings[268] ?? TextResources.Decode(268, 4977, 23);
}

public static string TextEntry269()
{
	return CachedStrings[269] ?? TextResources.Decode(269, 5000, 14);
}

public static string TextEntry270()
{
	return CachedStrings[270] ?? TextResources.Decode(270, 5014, 25);
}

public static string TextEntry271()
{
	return CachedStrings[271] ?? TextResources.Decode(271, 5039, 60);
}

public static string TextEntry272()
{
	return CachedStrings[272] ?? TextResources.Decode(272, 5099, 12);
}

public static string TextEntry273()
{
	return CachedStrings[273] ?? TextResources.Decode(273, 5111, 13);
}

public static string TextEntry274()
{
	return CachedStrings[274] ?? TextResources.Decode(274, 5124, 32);
}

public static string TextEntry275()
{
	return CachedStrings[275] ?? TextResources.Decode(275, 5156, 16);
}

public static string TextEntry276()
{
	return CachedStrings[276] ?? TextResources.Decode(276, 5172, 52);
}

public static string TextEntry277()
{
	return CachedStrings[277] ?? TextResources.Decode(277, 5224, 10);
}

public static string TextEntry278()
{
	return CachedStrings[278] ?? TextResources.Decode(278, 5234, 13);
}

public static string TextEntry279()
{
	return CachedStrings[279] ?? TextResources.Decode(279, 5247, 15);
}

public static string TextEntry280()
{
	return CachedStrings[280] ?? TextResources.Decode(280, 5262, 10);
}

public static string TextEntry281()
{
	return CachedStrings[281] ?? TextResources.Decode(281, 5272, 46);
}

public static string TextEntry282()
{
	return CachedStrings[282] ?? TextResources.Decode(282, 5318, 14);
}

public static string TextEntry283()
{
	return CachedStrings[283] ?? TextResources.Decode(283, 5332, 52);
}

public static string TextEntry284()
{
	return CachedStrings[284] ?? TextResources.Decode(284, 5384, 18);
}

public static string TextEntry285()
{
	return CachedStrings[285] ?? TextResources.Decode(285, 5402, 29);
}

public static string TextEntry286()
{
	return CachedStrings[286] ?? TextResources.Decode(286, 5431, 22);
}

public static string TextEntry287()
{
	return CachedStrings[287] ?? TextResources.Decode(287, 5453, 14);
}

public static string TextEntry288()
{
	return CachedStrings[288] ?? TextResources.Decode(288, 5467, 45);
}

public static string TextEntry289()
{
	return CachedStrings[289] ?? TextResources.Decode(289, 5512, 29);
}

public static string TextEntry290()
{
	return CachedStrings[290] ?? TextResources.Decode(290, 5541, 20);
}

public static string TextEntry291()
{
	return CachedStrings[291] ?? TextResources.Decode(291, 5561, 18);
}

public static string TextEntry292()
{
	return CachedStrings[292] ?? TextResources.Decode(292, 5579, 19);
}

public static string TextEntry293()
{
	return CachedStrings[293] ?? TextResources.Decode(293, 5598, 23);
}

public static string TextEntry294()
{
	return CachedStrings[294] ?? TextResources.Decode(294, 5621, 5);
}

public static string TextEntry295()
{
	return CachedStrings[295] ?? TextResources.Decode(295, 5626, 56);
}

public static string TextEntry296()
{
	return CachedStrings[296] ?? TextResources.Decode(296, 5682, 20);
}

public static string TextEntry297()
{
	// This is the last entry. Its range ends at 5702 + 38 = 5740, which is the minimum size the
	// byte block must have.
	return CachedStrings[297] ?? TextResources.Decode(297, 5702, 38);
}

/// <summary>
/// The runtime runs this once, before the first access to any static member of the class. So the
/// cache exists and the block is already decoded when any accessor first reads them.
/// </summary>
static TextResources()
{
	// The size must equal the number of accessors, 298 for entries 0 through 297. A smaller array
	// makes the highest accessors throw IndexOutOfRangeException; a larger one leaves slots that
	// are never used.
	TextResources.CachedStrings = new string[298];
	// The stored bytes are the UTF-8 text with each byte XORed with its own position and with 170.
	// Entries are laid out in accessor order with no separators, because offsets and lengths mark
	// the boundaries.
	TextResources.EncodedBytes = new byte[]
	{
		235, 222, 220, 193, 252, 202, 221, 216, 199, 208, 212, 129, 221, 135, 229, 198, 206, 210, 215, 215, 158, 130, 156, 145, 146, 227, 194, 222, 210, 194, 215, 193, 193, 238, 241, 169, 179, 175, 160, 173, 199, 231, 233, 245, 239, 232, 234, 206, 255, 226, 184, 164, 190, 179, 188, 212, 252, 224, 228, 240, 250, 251, 245, 225,
		131, 132, 134, 160, 138, 207, 209, 205, 206, 195, 164, 132, 144, 142, 135, 128, 180, 154, 149, 156, 222, 194, 220, 209, 210, 178, 128, 129, 160, 146, 134, 134, 163, 164, 166, 233, 243, 239, 224, 237, 143, 162, 174, 160, 161, 162, 141, 171, 169, 175, 185, 181, 178, 190, 168, 180, 189, 189, 163, 241, 235, 247, 248, 245,
		105, 74, 68, 69, 76, 78, 79, 70, 119, 81, 73, 1, 27, 7, 8, 5, 121, 90, 84, 85, 92, 94, 95, 86, 97, 71, 81, 69, 83, 23, 9, 21, 38, 43, 76, 108, 120, 102, 111, 104, 65, 108, 100, 100, 38, 58, 36, 41, 58, 82, 118, 106, 106, 126, 112, 113, 115, 103, 121, 126, 120, 92, 113, 108,
		74, 86, 72, 60, 29, 10, 30, 38, 7, 26, 38, 8, 20, 20, 16, 43, 27, 22, 29, 53, 31, 12, 8, 51, 19, 30, 21, 52, 27, 22, 29, 25, 11, 40, 60, 32, 33, 33, 28, 63, 45, 39, 53, 34, 50, 12, 33, 60, 31, 63, 49, 45, 55, 48, 50, 22, 55, 42, 25, 63, 37, 35, 53, 57,
		198, 202, 220, 192, 193, 193, 229, 201, 230, 198, 214, 200, 197, 194, 234, 196, 215, 222, 249, 201, 206, 233, 217, 207, 193, 218, 223, 223, 251, 214, 218, 212, 237, 238, 193, 231, 253, 251, 237, 225, 238, 226, 244, 232, 233, 233, 247, 198, 251, 247, 244, 251, 255, 252, 247, 200, 224, 250, 211, 240, 250, 251, 246, 244,
		137, 128, 187, 157, 143, 155, 137, 169, 135, 149, 137, 130, 131, 164, 139, 129, 159, 178, 150, 138, 138, 158, 144, 145, 147, 135, 153, 158, 152, 188, 145, 140, 134, 162, 171, 172, 160, 188, 169, 158, 167, 177, 182, 164, 180, 147, 173, 168, 191, 148, 190, 191, 178, 182, 178, 184, 158, 182, 177, 162, 179, 155, 181, 166,
		94, 104, 64, 76, 77, 68, 69, 67, 107, 80, 99, 84, 84, 85, 65, 75, 78, 107, 93, 75, 83, 94, 82, 88, 92, 71, 127, 87, 80, 91, 93, 91, 111, 66, 102, 122, 122, 110, 96, 97, 99, 119, 105, 110, 104, 116, 81, 118, 127, 127, 81, 119, 109, 107, 125, 113, 126, 114, 100, 120, 121, 121, 103, 88,
		11, 19, 33, 7, 29, 27, 13, 1, 14, 2, 20, 8, 9, 9, 23, 36, 12, 26, 17, 21, 31, 29, 16, 24, 59, 29, 3, 5, 23, 27, 24, 20, 62, 34, 39, 39, 61, 25, 41, 63, 49, 42, 47, 47, 15, 52, 55, 48, 63, 63, 25, 45, 27, 39, 44, 52, 32, 54, 35, 16, 34, 1, 53, 57,
		195, 207, 228, 192, 205, 202, 194, 222, 199, 232, 197, 216, 246, 213, 203, 193, 207, 216, 204, 240, 218, 239, 206, 210, 214, 198, 211, 197, 248, 214, 217, 208, 207, 239, 225, 253, 231, 224, 226, 196, 230, 198, 228, 232, 242, 238, 235, 235, 212, 250, 245, 252, 223, 243, 240, 216, 246, 250, 228, 248, 249, 249, 231, 217,
		131, 136, 141, 135, 157, 138, 161, 130, 134, 134, 140, 178, 146, 134, 144, 144, 137, 184, 144, 156, 157, 148, 189, 155, 134, 150, 130, 162, 147, 148, 155, 155, 174, 184, 156, 172, 189, 187, 129, 162, 166, 166, 129, 180, 178, 175, 171, 183, 179, 161, 189, 189, 139, 172, 185, 175, 135, 160, 181, 163, 149, 184, 176, 176,
		124, 78, 90, 64, 72, 70, 79, 76, 86, 74, 79, 79, 115, 85, 77, 108, 84, 79, 93, 75, 72, 94, 80, 120, 74, 67, 89, 67, 83, 68, 125, 91, 65, 98, 102, 109, 92, 106, 125, 120, 103, 112, 116, 72, 98, 87, 113, 103, 118, 114, 123, 82, 123, 102, 76, 111, 123, 101, 113, 101, 115, 92, 113, 108,
		43, 8, 28, 0, 24, 14, 24, 4, 13, 13, 33, 2, 18, 14, 18, 4, 14, 18, 23, 23, 55, 27, 44, 28, 11, 31, 31, 16, 18, 36, 29, 18, 36, 42, 60, 60, 60, 42, 13, 46, 33, 38, 51, 50, 18, 40, 47, 32, 52, 23, 61, 56, 45, 58, 16, 60, 33, 39, 3, 52, 51, 57, 1, 33,
		201, 228, 206, 207, 194, 198, 194, 200, 238, 194, 211, 213, 244, 194, 200, 192, 219, 200, 221, 242, 219, 198, 245, 217, 230, 219, 213, 145, 213, 216, 218, 195, 239, 249, 252, 236, 252, 175, 171, 246, 178, 254, 167, 161, 239, 244, 164, 235, 245, 239, 184, 250, 241, 242, 236, 252, 230, 250, 242, 253, 243, 183, 227, 252,
		158, 131, 200, 157, 134, 138, 204, 153, 155, 147, 133, 193, 193, 156, 213, 152, 221, 213, 172, 145, 155, 223, 159, 146, 156, 133, 149, 131, 130, 146, 134, 213, 237, 176, 248, 180, 233, 239, 175, 172, 172, 173, 175, 181, 230, 181, 161, 177, 175, 169, 182, 249, 176, 170, 176, 177, 242, 188, 162, 241, 183, 247, 158, 166,
		69, 69, 107, 70, 64, 89, 73, 95, 86, 70, 82, 103, 71, 68, 80, 74, 72, 66, 24, 80, 80, 76, 72, 92, 92, 80, 85, 31, 67, 68, 81, 71, 85, 96, 109, 112, 104, 102, 126, 126, 118, 92, 110, 96, 107, 98, 104, 100, 105, 111, 71, 119, 127, 114, 121, 120, 127, 114, 121, 125, 119, 116, 96, 124,
		5, 5, 24, 27, 1, 11, 25, 14, 22, 60, 11, 4, 31, 2, 0, 12, 14, 18, 23, 23, 33, 20, 25, 4, 27, 29, 3, 5, 23, 27, 24, 20, 62, 34, 39, 39, 17, 38, 40, 41, 39, 53, 41, 34, 35, 24, 42, 36, 55, 62, 57, 41, 46, 0, 42, 56, 32, 32, 57, 62, 56, 58, 53, 59,
		203, 204, 205, 246, 199, 193, 223, 217, 195, 207, 204, 192, 210, 206, 203, 203, 201, 216, 217, 213, 210, 221, 221, 222, 217, 236, 197, 195, 223, 212, 213, 217, 230, 233, 233, 234, 229, 208, 255, 249, 227, 247, 229, 229, 227, 241, 237, 230, 255, 196, 251, 246, 250, 250, 245, 243, 225, 231, 241, 253, 250, 246, 224, 252,
		133, 133, 183, 130, 139, 150, 128, 132, 129, 134, 142, 146, 131, 148, 129, 151, 140, 158, 138, 166, 138, 150, 145, 152, 157, 149, 150, 157, 159, 153, 145, 170, 166, 174, 169, 186, 171, 163, 173, 190, 182, 156, 163, 169, 163, 164, 175, 172, 180, 178, 171, 134, 189, 170, 174, 175, 183, 189, 164, 161, 179, 165, 185, 180,
		68, 78, 70, 93, 113, 64, 74, 75, 78, 74, 78, 68, 79, 73, 87, 81, 91, 87, 84, 88, 74, 86, 83, 83, 65, 70, 67, 84, 82, 104, 93, 91, 121, 127, 105, 101, 98, 110, 120, 100, 109, 109, 115, 108, 103, 127, 91, 108, 116, 104, 108, 120, 114, 115, 125, 105, 123, 124, 126, 98, 119, 97, 117, 124,
		6, 10, 10, 5, 11, 48, 5, 3, 17, 23, 1, 13, 10, 6, 16, 12, 21, 21, 11, 15, 27, 13, 15, 20, 29, 29, 25, 2, 5, 2, 17, 17, 21, 42, 60, 44, 54, 63, 37, 63, 39, 48, 31, 32, 50, 49, 37, 41, 51, 63, 52, 48, 61, 58, 50, 46, 55, 12, 59, 52, 47, 39, 38, 58,
		206, 222, 203, 221, 241, 198, 200, 221, 208, 204, 196, 212, 197, 211, 251, 203, 219, 214, 221, 220, 218, 214, 200, 212, 221, 221, 239, 216, 210, 210, 208, 220, 254, 226, 231, 231, 209, 225, 237, 224, 231, 226, 236, 237, 217, 226, 224, 236, 238, 242, 247, 247, 237, 243, 245, 254, 247, 253, 227, 244, 201, 250, 251, 241,
		143, 135, 155, 157, 143, 155, 153, 158, 129, 139, 133, 130, 141, 184, 133, 131, 142, 158, 138, 166, 141, 154, 159, 146, 156, 151, 131, 133, 147, 132, 128, 170, 167, 164, 172, 172, 175, 186, 184, 165, 173, 177, 169, 187, 163, 163, 155, 176, 169, 190, 170, 172, 173, 186, 174, 130, 177, 188, 180, 180, 160, 178, 166, 188,
		76, 66, 75, 72, 90, 70, 67, 67, 125, 86, 82, 72, 79, 73, 80, 64, 72, 77, 89, 85, 91, 71, 76, 84, 64, 86, 67, 110, 95, 89, 95, 92, 100, 111, 122, 108, 127, 122, 105, 126, 118, 92, 105, 101, 118, 114, 102, 105, 115, 120, 71, 114, 123, 102, 108, 111, 123, 101, 113, 101, 115, 72, 127, 112,
		19, 10, 11, 29, 7, 25, 13, 25, 11, 12, 14, 0, 5, 19, 13, 19, 27, 15, 17, 22, 16, 32, 21, 25, 2, 18, 9, 29, 25, 22, 16, 6, 35, 44, 38, 40, 58, 58, 62, 40, 35, 32, 35, 36, 53, 52, 27, 49, 53, 48, 61, 55, 50, 58, 61, 46, 55, 63, 49, 34, 34, 8, 39, 48,
		207, 197, 247, 220, 218, 204, 195, 203, 196, 207, 201, 207, 195, 203, 197, 214, 206, 228, 202, 220, 210, 218, 221, 206, 215, 216, 213, 200, 233, 222, 208, 220, 228, 253, 233, 229, 231, 235, 211, 225, 231, 226, 243, 228, 210, 239, 225, 165, 245, 253, 254, 245, 247, 241, 249, 189, 254, 250, 243, 244, 248, 228, 241, 181,
		159, 152, 141, 154, 206, 142, 130, 205, 151, 141, 148, 147, 147, 148, 144, 128, 158, 219, 139, 144, 153, 145, 149, 147, 149, 211, 155, 148, 143, 217, 160, 157, 175, 235, 167, 175, 168, 163, 165, 163, 167, 227, 172, 168, 165, 162, 170, 182, 191, 251, 171, 176, 185, 177, 189, 169, 167, 161, 181, 241, 191, 164, 244, 188,
		68, 93, 73, 69, 71, 75, 2, 121, 74, 70, 0, 78, 64, 65, 72, 76, 84, 94, 24, 85, 87, 92, 89, 83, 65, 86, 16, 88, 69, 23, 90, 90, 126, 43, 126, 104, 98, 102, 104, 45, 100, 108, 114, 33, 114, 111, 109, 118, 58, 114, 118, 106, 106, 126, 112, 113, 115, 103, 121, 126, 120, 57, 85, 118,
		30, 2, 30, 12, 58, 7, 9, 77, 13, 5, 6, 13, 15, 9, 1, 69, 22, 18, 27, 28, 16, 12, 25, 93, 23, 11, 19, 20, 19, 19, 7, 85, 35, 63, 59, 105, 34, 38, 47, 40, 44, 48, 37, 97, 48, 38, 40, 44, 62, 50, 44, 32, 112, 51, 53, 62, 55, 61, 35, 52, 9, 58, 61, 38,
		199, 202, 220, 202, 198, 234, 212, 221, 199, 192, 212, 196, 194, 135, 212, 215, 213, 223, 205, 218, 202, 159, 155, 154, 158, 147, 210, 196, 194, 151, 192, 221, 239, 171, 251, 236, 252, 249, 233, 255, 162, 241, 229, 245, 243, 245, 234, 224, 254, 187, 191, 177, 243, 246, 239, 238, 251, 253, 247, 177, 230, 229, 251, 241,
		159, 136, 156, 201, 133, 138, 149, 196, 197, 205, 192, 162, 142, 130, 135, 142, 218, 143, 144, 156, 222, 143, 142, 146, 150, 134, 147, 133, 214, 156, 145, 140, 234, 170, 166, 173, 238, 171, 169, 189, 174, 172, 185, 164, 162, 231, 133, 149, 147, 251, 174, 188, 172, 172, 181, 178, 188, 253, 132, 185, 191, 164, 244, 180,
		90, 91, 8, 91, 75, 94, 89, 68, 80, 70, 83, 1, 74, 78, 82, 64, 78, 94, 75, 77, 19, 82, 83, 89, 87, 19, 92, 88, 85, 82, 90, 70, 111, 120, 36, 41, 108, 122, 120, 45, 118, 107, 101, 33, 117, 98, 118, 115, 127, 105, 56, 107, 123, 107, 105, 111, 124, 118, 116, 49, 119, 55, 52, 121,
		3, 8, 13, 7, 29, 10, 66, 40, 26, 19, 5, 2, 18, 2, 0, 69, 31, 31, 17, 13, 23, 16, 18, 93, 85, 91, 29, 24, 5, 4, 29, 27, 45, 107, 45, 45, 39, 59, 37, 34, 44, 99, 43, 36, 63, 110, 99, 107, 14, 51, 61, 121, 45, 58, 46, 43, 55, 33, 112, 35, 51, 35, 33, 39,
		196, 206, 204, 137, 199, 193, 207, 194, 204, 208, 201, 210, 210, 194, 202, 209, 154, 222, 220, 208, 202, 214, 211, 211, 146, 222, 213, 197, 215, 211, 213, 193, 235, 165, 168, 220, 254, 235, 237, 249, 231, 163, 244, 233, 227, 167, 224, 224, 234, 247, 247, 224, 251, 251, 188, 241, 251, 240, 245, 255, 229, 254, 250, 242,
		202, 170, 184, 160, 192, 135, 152, 153, 146, 144, 181, 146, 131, 199, 133, 197, 158, 146, 138, 156, 157, 139, 220, 181, 166, 167, 160, 162, 214, 132, 155, 147, 190, 188, 169, 187, 171, 174, 188, 164, 236, 179, 168, 177, 230, 162, 170, 161, 170, 180, 177, 183, 170, 255, 171, 180, 166, 187, 191, 164, 162, 247, 183, 167,
		79, 79, 77, 71, 90, 70, 77, 65, 81, 15, 0, 80, 83, 66, 86, 92, 22, 27, 87, 75, 30, 89, 78, 92, 85, 94, 85, 95, 66, 25, 117, 21, 122, 121, 103, 109, 123, 108, 120, 45, 105, 102, 121, 33, 111, 116, 36, 119, 127, 106, 109, 112, 108, 122, 120, 51, 122, 103, 100, 97, 112, 126, 120, 112,
		63, 24, 13, 73, 26, 7, 9, 77, 7, 27, 1, 2, 18, 71, 7, 16, 9, 15, 23, 20, 94, 28, 29, 17, 30, 17, 17, 18, 29, 87, 33, 39, 3, 107, 58, 44, 41, 38, 63, 57, 39, 49, 37, 37, 102, 33, 43, 55, 122, 47, 48, 60, 126, 47, 46, 50, 54, 38, 51, 37, 120, 52, 56, 58,
		201, 192, 247, 202, 198, 206, 194, 202, 199, 199, 227, 206, 200, 201, 193, 198, 206, 155, 204, 214, 158, 203, 212, 216, 146, 223, 217, 210, 211, 217, 199, 220, 228, 236, 168, 250, 235, 253, 250, 232, 240, 163, 244, 238, 166, 241, 225, 247, 243, 253, 225, 185, 234, 247, 249, 189, 241, 252, 253, 225, 227, 227, 241, 231,
		202, 136, 132, 134, 141, 132, 194, 136, 148, 134, 142, 149, 219, 149, 129, 130, 147, 136, 140, 139, 159, 139, 149, 146, 156, 172, 147, 153, 151, 153, 147, 144, 174, 184, 188, 168, 186, 170, 241, 168, 186, 179, 169, 179, 163, 163, 155, 177, 181, 176, 189, 183, 141, 171, 189, 175, 166, 243, 177, 241, 184, 178, 163, 245,
		72, 89, 71, 94, 93, 74, 94, 13, 78, 74, 78, 74, 79, 73, 67, 5, 72, 94, 73, 76, 91, 76, 72, 19, 113, 92, 66, 67, 83, 84, 64, 21, 126, 99, 109, 41, 109, 96, 97, 125, 119, 119, 101, 115, 38, 100, 104, 106, 121, 112, 56, 123, 123, 121, 115, 111, 119, 51, 101, 98, 127, 121, 115, 53,
		30, 3, 1, 26, 78, 3, 5, 14, 7, 13, 19, 4, 72, 51, 12, 0, 90, 8, 17, 30, 16, 26, 24, 93, 30, 26, 19, 20, 24, 4, 17, 85, 46, 36, 45, 58, 110, 33, 35, 57, 98, 46, 33, 53, 37, 47, 100, 49, 50, 62, 120, 54, 48, 51, 53, 51, 55, 115, 34, 52, 37, 39, 59, 59,
		217, 206, 134, 199, 193, 219, 243, 204, 215, 215, 200, 206, 212, 206, 222, 192, 222, 250, 152, 207, 223, 211, 213, 217, 146, 223, 217, 210, 211, 217, 199, 208, 170, 226, 251, 169, 252, 234, 253, 248, 235, 241, 229, 229, 166, 243, 235, 165, 233, 250, 238, 252, 176, 191, 223, 242, 252, 253, 245, 242, 226, 183, 224, 250,
		202, 159, 128, 140, 206, 166, 130, 153, 135, 145, 142, 132, 146, 199, 144, 138, 218, 137, 157, 159, 140, 154, 143, 149, 210, 156, 130, 209, 154, 158, 154, 158, 234, 191, 160, 160, 189, 239, 165, 163, 177, 183, 161, 173, 170, 166, 176, 172, 181, 181, 246, 176, 176, 169, 189, 177, 187, 183, 143, 176, 181, 163, 189, 163,
		75, 95, 65, 70, 64, 97, 67, 13, 78, 76, 67, 64, 74, 7, 75, 67, 92, 87, 81, 87, 91, 31, 78, 88, 67, 70, 85, 66, 66, 23, 81, 77, 99, 120, 124, 122, 32, 90, 98, 121, 112, 118, 115, 117, 99, 99, 36, 106, 124, 125, 116, 112, 112, 122, 60, 124, 113, 103, 121, 103, 119, 99, 125, 122,
		4, 69, 33, 7, 24, 14, 0, 4, 6, 67, 15, 7, 0, 11, 13, 11, 31, 91, 25, 26, 10, 22, 10, 28, 6, 26, 31, 31, 86, 4, 29, 18, 36, 42, 60, 60, 60, 42, 98, 8, 47, 51, 52, 56, 102, 40, 34, 35, 54, 50, 54, 60, 126, 62, 63, 41, 59, 37, 49, 37, 63, 56, 58, 123,
		244, 240, 201, 132, 200, 159, 129, 148, 255, 216, 147, 147, 219, 131, 240, 205, 223, 155, 217, 218, 202, 214, 202, 220, 198, 218, 223, 223, 150, 211, 219, 208, 249, 171, 230, 230, 250, 175, 225, 236, 246, 224, 232, 161, 242, 239, 237, 246, 186, 242, 246, 234, 234, 254, 240, 241, 243, 231, 249, 254, 248, 176, 231, 181,
		152, 142, 153, 156, 139, 156, 152, 195, 146, 134, 146, 145, 131, 147, 145, 132, 150, 186, 216, 137, 155, 141, 140, 152, 134, 134, 145, 157, 214, 155, 157, 150, 175, 165, 187, 172, 238, 184, 165, 185, 170, 172, 181, 181, 230, 162, 188, 181, 179, 169, 185, 173, 183, 176, 178, 253, 187, 160, 240, 163, 179, 166, 161, 188,
		88, 78, 76, 7, 122, 71, 73, 13, 75, 77, 83, 85, 71, 75, 72, 68, 78, 82, 87, 87, 30, 84, 89, 68, 18, 87, 95, 84, 69, 23, 90, 90, 126, 43, 101, 104, 122, 108, 100, 35, 44, 77, 46, 117, 107, 119, 80, 109, 127, 59, 107, 120, 104, 122, 120, 61, 96, 118, 97, 100, 115, 100, 96, 53,
		9, 4, 29, 5, 10, 79, 2, 2, 22, 67, 2, 4, 70, 17, 1, 23, 19, 29, 17, 28, 26, 81, 61, 8, 6, 27, 63, 1, 2, 30, 27, 27, 57, 14, 38, 45, 62, 32, 37, 35, 54, 99, 125, 97, 106, 103, 16, 32, 41, 47, 21, 54, 58, 58, 124, 96, 114, 127, 112, 5, 36, 34, 39, 33,
		207, 207, 248, 220, 204, 195, 197, 206, 233, 198, 217, 210, 134, 154, 132, 205, 206, 207, 200, 202, 132, 144, 147, 202, 197, 196, 158, 213, 220, 199, 198, 218, 238, 165, 234, 224, 244, 160, 255, 226, 228, 247, 247, 224, 244, 226, 229, 245, 243, 181, 232, 241, 238, 174, 178, 173, 199, 224, 245, 227, 221, 242, 237, 181,
		215, 203, 196, 201, 168, 134, 158, 158, 150, 173, 129, 140, 131, 199, 217, 197, 214, 219, 180, 152, 141, 139, 178, 156, 159, 150, 208, 204, 214, 219, 212, 176, 167, 170, 161, 165, 238, 242, 236, 129, 171, 160, 165, 175, 181, 162, 141, 171, 188, 180, 142, 184, 178, 182, 184, 253, 239, 243, 252, 241, 154, 190, 183, 176,
		68, 88, 77, 98, 75, 86, 12, 16, 2, 15, 0, 113, 84, 72, 64, 80, 89, 79, 113, 93, 30, 2, 28, 17, 18, 99, 66, 94, 82, 66, 87, 65, 68, 106, 101, 108, 46, 50, 44, 33, 34, 70, 100, 104, 114, 110, 107, 107, 83, 127, 56, 36, 62, 51, 60, 88, 118, 122, 100, 120, 121, 121, 90, 116,
		7, 14, 72, 84, 78, 67, 76, 44, 14, 15, 37, 5, 15, 19, 13, 10, 20, 8, 88, 68, 94, 83, 92, 49, 27, 16, 21, 31, 5, 18, 57, 26, 46, 46, 36, 105, 115, 111, 96, 109, 17, 55, 33, 53, 51, 52, 100, 120, 122, 119, 120, 28, 38, 47, 53, 47, 55, 32, 17, 37, 118, 106, 116, 121,
		138, 230, 201, 209, 231, 193, 223, 217, 195, 207, 204, 192, 210, 206, 203, 203, 201, 155, 133, 153, 146, 159, 255, 213, 215, 208, 219, 240, 208, 195, 209, 199, 217, 238, 235, 230, 224, 235, 255, 173, 191, 163, 172, 161, 199, 242, 240, 237, 245, 233, 241, 227, 251, 251, 201, 238, 247, 225, 176, 172, 182, 222, 250, 230,
		158, 138, 132, 133, 143, 155, 133, 130, 140, 170, 142, 135, 137, 174, 138, 150, 142, 154, 148, 149, 159, 139, 149, 146, 156, 184, 149, 136, 214, 202, 212, 217, 234, 135, 169, 186, 186, 140, 164, 168, 161, 168, 169, 175, 230, 250, 228, 233, 250, 146, 171, 154, 171, 173, 174, 184, 188, 167, 240, 236, 246, 251, 244, 133,
		79, 89, 69, 72, 64, 74, 66, 89, 109, 69, 70, 77, 79, 73, 65, 5, 7, 27, 113, 87, 77, 75, 93, 81, 94, 82, 68, 88, 89, 89, 120, 92, 121, 127, 65, 103, 125, 123, 109, 97, 110, 98, 116, 104, 105, 105, 119, 37, 39, 59, 52, 57, 75, 108, 121, 121, 91, 125, 99, 101, 119, 123, 120, 116,
		30, 2, 7, 7, 29, 79, 81, 77, 78, 67, 33, 23, 7, 14, 8, 4, 24, 23, 29, 48, 16, 12, 8, 28, 30, 31, 17, 5, 31, 24, 26, 6, 106, 118, 104, 29, 33, 36, 41, 35, 16, 38, 51, 49, 41, 41, 55, 32, 27, 56, 59, 60, 45, 44, 8, 50, 57, 54, 62, 113, 107, 119, 120, 117,
		230, 194, 203, 204, 192, 220, 201, 141, 159, 131, 140, 129, 245, 194, 214, 211, 223, 201, 236, 208, 211, 218, 156, 128, 146, 159, 144, 254, 208, 209, 216, 220, 228, 238, 196, 236, 239, 252, 233, 173, 191, 163, 195, 233, 227, 228, 239, 215, 255, 232, 232, 246, 240, 236, 249, 206, 243, 229, 245, 245, 213, 229, 241, 241,
		143, 133, 156, 128, 143, 131, 165, 131, 145, 151, 129, 141, 138, 134, 144, 140, 149, 149, 177, 157, 222, 194, 220, 209, 210, 178, 147, 146, 147, 132, 135, 161, 165, 160, 173, 167, 238, 242, 236, 225, 226, 143, 165, 160, 181, 162, 228, 248, 250, 247, 248, 149, 191, 172, 168, 142, 183, 182, 190, 132, 162, 180, 244, 232,
		10, 7, 8, 102, 72, 73, 64, 68, 76, 70, 0, 28, 6, 11, 4, 105, 91, 72, 76, 107, 91, 83, 89, 92, 65, 86, 16, 12, 22, 100, 93, 82, 100, 110, 108, 69, 107, 110, 127, 104, 73, 102, 121, 72, 98, 39, 57, 37, 54, 59, 72, 120, 103, 115, 115, 124, 118, 51, 45, 49, 58, 55, 71, 124,
		13, 5, 9, 29, 27, 29, 9, 77, 95, 67, 44, 4, 7, 20, 1, 53, 27, 2, 20, 22, 31, 27, 42, 24, 0, 0, 25, 30, 24, 87, 73, 85, 102, 107, 1, 58, 61, 58, 41, 41, 3, 55, 96, 124, 102, 8, 34, 35, 54, 50, 54, 60, 13, 43, 61, 41, 55, 1, 53, 32, 35, 50, 39, 33,
		227, 207, 136, 148, 142, 131, 140, 253, 208, 202, 214, 192, 210, 194, 239, 192, 195, 155, 133, 153, 146, 159, 236, 200, 208, 223, 217, 210, 253, 210, 205, 149, 183, 171, 164, 169, 207, 236, 248, 228, 244, 226, 244, 232, 233, 233, 164, 184, 186, 212, 254, 255, 242, 246, 242, 248, 211, 240, 228, 248, 224, 246, 224, 252,
		133, 133, 186, 140, 159, 154, 137, 158, 150, 207, 192, 170, 143, 137, 128, 197, 199, 219, 212, 217, 172, 154, 141, 136, 151, 128, 132, 184, 146, 215, 201, 213, 154, 174, 186, 164, 175, 161, 169, 163, 182, 147, 161, 184, 170, 168, 165, 161, 246, 251, 153, 186, 170, 182, 170, 188, 166, 186, 191, 191, 159, 179, 244, 232,
		10, 121, 77, 69, 75, 78, 95, 72, 114, 66, 89, 77, 73, 70, 64, 119, 95, 87, 93, 88, 77, 90, 121, 83, 68, 86, 92, 94, 70, 82, 100, 84, 115, 103, 103, 104, 106, 47, 49, 45, 47, 46, 45, 44, 43, 69, 65, 66, 83, 85, 56, 73, 75, 93, 80, 84, 81, 51, 91, 84, 79, 58, 57, 56,
		71, 70, 98, 36, 39, 38, 46, 2, 8, 34, 46, 35, 1, 12, 21, 13, 17, 18, 63, 64, 9, 79, 62, 60, 35, 54, 54, 48, 55, 56, 55, 52, 19, 115, 9, 4, 7, 6, 14, 36, 37, 8, 3, 0, 31, 2, 5, 112, 2, 57, 26, 111, 19, 46, 110, 114, 10, 26, 51, 37, 48, 36, 36, 100,
		222, 128, 226, 163, 244, 248, 156, 224, 213, 225, 234, 247, 192, 255, 195, 200, 242, 193, 215, 240, 239, 141, 233, 250, 194, 251, 212, 229, 244, 197, 228, 239, 193, 249, 236, 228, 251, 191, 188, 181, 204, 205, 246, 217, 232, 168, 193, 206, 192, 240, 220, 218, 236, 217, 237, 218, 198, 244, 165, 163, 165, 240, 206, 225,
		175, 154, 152, 186, 228, 170, 195, 221, 139, 180, 169, 147, 180, 143, 160, 142, 156, 176, 185, 144, 169, 133, 177, 151, 187, 132, 147, 160, 152, 178, 153, 194, 255, 190, 160, 141, 254, 184, 143, 181, 141, 177, 161, 187, 142, 246, 134, 242, 150, 152, 150, 188, 175, 143, 134, 187, 160, 166, 180, 184, 230, 186, 227, 144,
		115, 77, 113, 99, 67, 37, 105, 106, 17, 117, 66, 119, 85, 64, 113, 22, 82, 108, 0, 22, 125, 14, 108, 88, 11, 92, 96, 97, 97, 115, 100, 65, 107, 67, 95, 102, 99, 94, 98, 72, 82, 100, 74, 104, 67, 96, 76, 113, 110, 84, 113, 65, 87, 105, 74, 75, 103, 103, 117, 35, 89, 112, 95, 67,
		51, 19, 35, 59, 30, 28, 102, 56, 49, 15, 83, 37, 45, 22, 14, 41, 25, 54, 1, 64, 40, 8, 36, 57, 64, 1, 72, 55, 50, 70, 27, 26, 44, 60, 30, 5, 126, 121, 63, 23, 117, 12, 15, 56, 118, 108, 52, 53, 31, 104, 43, 62, 52, 10, 37, 20, 43, 106, 34, 43, 121, 62, 27, 56,
		251, 232, 225, 220, 157, 234, 234, 167, 213, 240, 194, 146, 236, 213, 146, 246, 243, 252, 141, 213, 231, 197, 253, 219, 240, 129, 212, 219, 130, 220, 131, 225, 199, 242, 191, 221, 214, 234, 184, 252, 204, 207, 237, 174, 205, 183, 206, 205, 222, 255, 249, 220, 232, 213, 196, 242, 208, 193, 242, 193, 163, 207, 213, 219,
		197, 142, 191, 131, 184, 220, 129, 168, 232, 186, 153, 181, 169, 132, 209, 174, 182, 149, 143, 171, 145, 165, 203, 183, 161, 159, 147, 146, 133, 155, 162, 190, 155, 185, 165, 134, 143, 184, 190, 244, 164, 154, 242, 147, 163, 138, 130, 148, 149, 154, 155, 190, 171, 237, 238, 191, 176, 150, 135, 160, 179, 161, 158, 250,
		94, 124, 31, 83, 71, 122, 98, 87, 123, 41, 108, 115, 92, 84, 80, 103, 82, 116, 89, 72, 13, 89, 15, 69, 64, 93, 94, 104, 70, 0, 0, 77, 66, 103, 60, 63, 104, 73, 122, 87, 114, 107, 116, 69, 94, 96, 81, 103, 49, 127, 112, 87, 41, 102, 94, 69, 117, 80, 120, 40, 111, 38, 88, 34,
		31, 46, 25, 1, 42, 1, 33, 10, 43, 53, 106, 3, 62, 42, 42, 93, 25, 21, 40, 62, 10, 43, 16, 62, 24, 64, 55, 43, 33, 53, 26, 59, 41, 61, 10, 127, 25, 7, 31, 29, 115, 50, 33, 32, 0, 62, 50, 19, 30, 54, 108, 51, 48, 12, 56, 28, 53, 30, 18, 16, 23, 18, 105, 95,
		135, 134, 133, 132, 131, 234, 226, 233, 130, 243, 245, 227, 234, 238, 231, 133, 241, 254, 225, 148, 147, 146, 145, 144, 191, 185, 186, 226, 211, 195, 192, 220, 228, 236, 168, 224, 224, 230, 248, 160, 237, 237, 236, 248, 166, 247, 246, 234, 234, 254, 234, 237, 247, 250, 239, 189, 251, 224, 176, 255, 249, 227, 180, 230,
		159, 155, 152, 134, 156, 155, 137, 137, 194, 138, 142, 193, 149, 136, 145, 151, 153, 158, 216, 158, 155, 145, 153, 143, 147, 135, 153, 158, 152, 215, 153, 154, 174, 174, 230, 230, 169, 170, 184, 185, 171, 174, 165, 243, 232, 183, 172, 181, 229, 181, 183, 183, 189, 186, 225, 180, 188, 165, 177, 189, 191, 179, 139, 161,
		67, 70, 77, 125, 70, 74, 12, 89, 75, 78, 69, 1, 67, 73, 64, 85, 85, 82, 86, 77, 30, 91, 85, 89, 18, 93, 95, 69, 22, 69, 81, 65, 127, 121, 102, 41, 111, 47, 89, 99, 107, 123, 32, 117, 111, 106, 97, 118, 110, 122, 117, 105, 48, 93, 121, 124, 96, 118, 98, 112, 102, 126, 75, 99,
		15, 25, 27, 0, 1, 1, 5, 3, 20, 2, 12, 8, 2, 56, 22, 0, 9, 11, 23, 23, 13, 26, 41, 19, 1, 6, 0, 1, 25, 5, 0, 16, 46, 107, 36, 32, 45, 42, 34, 62, 43, 45, 39, 97, 53, 34, 54, 51, 63, 41, 120, 43, 59, 44, 44, 50, 60, 32, 53, 127, 51, 37, 38, 58,
		216, 216, 205, 219, 216, 202, 222, 242, 199, 209, 210, 206, 212, 202, 193, 214, 201, 218, 223, 220, 242, 214, 223, 216, 220, 192, 217, 223, 209, 151, 198, 208, 251, 254, 237, 250, 250, 175, 234, 236, 235, 239, 229, 229, 168, 194, 233, 245, 238, 226, 184, 245, 247, 252, 249, 243, 225, 250, 254, 246, 182, 229, 241, 230,
		154, 132, 134, 154, 139, 193, 144, 169, 168, 179, 179, 142, 128, 147, 147, 132, 136, 158, 185, 140, 138, 151, 210, 159, 155, 157, 181, 156, 134, 131, 141, 213, 169, 185, 173, 173, 171, 161, 184, 164, 163, 175, 224, 178, 178, 168, 182, 160, 244, 133, 131, 184, 243, 165, 157, 240, 136, 227, 253, 232, 137, 250, 137, 174,
		27, 29, 4, 24, 28, 23, 81, 9, 124, 120, 65, 12, 64, 23, 9, 28, 103, 64, 14, 13, 67, 27, 117, 83, 68, 82, 92, 88, 82, 23, 87, 71, 111, 111, 109, 103, 122, 102, 109, 97, 34, 112, 116, 110, 116, 98, 42, 70, 117, 105, 106, 124, 125, 107, 60, 105, 122, 118, 48, 114, 121, 122, 100, 96,
		30, 14, 26, 73, 13, 3, 3, 14, 9, 79, 64, 21, 14, 2, 10, 69, 8, 30, 30, 11, 27, 12, 20, 93, 6, 27, 21, 81, 26, 30, 23, 16, 36, 56, 45, 105, 33, 33, 32, 36, 44, 38, 110, 37, 35, 49, 45, 38, 63, 4, 44, 54, 53, 58, 50, 60, 49, 48, 53, 34, 37, 8, 48, 48,
		196, 194, 205, 205, 231, 193, 218, 204, 206, 202, 196, 129, 207, 201, 215, 209, 219, 215, 212, 216, 202, 214, 211, 211, 146, 208, 194, 212, 210, 210, 218, 193, 227, 234, 228, 167, 252, 234, 224, 232, 227, 240, 229, 222, 244, 226, 245, 240, 243, 233, 253, 253, 205, 254, 234, 248, 178, 242, 254, 177, 249, 241, 242, 249,
		131, 133, 141, 201, 156, 138, 128, 136, 131, 144, 133, 193, 148, 130, 149, 144, 159, 136, 140, 217, 156, 154, 154, 146, 128, 150, 208, 149, 147, 150, 151, 129, 163, 189, 169, 189, 167, 161, 171, 227, 166, 166, 161, 162, 178, 174, 178, 164, 174, 190, 177, 183, 168, 190, 176, 180, 182, 140, 164, 190, 189, 178, 186, 167,
		79, 71, 77, 72, 93, 74, 115, 95, 71, 82, 85, 68, 85, 83, 74, 74, 78, 100, 84, 80, 80, 84, 89, 89, 124, 92, 16, 94, 80, 81, 88, 92, 100, 110, 40, 104, 109, 123, 101, 123, 99, 119, 105, 110, 104, 39, 107, 119, 58, 104, 121, 111, 123, 123, 60, 111, 119, 127, 117, 112, 101, 114, 52, 112,
		18, 2, 27, 29, 29, 65, 13, 1, 16, 6, 1, 5, 31, 56, 8, 12, 20, 16, 29, 29, 58, 26, 29, 30, 6, 26, 6, 16, 2, 18, 84, 26, 56, 107, 46, 32, 32, 38, 63, 37, 98, 55, 40, 36, 102, 36, 49, 55, 40, 62, 54, 45, 126, 45, 57, 58, 59, 32, 36, 35, 55, 35, 61, 58,
		196, 139, 206, 192, 220, 220, 216, 131, 195, 192, 212, 200, 208, 198, 208, 204, 213, 213, 231, 203, 219, 206, 201, 216, 193, 199, 241, 210, 194, 222, 194, 212, 254, 226, 231, 231, 174, 233, 229, 225, 231, 163, 233, 242, 166, 243, 235, 234, 186, 247, 249, 235, 249, 250, 178, 216, 255, 227, 228, 232, 182, 246, 247, 225,
		131, 157, 137, 157, 135, 128, 130, 205, 132, 138, 140, 132, 200, 136, 130, 131, 150, 146, 150, 156, 161, 158, 159, 137, 155, 133, 149, 163, 147, 155, 145, 148, 185, 174, 232, 189, 166, 170, 236, 174, 183, 177, 178, 164, 168, 179, 228, 170, 188, 189, 180, 176, 176, 186, 252, 188, 177, 167, 185, 167, 183, 163, 189, 186,
		68, 11, 78, 64, 92, 92, 88, 3, 110, 74, 78, 74, 6, 83, 76, 76, 73, 27, 81, 87, 77, 75, 93, 81, 94, 82, 68, 88, 89, 89, 20, 83, 99, 121, 123, 125, 32, 125, 105, 97, 103, 98, 115, 100, 89, 110, 106, 118, 110, 122, 116, 117, 127, 107, 117, 114, 124, 127, 121, 98, 98, 72, 125, 123,
		25, 31, 9, 5, 2, 14, 24, 4, 13, 13, 19, 13, 15, 4, 1, 11, 9, 30, 39, 12, 16, 30, 10, 28, 27, 31, 17, 19, 26, 18, 0, 16, 39, 59, 39, 59, 47, 61, 37, 33, 59, 28, 53, 47, 39, 49, 37, 44, 54, 58, 58, 53, 59, 60, 52, 56, 49, 56, 2, 52, 58, 50, 53, 38,
		207, 139, 220, 193, 203, 143, 195, 203, 196, 207, 201, 207, 195, 135, 197, 198, 206, 210, 206, 216, 202, 214, 211, 211, 146, 209, 213, 215, 217, 197, 209, 149, 233, 227, 233, 231, 233, 230, 226, 234, 162, 239, 233, 226, 227, 233, 247, 224, 233, 181, 252, 252, 232, 246, 255, 248, 205, 242, 229, 229, 254, 248, 230, 252,
		144, 138, 156, 128, 129, 129, 165, 131, 148, 130, 140, 136, 130, 199, 128, 128, 140, 146, 155, 156, 222, 158, 137, 137, 154, 156, 130, 152, 140, 150, 128, 156, 165, 165, 232, 187, 171, 188, 188, 162, 172, 176, 165, 239
	};
	// This decodes in place, exactly once. Running the loop a second time on the same array would
	// apply the same XOR again and restore the stored form, since XOR undoes itself.
	for (int index = 0; index < TextResources.EncodedBytes.Length; index++)
	{
		// The cast to byte keeps only the low 8 bits, so position effectively counts modulo 256.
		// For example, at index 300 the key is 300 & 0xFF = 44, and the byte is XORed with 44 and
		// 170. For a made-up byte 0x41 at index 1, 0x41 ^ 0x01 ^ 0xAA gives 0xEA.
		TextResources.EncodedBytes[index] = (byte)(TextResources.EncodedBytes[index] ^ index ^ 170);
	}
}

}
