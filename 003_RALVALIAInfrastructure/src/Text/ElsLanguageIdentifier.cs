/*
 * Detects the languages of a text with Windows' Extended Linguistic Services, reached through
 * function pointers taken from the library on first use. Open asks MappingGetServices for the
 * service matching the language-detection GUID and keeps its info together with the recognize and
 * free-bag exports in a Service. Identify pins the string, passes it to recognize, reads the tags
 * out of the first returned range and then frees the bag. If the library cannot be loaded or no
 * service is found, a warning is logged and null is cached, so that call and every later one
 * return an empty list.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RALVALIA.Core.Library;

namespace RALVALIA.Infrastructure.Text;

/// <summary>
/// Windows' Extended Linguistic Services language detection (elscore.dll). The candidates come
/// back most likely first, as BCP-47 tags. Where the service cannot be had, nothing is
/// identified, which leaves the script undecided.
/// </summary>
public sealed unsafe partial class ElsLanguageIdentifier : ILanguageIdentifier
{
    /// <summary>ELS_GUID_LANGUAGE_DETECTION.</summary>
    private static readonly Guid LanguageDetection = new("CF7E00B1-909B-4D95-A8F4-611F7C377702");

    private readonly ILogger<ElsLanguageIdentifier> _log;
    /// <summary>
    /// Lazy keeps whatever Open returned, null included, so the library is loaded and services
    /// enumerated at most once per instance.
    /// </summary>
    private readonly Lazy<Service?> _service;

    public ElsLanguageIdentifier(ILogger<ElsLanguageIdentifier> log, string library)
    {
        _log = log;
        _service = new Lazy<Service?>(() => Open(library));
    }

    public IReadOnlyList<string> Identify(string text)
    {
        if (_service.Value is not { } service || text.Length == 0)
            return [];
        // Size must hold the struct's byte size before the call; the service fills in the
        // remaining fields.
        MappingPropertyBag bag = new() { Size = (nuint)sizeof(MappingPropertyBag) };
        fixed (char* chars = text)
        {
            // A negative HRESULT is a failure; the method then returns before the try block, so
            // the bag is not freed on that path.
            int hr = service.Recognize(service.Info, chars, (uint)text.Length, 0, null, &bag);
            if (hr < 0)
            {
                LogFailed(_log, hr);
                return [];
            }
        }
        try
        {
            // The first range carries the candidates as a double-null-terminated list.
            if (bag.RangesCount == 0 || bag.Ranges[0].Data == null)
                return [];
            List<string> tags = [];
            // Each tag is read up to its NUL, and the pointer then moves past it. For data
            // "en\0fr\0\0" this reads "en", moves 3 chars to "fr", moves 3 more to the final NUL
            // and stops.
            for (char* tag = (char*)bag.Ranges[0].Data; *tag != '\0'; tag += tags[^1].Length + 1)
                tags.Add(new string(tag));
            return tags;
        }
        finally
        {
            // The bag's ranges belong to the service, so they are released here even when no tags
            // were read.
            service.FreeBag(&bag);
        }
    }

    private Service? Open(string library)
    {
        if (!NativeLibrary.TryLoad(library, out nint handle))
        {
            LogUnavailable(_log, library);
            return null;
        }
        var get = (delegate* unmanaged[Stdcall]<MappingEnumOptions*, MappingServiceInfo**, uint*, int>)NativeLibrary.GetExport(handle, "MappingGetServices");
        // The GUID is copied to a local so its address can be stored in options without pinning
        // the static field.
        Guid guid = LanguageDetection;
        MappingEnumOptions options = new() { Size = (nuint)sizeof(MappingEnumOptions), Guid = &guid };
        MappingServiceInfo* services;
        uint count;
        // services points at the service infos found; only the first one is kept and used for
        // recognition.
        int hr = get(&options, &services, &count);
        // Finding no service counts as unavailable, just like a failing HRESULT.
        if (hr < 0 || count == 0)
        {
            LogFailed(_log, hr);
            return null;
        }
        return new Service(
            services,
            (delegate* unmanaged[Stdcall]<MappingServiceInfo*, char*, uint, uint, void*, MappingPropertyBag*, int>)NativeLibrary.GetExport(handle, "MappingRecognizeText"),
            (delegate* unmanaged[Stdcall]<MappingPropertyBag*, int>)NativeLibrary.GetExport(handle, "MappingFreePropertyBag"));
    }

    /// <summary>
    /// Holds the first service info together with the two exports, so they can be cached as a
    /// single Lazy value.
    /// </summary>
    private sealed class Service(
        MappingServiceInfo* info,
        delegate* unmanaged[Stdcall]<MappingServiceInfo*, char*, uint, uint, void*, MappingPropertyBag*, int> recognize,
        delegate* unmanaged[Stdcall]<MappingPropertyBag*, int> freeBag)
    {
        public MappingServiceInfo* Info => info;
        public delegate* unmanaged[Stdcall]<MappingServiceInfo*, char*, uint, uint, void*, MappingPropertyBag*, int> Recognize => recognize;
        public delegate* unmanaged[Stdcall]<MappingPropertyBag*, int> FreeBag => freeBag;
    }

    /// <summary>MAPPING_SERVICE_INFO, only ever handled by pointer.</summary>
    private struct MappingServiceInfo;

    /// <summary>
    /// Sequential layout keeps the fields in this exact order, so the struct matches the native
    /// record that the pointers are passed to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MappingEnumOptions
    {
        public nuint Size;
        public char* Category, InputLanguage, OutputLanguage, InputScript, OutputScript, InputContentType, OutputContentType;
        public Guid* Guid;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MappingDataRange
    {
        public uint StartIndex, EndIndex;
        public char* Description;
        public uint DescriptionLength;
        public void* Data;
        public uint DataSize;
        public char* ContentType;
        public char** ActionIds;
        public uint ActionsCount;
        public char** ActionDisplayNames;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MappingPropertyBag
    {
        public nuint Size;
        public MappingDataRange* Ranges;
        public uint RangesCount;
        public void* ServiceData;
        public uint ServiceDataSize;
        public void* CallerData;
        public uint CallerDataSize;
        public void* Context;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Language detection is unavailable: {Library} could not be loaded")]
    private static partial void LogUnavailable(ILogger logger, string library);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Language detection failed (HRESULT {Result:X8})")]
    private static partial void LogFailed(ILogger logger, int result);
}
