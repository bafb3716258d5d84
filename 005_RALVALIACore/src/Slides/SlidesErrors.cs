using System;
using System.Linq;
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Engine;

namespace RALVALIA.Core.Slides;

/// <summary>
/// These values must match the status numbers the engine reports; From switches on them directly.
/// </summary>
internal static class SlidesStatus
{
    public const int BadRequest = -1;
    public const int WouldBlock = -2;
    public const int BadAnswer = -7;
    public const int Rejected = -100;
}

internal static class SlidesErrors
{
    /// <summary>
    /// Status picks the exception type, and Code only refines it for BadRequest and Rejected; every
    /// other status becomes an internal failure.
    /// </summary>
    public static SlidesException From(Engine.SlidesNativeException native)
    {
        var code = Parse(native.Code);
        return native.Status switch
        {
            SlidesStatus.WouldBlock => new SlidesStateException(
                native.Message, native.Function),
            SlidesStatus.BadAnswer => new SlidesInternalException(
                native.Message, native.Status, native.Function),
            SlidesStatus.BadRequest or SlidesStatus.Rejected => new SlidesException(
                code is SlidesErrorCode.Unknown && native.Status == SlidesStatus.BadRequest
                    ? SlidesErrorCode.BadRequest
                    : code,
                native.Message,
                native.Code.Length > 0 ? native.Code : null,
                native.Status,
                native.Function),
            _ => new SlidesInternalException(native.Message, native.Status, native.Function),
        };
    }

    /// The wire names are the enum's own member names, so a plain
    /// (case-insensitive) parse is the whole mapping.
    public static SlidesErrorCode Parse(string code)
    {
        // An empty or unrecognised name maps to Unknown and is never an error.
        if (code.Length == 0) return SlidesErrorCode.Unknown;
        // Enum.TryParse also accepts numeric strings, so a digit string from the wire parses to
        // whatever member has that value.
        return Enum.TryParse(code, ignoreCase: true, out SlidesErrorCode parsed)
            ? parsed
            : SlidesErrorCode.Unknown;
    }
}

/// A failure from the slides layer. Everything a consumer can meet flows
/// through this one type so it can catch one thing and switch on the code.
public class SlidesException : Exception
{
    public SlidesException(
        SlidesErrorCode code,
        string message,
        string? codeText = null,
        int status = 0,
        string? function = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        // When no wire text is given, the enum member name stands in for it.
        CodeText = codeText ?? code.ToString();
        Status = status;
        Function = function;
    }

    public SlidesErrorCode Code { get; }

    /// The engine's own name for <see cref="Code"/>, for anything that
    /// needs the wire value.
    public string CodeText { get; }

    public int Status { get; }

    /// The core function the failure came from, where there is one.
    public string? Function { get; }
}

/// The platform could not be reached at all.
public sealed class SlidesUnavailableException : SlidesException
{
    public SlidesUnavailableException(string message, Exception? inner = null)
        : base(SlidesErrorCode.NoPlatform, message, "unavailable", innerException: inner)
    {
        // Cause holds the same object as InnerException.
        Cause = inner;
    }

    public Exception? Cause { get; }
}

/// The engine refused because it is busy.
public sealed class SlidesStateException : SlidesException
{
    public SlidesStateException(string message, string? function = null)
        : base(SlidesErrorCode.Refused, message, "state", SlidesStatus.WouldBlock, function)
    {
    }
}

/// Something went wrong below the boundary in a way the reader cannot fix
/// (a wrong-shaped answer).
public sealed class SlidesInternalException : SlidesException
{
    public SlidesInternalException(string message, int status = SlidesStatus.BadAnswer, string? function = null)
        : base(SlidesErrorCode.Unknown, message, "internal", status, function)
    {
    }
}
