/*
 * A surface that callers drive with DonePageModel snapshots and that raises leave requests
 * carrying a DoneCloseReason.
 */
namespace RALVALIA.Core.Done;

public interface IDoneWindowSurface
{
    event Action<DoneCloseReason> LeaveRequested;

    bool HomeVisible { get; }

    void Show(DonePageModel page);

    void Update(DonePageModel page);

    void Close();

    void ArmHomeReturn();
}
