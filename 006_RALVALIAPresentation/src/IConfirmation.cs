namespace RALVALIA.Presentation;

/// <summary>
/// Only the reset question has a default body; it answers false, so an implementation that leaves
/// it out never resets.
/// </summary>
public interface IConfirmation
{
    /// <summary>
    /// Xác nhận trước khi deactivate. True nếu người dùng vẫn muốn deactivate.
    /// </summary>
    System.Threading.Tasks.Task<bool> ConfirmDeactivateAsync();

    /// <summary>Cuối Free Time.</summary>
    System.Threading.Tasks.Task<FreeTimeChoice> ShowFreeTimeUsedAsync();

    /// <summary>Reset cài đặt — true nếu người dùng xác nhận.</summary>
    System.Threading.Tasks.Task<bool> ConfirmResetAsync() => System.Threading.Tasks.Task.FromResult(false);
}
