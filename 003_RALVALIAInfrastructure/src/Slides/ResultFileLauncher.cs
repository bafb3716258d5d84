using System.Diagnostics;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>
/// Opens <b>exported files</b> — the pdf/pptx the OS hands them to (UX.md §3.5's
/// "Open — documents opened outside RALVALIA, including the ones you export from it"). Infrastructure
/// because this is the whole job: <c>Process.Start</c> with ShellExecute is an OS service, and
/// the import allow-list (architecture-design.md §9) is what keeps it out of Presentation.
/// </summary>
public sealed class ResultFileLauncher : IResultFileLauncher {
    /// <summary>What the OS should own. Anything else (a recovery image) is revealed instead.</summary>
    private static readonly string[] Openable = [".pdf", ".pptx"];

    private readonly Action<string>? _log;

    public ResultFileLauncher(Action<string>? log = null) {
        _log = log;
    }

    public void Open(string path) {
        // Only .pdf and .pptx go to the shell's default app, and the extension match ignores case;
        // any other path is revealed in Explorer instead.
        if (Openable.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) {
            Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return;
        }

        Reveal(path);
    }

    public void Reveal(string path) {
        if (Directory.Exists(path)) {
            // Already a folder — open it.
            Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { path }, UseShellExecute = false });
            return;
        }

        // Explorer's "/select," switch has to be joined to the path as a single argument so the
        // file comes up highlighted in its folder.
        Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + path }, UseShellExecute = false });
    }

    /// <summary>
    /// Launch failures are logged when a logger is given and otherwise dropped, so a failed open
    /// never throws to the caller.
    /// </summary>
    private void Start(ProcessStartInfo info) {
        try {
            using Process? process = Process.Start(info);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or FileNotFoundException) {
            _log?.Invoke("could not open " + info.FileName + ": " + ex.Message);
        }
    }
}
