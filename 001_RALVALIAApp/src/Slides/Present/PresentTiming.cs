/*
 * Per-slide timing hooks for present navigation that do nothing: Start returns zero as its
 * timestamp, and Shown ignores that value along with the slide, build step and annotate mode.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Slides;
using RALVALIA.App.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Record;
using SkiaSharp.Views.Windows;

namespace RALVALIA.App.Slides.Present;

/// <summary>Per-slide timing for present-mode navigation.</summary>
/// <remarks>Both members are no-ops.</remarks>
internal static class PresentTiming
{
    /// <summary>
    /// Returns zero on every call.
    /// </summary>
    public static long Start() => 0L;
    /// <summary>
    /// The body is empty, so the annotate mode passed in receives no call from here.
    /// </summary>
    public static void Shown(long started, string slideId, int buildStep, PresentAnnotateMode annotate) { }
}
