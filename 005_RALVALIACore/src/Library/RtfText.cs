/*
 * Turns RTF bytes into plain text in one forward scan that keeps a stack of per-group parser
 * states. Characters below 0x80 go straight to the output, while high bytes and \'hh escapes
 * collect in a byte run. The run is decoded with the codepage of the current font, taken from the
 * font table's \fcharset, or else with the document's \ansicpg codepage. Control words change
 * group state, emit newlines, tabs or symbols, or mark a destination whose text is dropped. The
 * run is flushed before every brace and control word, so each run is decoded under a single font.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RALVALIA.Core.Library
{
    /// <summary>
    /// Best-effort RTF to plain text (REQ-IMP-016): the destinations and control
    /// words the importer needs, paragraphs, tabs, the quote/dash symbols, and
    /// codepage-decoded text; embedded objects, pictures, headers/footers, and note and
    /// annotation text are skipped. Fonts whose charset the font table carries override
    /// the document codepage run by run, so a mixed-font document keeps its non-ANSI
    /// runs.
    /// </summary>
    internal static class RtfText
    {
        /// <summary>
        /// Decodes byte runs until an \ansicpg control word replaces it; a font with a mapped
        /// \fcharset overrides it for its own runs.
        /// </summary>
        private const int DefaultCodePage = 1252;

        /// <summary>
        /// A control word in this set sets Skip on the current group; because the state is restored
        /// at the group's closing brace, only that group's content is dropped. fonttbl is not
        /// listed here because its \f and \fcharset words must still be read.
        /// </summary>
        private static readonly HashSet<string> SkippedDestinations = new(StringComparer.Ordinal)
        {
            "colortbl", "stylesheet", "info", "pict", "objdata", "header", "headerl", "headerr", "headerf",
            "footer", "footerl", "footerr", "footerf", "footnote", "annotation", "listtable", "listoverridetable",
            "rsidtbl", "generator", "themedata", "colorschememapping", "datastore", "latentstyles", "fldinst", "bkmkstart", "bkmkend",
            "xe", "tc", "txe", "pgptbl", "revtbl", "mmathPr", "nonshppict", "private", "template",
            "userprops", "wgrffmtfilter", "docvar", "falt", "panose", "fname", "ftnsep", "ftnsepc",
            "aftnsep", "aftnsepc", "listtext", "pntext", "pntxta", "pntxtb", "shpinst"
        };

        /// <summary>
        /// Latin-1 maps bytes 1:1 to characters, so an RTF body scans as characters
        /// while its raw high bytes survive for codepage decoding.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.Latin1;

        /// <summary>
        /// Leading whitespace is allowed before {\rtf; anything else there throws
        /// InvalidDataException. Paragraph-like marks become '\n' and tab-like marks become '\t'.
        /// </summary>
        public static string Extract(byte[] rtf)
        {
            var data = Latin1.GetString(rtf);
            var start = 0;
            while (start < data.Length && char.IsWhiteSpace(data[start]))
            {
                start++;
            }

            if (string.CompareOrdinal(data, start, "{\\rtf", 0, 5) != 0)
            {
                throw new InvalidDataException("The bytes are not RTF.");
            }

            // Without this provider, Encoding.GetEncoding cannot return Windows codepages such as
            // 1252, and EncodingFor falls back to Latin-1.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var output = new StringBuilder(data.Length / 2);
            var groups = new Stack<Group>();
            var group = new Group { UnicodeSkip = 1 };
            // Document-wide rather than per group, so an \ansicpg anywhere applies to every later
            // run that has no font mapping.
            var defaultCodePage = DefaultCodePage;
            var fontCodePages = new Dictionary<int, int>();
            // The last font number seen inside the font table, so the next \fcharset can be
            // attached to it; -1 means none has been seen yet.
            var fontInTable = -1;
            var run = new List<byte>();

            void FlushRun()
            {
                if (run.Count == 0)
                {
                    return;
                }

                // The codepage is chosen at flush time from the group's current font. For example,
                // after \f1\fcharset204 in the table, bytes under \f1 decode with codepage 1251.
                var codePage = fontCodePages.TryGetValue(group.Font, out var assigned) ? assigned : defaultCodePage;
                output.Append(EncodingFor(codePage).GetString(run.ToArray()));
                run.Clear();
            }

            var index = start;
            while (index < data.Length)
            {
                var c = data[index];

                if (c == '{')
                {
                    // Flushing before the push keeps bytes from the outer font from being decoded
                    // under a font that the new group may set.
                    FlushRun();
                    groups.Push(group);
                    index++;
                    continue;
                }

                if (c == '}')
                {
                    FlushRun();
                    // A stray '}' with no matching '{' is ignored and leaves the current state in
                    // place.
                    if (groups.Count > 0)
                    {
                        group = groups.Pop();
                    }

                    index++;
                    continue;
                }

                // The physical end-of-line characters carry no RTF meaning.
                if (c is '\r' or '\n')
                {
                    index++;
                    continue;
                }

                if (c != '\\')
                {
                    if (group.SkipChars > 0)
                    {
                        group.SkipChars--;
                    }
                    else if (!group.Skip)
                    {
                        // Latin-1 decoding turned each high byte into the char with the same
                        // value, so the cast recovers the exact original byte for codepage
                        // decoding.
                        if (c >= 0x80)
                        {
                            run.Add((byte)c);
                        }
                        else
                        {
                            FlushRun();
                            output.Append(c);
                        }
                    }

                    index++;
                    continue;
                }

                index++;
                if (index >= data.Length)
                {
                    break;
                }

                var next = data[index];
                if (next == '\'')
                {
                    // HexByte yields -1 for malformed hex. The index still moves past the quote
                    // and two digits, and the escape still counts against SkipChars.
                    var value = HexByte(data, index + 1);
                    index += 3;
                    if (group.SkipChars > 0)
                    {
                        group.SkipChars--;
                    }
                    else if (!group.Skip && value >= 0)
                    {
                        run.Add((byte)value);
                    }

                    continue;
                }

                if (char.IsAsciiLetter(next))
                {
                    var wordStart = index;
                    while (index < data.Length && char.IsAsciiLetter(data[index]))
                    {
                        index++;
                    }

                    // The parameter is an optional '-' followed by digits, as in \li-360. If no
                    // digits follow, or int.TryParse fails, the index returns to parameterStart
                    // and the parameter stays null.
                    var word = data[wordStart..index];
                    int? parameter = null;
                    var parameterStart = index;
                    if (index < data.Length && data[index] == '-')
                    {
                        index++;
                    }

                    var digitsStart = index;
                    while (index < data.Length && char.IsAsciiDigit(data[index]))
                    {
                        index++;
                    }

                    if (index > digitsStart && int.TryParse(data.AsSpan(parameterStart, index - parameterStart),
                            System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var number))
                    {
                        parameter = number;
                    }
                    else
                    {
                        index = parameterStart;
                    }

                    // One space delimiter is consumed as part of the control word.
                    if (index < data.Length && data[index] == ' ')
                    {
                        index++;
                    }

                    // Every non-text thing that ends a run ends the font run with it,
                    // so text after a control word can't inherit the previous font's
                    // codepage (the mixed-font document this exists for).
                    FlushRun();
                    switch (word)
                    {
                        case "u" when parameter is { } unicode:
                            if (!group.Skip)
                            {
                                output.Append((char)(unicode < 0 ? unicode + 0x10000 : unicode));
                            }

                            group.SkipChars = group.Skip ? 0 : group.UnicodeSkip;
                            break;
                        case "uc" when parameter is { } count:
                            group.UnicodeSkip = Math.Max(0, count);
                            break;
                        case "ansicpg" when parameter is { } codePage:
                            defaultCodePage = codePage;
                            break;
                        case "f" when parameter is { } font:
                            group.Font = font;
                            // Inside the font table, \f introduces a font entry, and the \fcharset
                            // that follows binds to this number.
                            if (group.InFontTable)
                            {
                                fontInTable = font;
                            }

                            break;
                        case "fcharset" when parameter is { } charset:
                            // Only an \fcharset inside the font table after an \f counts, and only
                            // charsets that CodePageOf maps are stored.
                            if (group.InFontTable && fontInTable >= 0 && CodePageOf(charset) is { } charsetCodePage)
                            {
                                fontCodePages[fontInTable] = charsetCodePage;
                            }

                            break;
                        case "fonttbl":
                            // Skip keeps font names out of the output, and InFontTable lets nested
                            // \f and \fcharset fill the codepage map. Both end when the table's
                            // group closes.
                            group.Skip = true;
                            group.InFontTable = true;
                            break;
                        case "bin" when parameter is { } bytes:
                            // \bin N is followed by N raw bytes, which are jumped over and clamped
                            // to the end of the data; a negative N skips nothing.
                            index = Math.Min(data.Length, index + Math.Max(0, bytes));
                            break;
                        // When the group is skipped, the guard fails and the word falls to
                        // default, which emits nothing because Skip is set.
                        case "par" or "row" or "line" or "sect" or "page" when !group.Skip:
                            output.Append('\n');
                            break;
                        case "tab" or "cell" when !group.Skip:
                            output.Append('\t');
                            break;
                        default:
                            // Unknown control words that are neither destinations nor symbols are
                            // dropped.
                            if (SkippedDestinations.Contains(word))
                            {
                                group.Skip = true;
                            }
                            else if (!group.Skip)
                            {
                                AppendSymbol(output, word);
                            }

                            break;
                    }

                    continue;
                }

                // A control SYMBOL, the single character after the backslash.
                index++;
                // The index now points past the symbol character. Symbols not listed, such as an
                // optional hyphen, produce nothing.
                switch (next)
                {
                    case '*':
                        FlushRun();
                        // \* marks an ignorable destination, so the whole enclosing group is
                        // dropped.
                        group.Skip = true;
                        break;
                    case '\\' or '{' or '}':
                        FlushRun();
                        if (group.SkipChars > 0)
                        {
                            group.SkipChars--;
                        }
                        else if (!group.Skip)
                        {
                            output.Append(next);
                        }

                        break;
                    case '~':
                        if (!group.Skip)
                        {
                            output.Append('\u00a0');
                        }

                        break;
                    case '_':
                        if (!group.Skip)
                        {
                            // \_ is a non-breaking hyphen and is written as U+2011.
                            output.Append('‑');
                        }

                        break;
                    case '\r' or '\n': // A backslash before a line end is a paragraph mark.
                        if (!group.Skip)
                        {
                            output.Append('\n');
                        }

                        break;
                }
            }

            // Decodes any high bytes still pending when the data ends without a closing brace.
            FlushRun();
            return output.ToString();
        }

        /// <summary>
        /// Maps symbol control words to their characters and appends nothing for any other word.
        /// </summary>
        private static void AppendSymbol(StringBuilder output, string word)
        {
            switch (word)
            {
                case "emdash":
                    output.Append('—');
                    break;
                case "endash":
                    output.Append('–');
                    break;
                case "emspace" or "enspace" or "qmspace":
                    output.Append(' ');
                    break;
                case "bullet":
                    output.Append('•');
                    break;
                case "lquote":
                    output.Append('‘');
                    break;
                case "rquote":
                    output.Append('’');
                    break;
                case "ldblquote":
                    output.Append('“');
                    break;
                case "rdblquote":
                    output.Append('”');
                    break;
            }
        }

        private static int HexByte(string source, int index)
        {
            // Fewer than two characters remain after the quote, so there is no byte to read.
            if (index + 1 >= source.Length)
            {
                return -1;
            }

            // AllowHexSpecifier accepts either letter case; for example, "e9" parses to 233.
            return int.TryParse(source.AsSpan(index, 2), System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : -1;
        }

        /// <summary>
        /// An unknown or unsupported codepage number falls back to Latin-1, so the bytes still come
        /// out one character each.
        /// </summary>
        private static Encoding EncodingFor(int codePage)
        {
            try
            {
                return Encoding.GetEncoding(codePage);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
            {
                return Latin1;
            }
        }

        /// <summary>
        /// A font-table charset (\fcharset) to its codepage. Symbol's 2 and ANSI's 0
        /// say nothing beyond what ansicpg already decides.
        /// </summary>
        private static int? CodePageOf(int charset)
        {
            // Unlisted charsets, and 0 and 2, give null, so the font's runs fall back to the
            // document codepage.
            return charset switch
            {
                0 or 2 => null,
                77 => 10000,
                128 => 932,
                129 => 949,
                134 => 936,
                136 => 950,
                161 => 1253,
                162 => 1254,
                163 => 1258,
                177 => 1255,
                178 => 1256,
                186 => 1257,
                204 => 1251,
                222 => 874,
                238 => 1250,
                254 => 437,
                255 => 850,
                _ => null
            };
        }

        /// <summary>
        /// Parser state for one brace group, copied onto the stack at '{' and restored at '}'.
        /// </summary>
        private struct Group
        {
            /// <summary>
            /// Suppresses text output for the group and all groups nested inside it.
            /// </summary>
            public bool Skip;
            public bool InFontTable;
            /// <summary>
            /// The current font number, which FlushRun looks up in the font codepage map.
            /// </summary>
            public int Font;
            public int UnicodeSkip;
            public int SkipChars;
        }
    }
}
