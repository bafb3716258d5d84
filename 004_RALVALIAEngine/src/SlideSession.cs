namespace RALVALIA.Engine;

using Microsoft.Win32.SafeHandles;

/// <summary>
/// A failure reported by the native slides library, carrying its status,
/// stable code and the function that failed.
/// </summary>
public sealed class SlidesNativeException : Exception
{
    /// <summary>
    /// Message goes to the base exception; status, code and function are kept for callers to
    /// inspect.
    /// </summary>
    public SlidesNativeException(int status, string code, string message, string function)
        : base(message)
    {
        Status = status;
        Code = code;
        Function = function;
    }

    /// <summary>The native status value.</summary>
    public int Status { get; }
    /// <summary>Stable string form of the error, e.g. "unsupported_fragment".</summary>
    public string Code { get; }
    /// <summary>The native entry that failed.</summary>
    public string Function { get; }
}

/// <summary>
/// Owns a native slides document; releasing the handle closes it.
/// </summary>
public sealed class SlidesDocHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// The parameterless constructor lets interop marshalling create the handle and set its value.
    /// </summary>
    public SlidesDocHandle() : base(ownsHandle: true) { }

    internal SlidesDocHandle(IntPtr handle) : base(ownsHandle: true)
        => SetHandle(handle);

    /// <summary>
    /// A zero or minus-one handle counts as invalid, so Close runs only for a real document.
    /// </summary>
    protected override bool ReleaseHandle()
    {
        SlidesNativeCore.Close(handle);
        return true;
    }
}
