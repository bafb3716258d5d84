using RALVALIA.Core.Licensing;
using RALVALIA.Core.Reading;

namespace RALVALIA.Presentation;

/// <summary>
/// The single place where free time is checked, refused and metered.
/// </summary>
public sealed class FreeTimeGate(
    FreeTimeLedger ledger,
    IFreeTimeStore store,
    IConfirmation confirmation,
    ISettingsNavigator navigator,
    TimeProvider clock)
{
    /// <summary>
    /// This guard is not locked, so it only stops re-entry from the same caller flow, such as a
    /// second start click while the prompt is still awaited.
    /// </summary>
    private bool _asking;

    public async Task<bool> AllowStartAsync()
    {
        // While time remains, no prompt is shown and the start is always allowed.
        if (!ledger.IsUsedUp)
        {
            return true;
        }

        // Nobody opens a second prompt over the first.
        if (_asking)
        {
            return false;
        }

        // The flag is cleared in finally, so a prompt that throws does not block every later one.
        _asking = true;
        try
        {
            if (await confirmation.ShowFreeTimeUsedAsync() == FreeTimeChoice.EnterKey)
            {
                navigator.Open(SettingsSection.License);
            }
        }
        finally
        {
            _asking = false;
        }

        // Once the time is spent, the start is refused even after the user goes to the licence
        // page.
        return false;
    }

    /// <summary>
    /// The low-time notice. It is shown only when no expiry date applies and
    /// the free time is running low.
    /// </summary>
    public Notice? LowNotice() => ledger.Calendar is null && ledger.IsLow
        ? new Notice("", FreeTimeCopy.LowLine(ledger.Left), NoticeKind.Informational, true, NoticeAction.None)
        : null;

    /// <summary>
    /// A meter for the loaded Prompter.
    /// </summary>
    public FreeTimeMeter StartMeter(ReadingSession session) => new(session, ledger, store, clock);
}
