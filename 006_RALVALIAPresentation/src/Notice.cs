namespace RALVALIA.Presentation;

/// <summary>
/// Một thông báo: tiêu đề, nội dung, loại, có đóng được hay không, và hành động đi kèm.
/// </summary>
public sealed record Notice(string Title, string Message, NoticeKind Kind,
    bool Closable = true, NoticeAction Action = NoticeAction.None, bool Announce = false,
    bool PersistCustomNoticeDismissal = false);
