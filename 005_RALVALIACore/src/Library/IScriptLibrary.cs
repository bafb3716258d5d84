/*
 * Script store contract: LoadAsync is the only asynchronous member. Every other member is
 * synchronous and addresses scripts by Guid; Create and Restore return a ScriptRecord, and a
 * Changed event lets listeners react to changes.
 */
namespace RALVALIA.Core.Library;

public interface IScriptLibrary
{
    Task LoadAsync();

    IReadOnlyList<ScriptRecord> Scripts { get; }

    event EventHandler Changed;

    bool SaveFailing { get; }

    Guid? LastSelectedId { get; set; }

    bool TakeFirstRestore();

    ScriptRecord Create(string title, string content);

    void UpdateContent(Guid id, string content);

    void CommitTitle(Guid id, string committedTitle, bool typed);

    void SetPinned(Guid id, bool pinned);

    void Delete(Guid id);

    ScriptRecord Restore(ScriptRecord script);

    void NoteDraft(Guid id);

    bool LeaveDraft(Guid id);

    void SaveWhenLeaving();

    void MarkUsed(Guid id);

    void Flush();
}
