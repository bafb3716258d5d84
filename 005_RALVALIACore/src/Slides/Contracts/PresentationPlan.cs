/*
 * Mutable records holding a presentation plan: talk text, a word count, and lists of slides,
 * element builds and cues, each tied to a slide through SlideIndex, plus a request carrying width
 * and height defaults.
 */
using System.Text.Json;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record PresentSlide
{
    public int SlideIndex { get; set; }
    public string SlideId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Spoken { get; set; } = "";
    public int WordStart { get; set; }
    public int WordEnd { get; set; }
    /// <summary>
    /// Nullable, so null marks a turn boundary that was never set, unlike WordStart and WordEnd,
    /// which default to zero.
    /// </summary>
    public int? TurnStart { get; set; }
    public int? TurnEnd { get; set; }
    public string TurnPhrase { get; set; } = "";
    public bool NeedsClick { get; set; }
    public int ClickSteps { get; set; }
    public double? AdvanceAfterSeconds { get; set; }
}

public sealed record PresentBuild
{
    public int SlideIndex { get; set; }
    public string BuildId { get; set; } = "";
    public string ElementId { get; set; } = "";
    /// <summary>
    /// Effect and Trigger fall back to "appear" and "onClick" when not assigned.
    /// </summary>
    public string Effect { get; set; } = "appear";
    public string Trigger { get; set; } = "onClick";
    public double Duration { get; set; }
    public double Delay { get; set; }
    public int? BeatWordOffset { get; set; }
    public string BeatPhrase { get; set; } = "";
}

public sealed record PresentPlan
{
    /// <summary>
    /// Kept as an unparsed JsonElement; null when no value is given.
    /// </summary>
    public JsonElement? Live { get; set; }

    public string Talk { get; set; } = "";
    public string RawTalk { get; set; } = "";
    public int WordCount { get; set; }
    public List<PresentSlide> Slides { get; set; } = [];
    public List<PresentBuild> Builds { get; set; } = [];
    public List<PresentCue> Cues { get; set; } = [];
}

public sealed record PresentCue
{
    public int SlideIndex { get; set; }
    /// <summary>
    /// Starts as a fresh CueValue, so it is non-null unless null is assigned.
    /// </summary>
    public CueValue Cue { get; set; } = new CueValue();
}

public sealed record CameraBubbleValue
{
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double Diameter { get; set; }
}

public sealed record RecordPlanRequest
{
    /// <summary>
    /// Defaults give 1280 by 720 when no size is supplied.
    /// </summary>
    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 720;
}
