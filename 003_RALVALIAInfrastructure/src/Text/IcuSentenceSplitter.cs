/*
 * Splits text into sentences with ICU's break iterator, called through function pointers resolved
 * from the library on first use. Sentences opens a sentence iterator over the pinned text, walks
 * from First through Next until UBRK_DONE, turns each pair of neighbouring boundaries into a
 * Range, and closes the iterator. A load failure is logged once and null is cached, so later calls
 * return nothing.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RALVALIA.Core.Library;

namespace RALVALIA.Infrastructure.Text;

/// <summary>
/// Sentence boundaries from the ICU that ships with Windows (icu.dll, unversioned exports).
/// Where ICU cannot be had, no sentences are found.
/// </summary>
public sealed unsafe partial class IcuSentenceSplitter : ISentenceSplitter
{
    private const int SentenceBreak = 3; // UBRK_SENTENCE
    private const int Done = -1;         // UBRK_DONE

    private readonly ILogger<IcuSentenceSplitter> _log;
    private readonly Lazy<Icu?> _icu;

    public IcuSentenceSplitter(ILogger<IcuSentenceSplitter> log, string library)
    {
        _log = log;
        _icu = new Lazy<Icu?>(() => Open(library));
    }

    public IEnumerable<Range> Sentences(string text)
    {
        if (_icu.Value is not { } icu || text.Length == 0)
            return [];
        List<Range> sentences = [];
        // status must start at zero (U_ZERO_ERROR). ICU reports errors as positive codes and
        // warnings as negative ones, so only a positive status stops the split.
        int status = 0;
        fixed (char* chars = text)
        {
            // A null locale selects ICU's default locale, and the text is passed as UTF-16 units.
            nint breaker = icu.Open(SentenceBreak, null, chars, text.Length, &status);
            if (status > 0)
            {
                LogFailed(_log, status);
                return [];
            }
            try
            {
                // For "Hi. Bye." the boundaries are 0, 4 and 8, then DONE, which yields 0..4 and
                // 4..8.
                for (int start = icu.First(breaker), end = icu.Next(breaker); end != Done; start = end, end = icu.Next(breaker))
                    sentences.Add(start..end);
            }
            finally
            {
                // ICU's iterator reads the caller's buffer rather than a copy, so it is closed
                // inside the fixed block while the text is still pinned.
                icu.Close(breaker);
            }
        }
        return sentences;
    }

    private Icu? Open(string library)
    {
        if (!NativeLibrary.TryLoad(library, out nint handle))
        {
            LogUnavailable(_log, library);
            return null;
        }
        return new Icu(
            (delegate* unmanaged[Cdecl]<int, byte*, char*, int, int*, nint>)NativeLibrary.GetExport(handle, "ubrk_open"),
            (delegate* unmanaged[Cdecl]<nint, int>)NativeLibrary.GetExport(handle, "ubrk_first"),
            (delegate* unmanaged[Cdecl]<nint, int>)NativeLibrary.GetExport(handle, "ubrk_next"),
            (delegate* unmanaged[Cdecl]<nint, void>)NativeLibrary.GetExport(handle, "ubrk_close"));
    }

    private sealed class Icu(
        delegate* unmanaged[Cdecl]<int, byte*, char*, int, int*, nint> open,
        delegate* unmanaged[Cdecl]<nint, int> first,
        delegate* unmanaged[Cdecl]<nint, int> next,
        delegate* unmanaged[Cdecl]<nint, void> close)
    {
        public delegate* unmanaged[Cdecl]<int, byte*, char*, int, int*, nint> Open => open;
        public delegate* unmanaged[Cdecl]<nint, int> First => first;
        public delegate* unmanaged[Cdecl]<nint, int> Next => next;
        public delegate* unmanaged[Cdecl]<nint, void> Close => close;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Sentence splitting is unavailable: {Library} could not be loaded")]
    private static partial void LogUnavailable(ILogger logger, string library);

    [LoggerMessage(Level = LogLevel.Warning, Message = "ICU sentence break failed (UErrorCode {Status})")]
    private static partial void LogFailed(ILogger logger, int status);
}
