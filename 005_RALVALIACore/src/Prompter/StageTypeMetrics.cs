namespace RALVALIA.Core.Prompter;

/// <summary>
/// The advance and line-height tables the reader's Actual-size measure is built on,
/// indexed by the font size rounded and clamped to 14–72 (26 when not finite).
/// </summary>
public static class StageTypeMetrics
{
    /// <summary>
    /// Both tables hold one entry per whole size from 14 to 72, 59 entries, indexed by size − 14.
    /// </summary>
    private static readonly int[] Columns = [287, 305, 323, 340, 360, 380, 398, 419, 440, 463, 486, 507, 529, 550, 572, 592, 613, 633, 653, 672, 692, 712, 732, 752, 772, 791, 812, 831, 852, 871, 892, 911, 931, 951, 971, 990, 1011, 1030, 1050, 1070, 1090, 1109, 1129, 1149, 1169, 1188, 1208, 1227, 1247, 1266, 1287, 1306, 1326, 1345, 1365, 1384, 1404, 1423, 1443];

    private static readonly int[] LineHeights = [17, 18, 18, 20, 21, 22, 23, 24, 26, 27, 28, 29, 30, 32, 33, 34, 35, 37, 38, 39, 40, 41, 43, 44, 45, 46, 47, 49, 50, 51, 52, 53, 54, 55, 56, 57, 59, 60, 61, 62, 63, 65, 66, 67, 68, 69, 71, 72, 73, 74, 76, 77, 78, 79, 80, 82, 83, 84, 85];

    public static double ColumnWidth(double fontSize) => Columns[Index(fontSize)];

    /// <summary>
    /// Line height plus 0.4 of the clamped size, e.g. size 26 gives 46 + 10.4 = 56.4.
    /// </summary>
    public static double Pitch(double fontSize) => LineHeights[Index(fontSize)] + (Size(fontSize) * 0.4);

    private static double Size(double size)
        => double.IsFinite(size) ? Math.Clamp(Math.Round(size), 14, 72) : 26;

    /// <summary>
    /// The clamp in Size keeps this index within 0–58 for any input.
    /// </summary>
    private static int Index(double size) => (int)Size(size) - 14;
}
