using System;
using System.Collections.Generic;
using System.IO;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides;

/// <summary>Options for creating the PDF bytes.</summary>
public sealed record PdfExportOptions
{
    /// <summary>
    /// Hidden slides and build steps are on by default, so a bare options record exports everything
    /// but the script.
    /// </summary>
    public bool IncludeHidden { get; init; } = true;
    public bool IncludeBuilds { get; init; } = true;
    /// <summary>
    /// Off unless set, so speaker text is left out of PDFs by default.
    /// </summary>
    public bool IncludeScript { get; init; }
}

/// <summary>Pages written and warnings collected while making PDF bytes.</summary>
public sealed record PdfExportReport(int PageCount, IReadOnlyList<string> Warnings);

/// <summary>Options for importing extracted pages from PDF bytes.</summary>
public sealed record PdfImportOptions
{
    /// <summary>
    /// On by default, so imports carry the source bytes unless turned off.
    /// </summary>
    public bool IncludeOriginalBytes { get; init; } = true;

    /// <summary>
    /// Off by default; RenderScale matters only when this is true.
    /// </summary>
    public bool RenderPages { get; init; }
    /// <summary>
    /// Pages render at twice their size when rendering is on.
    /// </summary>
    public double RenderScale { get; init; } = 2.0;
}

/// <summary>One entry in the app's local recent-deck list.</summary>
public sealed record RecentDeck(string Path, string Title, DateTimeOffset? Date, string ThumbnailPath);

/// <summary>What a successful open returns: the document and what the import captured.</summary>
public sealed record SlidesOpened(ISlidesDocument? Document, ImportReport Report);
