namespace RALVALIA.Slides.Rendering;

/// <summary>
/// The raw bytes of a project asset (e.g. an imported PDF), supplied by the host so this
/// renderer needn't reference it.
/// </summary>
public interface ISlideAssetSource
{
    /// <summary>
    /// Returns the stored asset's whole contents as bytes, so PDF rendering never needs a reference
    /// to the host.
    /// </summary>
    byte[] GetAssetBytes(string assetId);
}
