/*
 * Holds four fixed picker rules, picture or media for insertion or replacement, each made of a
 * list of accepted extensions, a byte ceiling and the message raised when a file exceeds it.
 * Callers choose a rule with ForInsertion or ForReplacement, then call ValidateSize with the
 * picked file's length.
 */
namespace RALVALIA.Presentation.Slides.Services;

/// <summary>The accepted file types and size ceiling for picking a picture or
/// media asset, for insertion or replacement.</summary>
public sealed class SlidesAssetPickerPolicy
{
    private static readonly SlidesAssetPickerPolicy PictureInsertion = new(
        Array.AsReadOnly(new[] {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".webp" }),
        40L * 1024 * 1024,
        "Choose an image smaller than 40 MB.");
    private static readonly SlidesAssetPickerPolicy MediaInsertion = new(
        Array.AsReadOnly(new[] { ".mp4", ".m4v", ".mov", ".wmv", ".mp3", ".m4a", ".wav", ".aac" }),
        512L * 1024 * 1024,
        "Choose a video or audio file smaller than 512 MB.");
    private static readonly SlidesAssetPickerPolicy PictureReplacement;
    private static readonly SlidesAssetPickerPolicy MediaReplacement;

    /// <summary>
    /// Builds the replacement rules after the insertion ones exist: the picture list is copied with
    /// .pdf appended, and the media list is reused as is; both replacements cap at 128 MB.
    /// </summary>
    static SlidesAssetPickerPolicy()
    {
        var withPdf = new string[PictureInsertion.FileTypes.Count + 1];
        var index = 0;
        foreach (var type in PictureInsertion.FileTypes) withPdf[index++] = type;
        withPdf[index] = ".pdf";
        PictureReplacement = new SlidesAssetPickerPolicy(
            Array.AsReadOnly(withPdf),
            128L * 1024 * 1024,
            "Choose a media file smaller than 128 MB.");
        MediaReplacement = new SlidesAssetPickerPolicy(
            MediaInsertion.FileTypes, 128L * 1024 * 1024,
            "Choose a media file smaller than 128 MB.");
    }

    private SlidesAssetPickerPolicy(
        IReadOnlyList<string> fileTypes,
        long maximumBytes,
        string sizeError)
    {
        FileTypes = fileTypes;
        MaximumBytes = maximumBytes;
        SizeError = sizeError;
    }

    public IReadOnlyList<string> FileTypes { get; }
    public long MaximumBytes { get; }
    public string SizeError { get; }

    /// <summary>The types a fresh picture takes (no PDF), or video and audio
    /// at the media ceiling.</summary>
    public static SlidesAssetPickerPolicy ForInsertion(bool media)
        => media ? MediaInsertion : PictureInsertion;

    public static SlidesAssetPickerPolicy ForReplacement(bool media)
        => media ? MediaReplacement : PictureReplacement;

    public void ValidateSize(ulong size)
    {
        // The cast keeps its value since every ceiling is positive; the 40 MB picture limit is
        // 41,943,040 bytes, so a size of 41,943,041 throws while an equal size passes.
        if (size > (ulong)MaximumBytes) throw new IOException(SizeError);
    }
}
