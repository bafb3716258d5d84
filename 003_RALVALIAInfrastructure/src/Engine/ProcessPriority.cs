using System.ComponentModel;
using System.Diagnostics;
using RALVALIA.Core.Reading;

namespace RALVALIA.Infrastructure.Engine;

/// <summary>
/// Lifts this process to above-normal priority while a reading runs, and puts back the class it
/// had before.
/// </summary>
public sealed class ProcessPriority : IProcessPriority
{
    private ProcessPriorityClass? _previous;

    public void Raise()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            _previous = process.PriorityClass;
            process.PriorityClass = ProcessPriorityClass.AboveNormal;
        }
        catch (Win32Exception)
        {
            // Windows refused the change; the reading runs at the priority it has.
            _previous = null;
        }
    }

    public void Restore()
    {
        if (_previous is not { } previous) return;
        _previous = null;
        try
        {
            using var process = Process.GetCurrentProcess();
            process.PriorityClass = previous;
        }
        catch (Win32Exception)
        {
        }
    }
}
