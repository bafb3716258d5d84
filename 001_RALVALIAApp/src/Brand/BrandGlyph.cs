/*
 * Renders one of two fixed vector shapes as a decorative control whose fill follows its
 * Foreground. The constructor starts with the Mark geometry, and setting Kind replaces Content
 * with a freshly built Path for the matching geometry string. CreatePath parses that Path from
 * XAML text with Uniform stretch, so the shape scales to the control's size and keeps its aspect
 * ratio. It then binds the Path's Fill to this control's Foreground, so recoloring the control
 * recolors whichever shape is shown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace RALVALIA.App.Brand;

public sealed class BrandGlyph : UserControl
{
    /// <summary>
    /// Defaults to Mark to agree with the constructor, which builds MarkData directly and never
    /// reads this field; changing one without the other would make Kind report a shape that is not
    /// displayed.
    /// </summary>
    private BrandGlyphKind _kind = BrandGlyphKind.Mark;

    public BrandGlyph()
    {
        // Purely visual, so keyboard focus skips it.
        IsTabStop = false;
        // Raw view keeps the glyph out of the control and content views that screen readers walk.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        // Content is never null after construction, so Kind only ever swaps one Path for another.
        Content = CreatePath(MarkData);
    }

    public BrandGlyphKind Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            // Every set builds and assigns a new Path, even when the value is unchanged. Any value
            // other than Mark, including an undefined cast enum value, selects WordmarkData.
            Content = CreatePath(value == BrandGlyphKind.Mark ? MarkData : WordmarkData);
        }
    }

    /// <summary>
    /// Each call returns a new, unparented Path, because one element can be the content of only one
    /// parent at a time.
    /// </summary>
    private Path CreatePath(string data)
    {
        // The geometry string is interpolated straight into the Data attribute. A value containing
        // a double quote or an invalid path command would make XamlReader.Load throw; the two
        // constants hold only path commands and numbers. With Uniform stretch, absolute
        // coordinates such as negative y values do not affect placement, only proportions.
        var path = (Path)XamlReader.Load($"""
<Path xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
      Stretch="Uniform"
      Data="{data}" />
""");
        // The binding's Source is this control, not the Path's DataContext. This lets the fill
        // track Foreground whether it is set locally, styled or inherited, and it is why no Fill
        // appears in the XAML text.
        path.SetBinding(Shape.FillProperty, new Binding
        {
            Source = this,
            Path = new PropertyPath(nameof(Foreground)),
        });

        return path;
    }

    /// <summary>
    /// Single closed figure in XAML path markup syntax, used by the constructor and for
    /// BrandGlyphKind.Mark.
    /// </summary>
    internal const string MarkData = "M324 -3Q373 -3 407.5 -41.0Q442 -79 442 -136Q443 -171 429.0 -201.0Q415 -231 384.0 -263.5Q353 -296 303 -337Q239 -389 196.5 -433.5Q154 -478 134.5 -522.0Q115 -566 119 -618Q125 -695 175.0 -762.5Q225 -830 314.5 -872.0Q404 -914 528 -914Q633 -914 702.5 -887.5Q772 -861 807.0 -819.5Q842 -778 844 -732Q846 -682 821.0 -652.0Q796 -622 757 -622Q709 -622 677.0 -656.5Q645 -691 624 -781Q608 -843 581.0 -867.5Q554 -892 513 -892Q461 -892 427.5 -854.0Q394 -816 393 -752Q392 -712 407.0 -676.5Q422 -641 462.5 -599.5Q503 -558 578 -497Q639 -449 675.5 -408.5Q712 -368 726.5 -328.0Q741 -288 733 -239Q722 -164 666.0 -106.0Q610 -48 520.0 -14.5Q430 19 313 19Q202 19 130.0 -10.5Q58 -40 24.0 -87.5Q-10 -135 -10 -186Q-10 -230 11.5 -260.5Q33 -291 74 -291Q126 -291 155.5 -253.5Q185 -216 205 -129Q224 -60 251.5 -31.5Q279 -3 324 -3Z";

    /// <summary>
    /// Several figures in one string, each started by its own M command, drawn together as one
    /// filled Path for BrandGlyphKind.Wordmark.
    /// </summary>
    internal const string WordmarkData = "M301 -2Q359 -2 398.0 -41.0Q437 -80 438 -139Q438 -172 425.0 -202.0Q412 -232 381.0 -267.5Q350 -303 298 -350Q235 -405 195.5 -448.5Q156 -492 139.0 -533.5Q122 -575 125 -623Q129 -697 176.0 -760.0Q223 -823 305.5 -862.5Q388 -902 500 -902Q594 -902 656.5 -878.0Q719 -854 751.0 -816.5Q783 -779 784 -738Q785 -697 764.5 -673.0Q744 -649 712 -649Q674 -649 647.5 -676.5Q621 -704 603 -776Q586 -834 556.5 -858.0Q527 -882 485 -882Q423 -882 382.5 -841.0Q342 -800 341 -732Q341 -693 354.0 -658.5Q367 -624 405.0 -582.0Q443 -540 516 -477Q575 -426 609.5 -386.0Q644 -346 657.5 -308.0Q671 -270 665 -224Q656 -154 606.5 -99.5Q557 -45 475.5 -13.5Q394 18 289 18Q192 18 125.5 -10.0Q59 -38 26.0 -82.0Q-7 -126 -7 -174Q-7 -210 10.5 -234.5Q28 -259 61 -259Q102 -259 126.5 -229.0Q151 -199 170 -128Q194 -59 225.0 -30.5Q256 -2 301 -2Z M1541 -230Q1515 -133 1519.5 -102.0Q1524 -71 1551 -71Q1572 -71 1596.5 -89.0Q1621 -107 1659 -154Q1665 -163 1667.5 -165.5Q1670 -168 1673 -167Q1677 -166 1676.5 -160.5Q1676 -155 1671 -145Q1630 -72 1561.5 -27.0Q1493 18 1402 18Q1342 18 1315.5 -8.0Q1289 -34 1289 -83Q1289 -101 1293.5 -130.0Q1298 -159 1307.0 -197.5Q1316 -236 1329.0 -283.0Q1342 -330 1357 -385L1366 -381Q1319 -257 1263.5 -167.5Q1208 -78 1139.5 -30.0Q1071 18 985 18Q884 18 831.0 -54.5Q778 -127 793 -271Q800 -369 838.0 -461.0Q876 -553 939.0 -631.5Q1002 -710 1084.0 -769.5Q1166 -829 1262.0 -862.5Q1358 -896 1462 -896Q1537 -896 1599.0 -885.0Q1661 -874 1697.5 -860.5Q1734 -847 1734 -837Q1734 -828 1725.0 -823.5Q1716 -819 1706.0 -814.5Q1696 -810 1692 -798ZM1032 -242Q1019 -141 1041.0 -98.5Q1063 -56 1099 -56Q1130 -56 1163.5 -83.5Q1197 -111 1232.5 -167.0Q1268 -223 1304.0 -306.0Q1340 -389 1377.0 -500.0Q1414 -611 1452 -750Q1468 -809 1465.0 -841.5Q1462 -874 1425 -874Q1371 -874 1317.5 -837.0Q1264 -800 1216.0 -736.0Q1168 -672 1130.0 -590.5Q1092 -509 1066.0 -419.5Q1040 -330 1032 -242Z M2388 -670Q2430 -783 2474.5 -839.0Q2519 -895 2577 -895Q2615 -895 2635.0 -872.0Q2655 -849 2655 -812Q2655 -761 2618.0 -719.5Q2581 -678 2518 -647Q2484 -632 2457.5 -615.5Q2431 -599 2408.5 -574.5Q2386 -550 2366.0 -513.5Q2346 -477 2327 -423L2112 157Q2069 279 2012.0 353.5Q1955 428 1878.0 462.0Q1801 496 1696 496Q1578 496 1516.0 463.5Q1454 431 1454 382Q1454 346 1477.0 322.5Q1500 299 1536 299Q1564 299 1589.0 315.5Q1614 332 1639.0 356.5Q1664 381 1689.0 406.0Q1714 431 1740.5 447.5Q1767 464 1797 464Q1836 464 1868.5 442.0Q1901 420 1924.5 384.0Q1948 348 1960.5 306.5Q1973 265 1973 224Q1973 204 1968.5 136.0Q1964 68 1956.5 -28.5Q1949 -125 1940.0 -231.5Q1931 -338 1922.5 -437.0Q1914 -536 1907.5 -609.5Q1901 -683 1898 -712Q1894 -751 1886.5 -767.0Q1879 -783 1864 -783Q1847 -783 1829.0 -764.5Q1811 -746 1788 -703Q1784 -697 1781.5 -694.0Q1779 -691 1775 -692Q1772 -693 1771.0 -697.0Q1770 -701 1773 -706Q1802 -767 1841.0 -809.0Q1880 -851 1925.5 -872.5Q1971 -894 2019 -894Q2065 -894 2089.5 -868.0Q2114 -842 2118 -790Q2120 -761 2124.5 -694.5Q2129 -628 2135.5 -540.5Q2142 -453 2148.5 -359.5Q2155 -266 2161.5 -181.0Q2168 -96 2172 -37L2160 -34Z M3333 -230Q3307 -133 3311.5 -102.0Q3316 -71 3343 -71Q3364 -71 3388.5 -89.0Q3413 -107 3451 -154Q3457 -163 3459.5 -165.5Q3462 -168 3465 -167Q3469 -166 3468.5 -160.5Q3468 -155 3463 -145Q3422 -72 3353.5 -27.0Q3285 18 3194 18Q3134 18 3107.5 -8.0Q3081 -34 3081 -83Q3081 -101 3085.5 -130.0Q3090 -159 3099.0 -197.5Q3108 -236 3121.0 -283.0Q3134 -330 3149 -385L3158 -381Q3111 -257 3055.5 -167.5Q3000 -78 2931.5 -30.0Q2863 18 2777 18Q2676 18 2623.0 -54.5Q2570 -127 2585 -271Q2592 -369 2630.0 -461.0Q2668 -553 2731.0 -631.5Q2794 -710 2876.0 -769.5Q2958 -829 3054.0 -862.5Q3150 -896 3254 -896Q3329 -896 3391.0 -885.0Q3453 -874 3489.5 -860.5Q3526 -847 3526 -837Q3526 -828 3517.0 -823.5Q3508 -819 3498.0 -814.5Q3488 -810 3484 -798ZM2824 -242Q2811 -141 2833.0 -98.5Q2855 -56 2891 -56Q2922 -56 2955.5 -83.5Q2989 -111 3024.5 -167.0Q3060 -223 3096.0 -306.0Q3132 -389 3169.0 -500.0Q3206 -611 3244 -750Q3260 -809 3257.0 -841.5Q3254 -874 3217 -874Q3163 -874 3109.5 -837.0Q3056 -800 3008.0 -736.0Q2960 -672 2922.0 -590.5Q2884 -509 2858.0 -419.5Q2832 -330 2824 -242Z";
}

/// <summary>
/// Chooses the geometry shown by BrandGlyph.Kind; only Mark is tested by name, so a new member
/// would fall through to the wordmark.
/// </summary>
public enum BrandGlyphKind
{
    Mark,
    Wordmark
}
