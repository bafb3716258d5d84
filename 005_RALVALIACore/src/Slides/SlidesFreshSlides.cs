using RALVALIA.Core.Slides.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RALVALIA.Core.Slides;

/// <summary>
/// Fresh-slide semantics: a slide is fresh when it holds only design
/// elements, a title still showing one of the default titles and an empty
/// body.
/// </summary>
public static class SlidesFreshSlides
{
    /// <summary>Default titles the core may have written.</summary>
    public static IReadOnlyList<string> Titles { get; } = [
        "New slide",
        "Untitled slide",
        "Welcome",
    ];

    private static readonly string[] DesignRoles =
        ["decoration", "accentRule", "title", "body", "slideNumber"];

    /// <summary>
    /// Cheap hint from the summary alone: visible, no words and a default
    /// title.
    /// </summary>
    public static bool HasFreshWords(SlideSummary slide)
    {
        ArgumentNullException.ThrowIfNull(slide);
        return !slide.Hidden
            && slide.Words == 0
            && Titles.Contains(slide.Title, StringComparer.Ordinal);
    }

    public static async Task<bool> IsFreshAsync(
        ISlidesDocument document,
        SlideSummary slide,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The cheap summary check runs first, so frames are fetched only for slides that could
        // still be fresh.
        if (!HasFreshWords(slide)) return false;

        var frames = await document.SlideFramesAsync(slide.Id, cancellationToken).ConfigureAwait(false);
        // Any element outside the design roles is content.
        if (frames.Elements.Any(element =>
                !DesignRoles.Contains(
                    element.PlaceholderRole ?? "",
                    StringComparer.OrdinalIgnoreCase)))
        {
            return false;
        }
        // If there is no title or body placeholder, the display list is never fetched.
        if (!frames.Elements.Any(element =>
                IsRole(element, "title") || IsRole(element, "body")))
        {
            return true; // no title or body placeholder at all
        }
        var list = await document.SlideDisplayListAsync(slide.Id, cancellationToken: cancellationToken).ConfigureAwait(false);
        foreach (var element in frames.Elements)
        {
            var isTitle = IsRole(element, "title");
            if (!isTitle && !IsRole(element, "body")) continue;
            var words = WordsOf(list, element.Id);
            // A title must match a default title exactly after trimming, while a body only needs
            // to be blank.
            if (isTitle
                    ? !Titles.Contains(words, StringComparer.Ordinal)
                    : words.Trim().Length > 0)
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsRole(SlideFrameElement element, string role) =>
        string.Equals(element.PlaceholderRole, role, StringComparison.OrdinalIgnoreCase);

    private static string WordsOf(DisplayList list, string elementId)
    {
        // Display elements are matched to frame elements by source id, ignoring case; an element
        // with no display counterpart reads as empty text.
        var element = list.Elements.FirstOrDefault(element =>
            string.Equals(element.SourceId, elementId, StringComparison.OrdinalIgnoreCase));
        return
            element?.Text?.Paragraphs.SelectMany(paragraph => paragraph.Runs)
            .Select(run => run.Text)
            .ToList() is { } segments
            ? string.Concat(segments).Trim()
            : "";
    }
}
