using RALVALIA.Core.Slides;

namespace RALVALIA.Presentation.Slides;

/// Keeps up to four retired models alive and disposes those that fall out of that window;
/// retired documents are disposed once neither a kept model nor a view still holds them.
///
/// `shown` answers whether a view still holds a document — it is handed in, so disposal stays
/// the caller's explicit act.
public sealed class SlidesRetirement
{
    public const int Kept = 4;

    private readonly List<IDisposable> _models = [];
    private readonly List<(IDisposable? Editor, ISlidesDocument Document)> _documents = [];

    /// Park the displaced model and dispose whatever falls off the end of the keep window
    /// (up to four displaced models are retained; the fifth disposes the oldest).
    public void Retire(IDisposable model, Func<ISlidesDocument, bool> shown)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(shown);
        _models.Add(model);
        while (_models.Count > Kept)
        {
            // Disposing from the front drops the oldest model first, so with Kept at 4 the fifth
            // retire disposes the first.
            _models[0].Dispose();
            _models.RemoveAt(0);
        }
        // Released after trimming, so documents whose editor just fell out of the window can go
        // now.
        ReleaseDocuments(shown);
    }

    public void RetireEditor(IDisposable? editor, ISlidesDocument document, Func<ISlidesDocument, bool> shown)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(shown);
        // The entry is recorded before Retire so the release pass in Retire already sees it and
        // keeps it while its editor is among the kept models.
        _documents.Add((editor, document));
        if (editor is not null)
        {
            Retire(editor, shown);
        }
        else
        {
            ReleaseDocuments(shown);
        }
    }

    public void DisposeModels()
    {
        foreach (var model in _models)
        {
            model.Dispose();
        }
        _models.Clear();
    }

    public void DisposeDocuments(ISlidesDocument? last)
    {
        // Compared by reference, so one document listed under several editors, or also passed as
        // last, is disposed once.
        var disposed = new HashSet<ISlidesDocument>(ReferenceEqualityComparer.Instance);
        foreach (var (_, document) in _documents)
        {
            if (disposed.Add(document))
            {
                document.Dispose();
            }
        }
        _documents.Clear();
        if (last is not null && disposed.Add(last))
        {
            last.Dispose(); // the active document, unless it was already disposed above
        }
    }

    private void ReleaseDocuments(Func<ISlidesDocument, bool> shown)
    {
        // Walking backwards lets entries be removed in place without skipping the next one.
        for (var index = _documents.Count - 1; index >= 0; index--)
        {
            var (editor, document) = _documents[index];
            if (editor is not null && _models.Exists(model => ReferenceEquals(model, editor)))
            {
                continue;
            }
            _documents.RemoveAt(index);
            // The entry is removed first, so this check sees only the other entries; a document
            // still listed under a kept editor stays alive and is disposed when its last entry
            // leaves.
            if (!shown(document) && !_documents.Exists(entry => ReferenceEquals(entry.Document, document)))
            {
                document.Dispose();
            }
        }
    }
}
