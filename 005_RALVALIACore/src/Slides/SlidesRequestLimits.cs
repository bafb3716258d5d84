namespace RALVALIA.Core.Slides;

/// <summary>
/// Request-size limits.
///
/// <see cref="MaxAssetFileBytes"/> caps a single picked asset's file size
/// so that its base64 encoding (about 4/3 larger) stays within
/// <see cref="MaxJsonStringLength"/>. An oversized asset is refused with
/// <see cref="AssetTooLarge"/>; the shared shape of that refusal is
/// <see cref="AssetTooLargeFailure"/>.
/// </summary>
public static class SlidesRequestLimits
{
    /// Max UTF-8 byte length of any single JSON string passed to the core.
    public const int MaxJsonStringLength = 166_666_666;

    /// Max file size accepted from a picker for ONE asset (bytes).
    public const long MaxAssetFileBytes = 124_999_998L;

    /// The error message surfaced verbatim when an asset file exceeds
    /// <see cref="MaxAssetFileBytes"/>.
    public const string AssetTooLarge =
        "Choose a media file smaller than 119 MB.";

    /// <summary>
    /// Status 0 and a null wire code mean CodeText falls back to "InvalidDocument".
    /// </summary>
    public static SlidesException AssetTooLargeFailure(string? function = null) =>
        new(
            SlidesErrorCode.InvalidDocument,
            AssetTooLarge,
            null,
            0,
            function);
};
