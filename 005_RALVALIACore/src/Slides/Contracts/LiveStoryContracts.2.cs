/*
 * Data records for a live-story feature, serialized with System.Text.Json. A projection holds a
 * revision counter, settings and a list of sentences, and each sentence holds chips that point at
 * slide elements, optionally an effect, and optionally a token range. The request records bundle
 * the inputs for item, effect, settings, preview and auto-anchor calls, and most of them carry an
 * optional ExpectedRevision of the same long type as the projection's Revision. Properties marked
 * JsonIgnore are computed on read and never written to JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts
{
    // LiveStorySettings lives in RALVALIA.Engine.Slides.PcrSidecarSupport.Models (visible to RALVALIA.Core).
    using LiveStorySettings = RALVALIA.Engine.Slides.PcrSidecarSupport.Models.LiveStorySettings;

    /// <summary>
    /// Values can only be set at construction through init. The defaults are enabled, focus off,
    /// and a lead of 0.9 seconds.
    /// </summary>
    public sealed record AutoStorySettingsEntry
    {
        public bool Enabled { get; init; } = true;
        public bool FocusEnabled { get; init; } = false;
        public double LeadSeconds { get; init; } = 0.9;
    }

    // --- Live Story projection ---
    public sealed record LiveStoryProjection
    {
        /// <summary>
        /// Starts at 0, and nothing in these records changes it.
        /// </summary>
        public long Revision { get; set; } = 0;
        public LiveStorySettings Settings { get; set; } = new();
        public List<LiveStorySentence> Sentences { get; set; } = new();
    }

    public sealed record LiveStorySentence
    {
        public string Id { get; set; } = "";
        public string SlideId { get; set; } = "";
        public int SlideIndex { get; set; }
        /// <summary>
        /// A sentence keeps both a token range (StartToken, EndToken) and a separate Start/Length
        /// pair, and nothing here keeps the two consistent.
        /// </summary>
        public int StartToken { get; set; }
        public int EndToken { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public string Text { get; set; } = "";
        public bool AnchorsStale { get; set; }
        public bool Hidden { get; set; } = false;
        public List<LiveStoryChip> Chips { get; set; } = new();

        [JsonIgnore]
        public string SlideLabel => "";
        [JsonIgnore]
        public string StatusLabel => AnchorsStale ? "Anchors stale" : "Anchored";
    }

    public sealed record LiveStoryChip
    {
        public string Id { get; set; } = "";
        public string ElementId { get; set; } = "";
        /// <summary>
        /// Declared nullable but defaults to an empty string rather than null.
        /// </summary>
        public string? EffectId { get; set; } = "";
        public int? ParagraphIndex { get; set; }
        public string Kind { get; set; } = "text";
        public string Label { get; set; } = "";
        /// <summary>
        /// Nullable here, unlike the non-null int token bounds on LiveStorySentence, so a chip can
        /// have no token range.
        /// </summary>
        public int? StartToken { get; set; }
        public int? EndToken { get; set; }
        public bool ManualOnly { get; set; } = false;
        public int Order { get; set; }

        [JsonIgnore]
        public bool IsEffect => !String.IsNullOrWhiteSpace(EffectId);
        [JsonIgnore]
        public string AnchorLabel => "";
        [JsonIgnore]
        public string AccessibleLabel => "";
    }

    // --- Endpoint request/response DTOs ---
    public sealed record LiveStoryItemRequest
    {
        public long? ExpectedRevision { get; set; }
        public string SlideId { get; set; } = "";
        public string? ItemId { get; set; } = "";
        public string ElementId { get; set; } = "";
        /// <summary>
        /// The nullable fields let a request tell "not supplied" (null) apart from a real 0 or
        /// false.
        /// </summary>
        public string? EffectId { get; set; }
        public int? ParagraphIndex { get; set; }
        public int? StartToken { get; set; }
        public int? EndToken { get; set; }
        public bool? ManualOnly { get; set; }
        public int? Order { get; set; }
    }

    public sealed record LiveStoryEffectRequest
    {
        public long? ExpectedRevision { get; set; }
        public string SlideId { get; set; } = "";
        public string ElementId { get; set; } = "";
        public int? ParagraphIndex { get; set; }
        /// <summary>
        /// Defaults to "caption", while a chip's Kind defaults to "text".
        /// </summary>
        public string Kind { get; set; } = "caption";
        public int Start { get; set; }
        public int Length { get; set; }
        public RectValue? Region { get; set; }
        public string? CalloutStyle { get; set; }
        public double? ZoomScale { get; set; }
        public double? FromValue { get; set; }
        public double? ToValue { get; set; }
        public List<int>? ChartIndices { get; set; }
    }

    public sealed record LiveStorySettingsRequest
    {
        public long? ExpectedRevision { get; set; }
        /// <summary>
        /// These are non-nullable with no initializers, so omitted JSON fields read as false, false
        /// and 0. AutoStorySettingsEntry instead defaults to true, false and 0.9.
        /// </summary>
        public bool Enabled { get; set; }
        public bool FocusEnabled { get; set; }
        public double LeadSeconds { get; set; }
    }

    public sealed record LiveStoryPreviewRequest
    {
        public string SlideId { get; set; } = "";
        public int TokenIndex { get; set; }
        public double WordsPerMinute { get; set; }
        public bool Reset { get; set; }
        public bool ReduceMotion { get; set; }
    }

    public sealed record LiveStoryAutoAnchorRequest
    {
        public long? ExpectedRevision { get; set; }
        public string SlideId { get; set; } = "";
    }
}
