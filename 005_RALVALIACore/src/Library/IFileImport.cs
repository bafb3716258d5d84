/*
 * Import contract: a caller can test a path with Accepts before calling ImportAsync, or pass a
 * whole list to ImportManyAsync. Both methods take an optional cancellation token.
 */
namespace RALVALIA.Core.Library;

public interface IFileImport
{
    IReadOnlyList<string> SupportedExtensions { get; }

    string FormatList { get; }

    bool Accepts(string path);

    Task<FileImportResult> ImportAsync(string path, CancellationToken cancellationToken = default);

    Task<FileImportBatch> ImportManyAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default);
}
