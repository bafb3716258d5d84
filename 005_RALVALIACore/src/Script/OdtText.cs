using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace RALVALIA.Core.Script;

/// <summary>
/// Plain text out of an OpenDocument file (.odt) — a ZIP of XML. Only the text
/// content survives.
///
/// Read defensively, because the file is foreign and ZIP inflation has no size
/// limit of its own: the content entry is bounded both by its declared size and
/// while it is decompressed, which is done in chunks. DTDs are prohibited, the
/// XML document's character count is capped, and the extracted text has its own
/// character budget.
/// </summary>
internal static class OdtText
{
	const string TextNamespace = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
	const string OfficeNamespace = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
	const string DrawNamespace = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";

	/// <summary>
	/// 64 &lt;&lt; 20 is 64 MiB. It is also used as the XML character cap below, so at most that
	/// many characters get parsed.
	/// </summary>
	public const long MaxExpandedBytes = 64 << 20;
	/// <summary>
	/// 8 &lt;&lt; 20 is about 8.4 million characters of extracted text, newlines between paragraphs
	/// included.
	/// </summary>
	const int MaxTextCharacters = 8 << 20;

	/// <summary>
	/// The document's text, one paragraph or heading per line. Notes, annotations
	/// and frames are left out entirely; tabs, line breaks and spaces survive. A
	/// document that cannot be read throws an <see cref="InvalidDataException"/>
	/// or a <see cref="System.Xml.XmlException"/>.
	/// </summary>
	public static string Extract(byte[] odt)
	{
		using MemoryStream whole = new(odt, writable: false);
		using ZipArchive archive = new(whole, ZipArchiveMode.Read);
		ZipArchiveEntry entry = archive.GetEntry("content.xml")
			?? throw new InvalidDataException("The file has no content.xml.");
		// The declared size is only checked up front; the copy loop below enforces the limit again
		// on the bytes actually inflated.
		if (entry.Length > MaxExpandedBytes)
			throw new InvalidDataException("content.xml is too large.");

		using MemoryStream document = new();
		using (Stream source = entry.Open())
		{
			byte[] chunk = new byte[64 << 10];
			int count;
			while ((count = source.Read(chunk, 0, chunk.Length)) > 0)
			{
				// Checked before writing, so the buffer never grows beyond MaxExpandedBytes
				// whatever the entry declares.
				if (document.Length + count > MaxExpandedBytes)
					throw new InvalidDataException("content.xml is too large.");
				document.Write(chunk, 0, count);
			}
		}
		// Rewound so the XML reader starts from the beginning of the inflated copy.
		document.Position = 0;

		XmlReaderSettings settings = new()
		{
			DtdProcessing = DtdProcessing.Prohibit,
			XmlResolver = null,
			MaxCharactersInDocument = MaxExpandedBytes,
			IgnoreComments = true,
			IgnoreProcessingInstructions = true
		};

		using XmlReader reader = XmlReader.Create(document, settings);
		List<string> paragraphs = new();
		StringBuilder? paragraph = null;
		int paragraphDepth = -1;
		int skippedDepth = -1;
		int textBudget = MaxTextCharacters;

		while (reader.Read())
		{
			// Everything inside a skipped element, nested paragraphs included, is dropped until
			// the reader returns to the depth where the skip began.
			if (skippedDepth >= 0)
			{
				if (reader.Depth == skippedDepth &&
					(reader.NodeType == XmlNodeType.EndElement ||
					 reader.NodeType == XmlNodeType.Element && reader.IsEmptyElement))
					skippedDepth = -1;
				continue;
			}

			switch (reader.NodeType)
			{
			case XmlNodeType.Element when IsSkipped(reader):
				// An empty skipped element has no end tag, so no skip state is set for it.
				if (!reader.IsEmptyElement) skippedDepth = reader.Depth;
				break;

			case XmlNodeType.Element when reader.NamespaceURI == TextNamespace:
				switch (reader.LocalName)
				{
				// Only the outermost paragraph or heading opens a line; a nested p or h is read
				// into the open one.
				case "p" or "h" when paragraph is null:
					// Pays in advance for the newline that string.Join will put in front of this
					// paragraph.
					if (paragraphs.Count > 0) Spend(ref textBudget, 1);
					paragraph = new StringBuilder();
					paragraphDepth = reader.Depth;
					if (reader.IsEmptyElement)
					{
						// A self-closing paragraph gets no EndElement, so it is recorded here as
						// an empty line.
						paragraphs.Add(string.Empty);
						paragraph = null;
						paragraphDepth = -1;
					}
					break;

				case "tab" when paragraph is not null:
					Spend(ref textBudget, 1);
					paragraph.Append('\t');
					break;

				case "line-break" when paragraph is not null:
					Spend(ref textBudget, 1);
					paragraph.Append('\n');
					break;

				case "s" when paragraph is not null:
					// text:s writes its count as attribute c; a missing or unparsable value gives
					// one space, and counts are held between 1 and 1000.
					int spaces = SpaceCount(reader);
					Spend(ref textBudget, spaces);
					paragraph.Append(' ', spaces);
					break;
				}
				break;

			// The depth check makes sure only the paragraph's own end tag closes it, not the end
			// tag of a span inside.
			case XmlNodeType.EndElement when paragraph is not null && reader.Depth == paragraphDepth:
				paragraphs.Add(paragraph.ToString());
				paragraph = null;
				paragraphDepth = -1;
				break;

			case XmlNodeType.Text or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace
					when paragraph is not null:
				AppendCollapsed(paragraph, reader.Value, ref textBudget);
				break;
			}
		}

		return string.Join('\n', paragraphs);
	}

	static bool IsSkipped(XmlReader reader)
		=> reader.NamespaceURI == TextNamespace && reader.LocalName == "note" ||
			reader.NamespaceURI == OfficeNamespace && reader.LocalName is "annotation" or "annotation-end" ||
			reader.NamespaceURI == DrawNamespace && reader.LocalName == "frame";

	static int SpaceCount(XmlReader reader)
		=> int.TryParse(reader.GetAttribute("c", TextNamespace), NumberStyles.None,
			CultureInfo.InvariantCulture, out int count) ? Math.Clamp(count, 1, 1000) : 1;

	static void Spend(ref int remaining, int count)
	{
		// Throws before appending, so the text never grows past MaxTextCharacters.
		if (count > remaining) throw new InvalidDataException("The OpenDocument text is too large.");
		remaining -= count;
	}

	/// <summary>XML white-space handling inside a paragraph: runs of space, tab and
	/// newline collapse to one space, and nothing follows one already there or the
	/// start of the paragraph.</summary>
	static void AppendCollapsed(StringBuilder paragraph, string value, ref int remaining)
	{
		foreach (char character in value)
		{
			if (character is ' ' or '\t' or '\n' or '\r')
			{
				// Whitespace after a tab or line break written from markup is dropped too, so "\t
				// " stays a single tab.
				if (paragraph.Length > 0 && paragraph[^1] is not (' ' or '\t' or '\n'))
				{
					Spend(ref remaining, 1);
					paragraph.Append(' ');
				}
			}
			else
			{
				Spend(ref remaining, 1);
				paragraph.Append(character);
			}
		}
	}
}
