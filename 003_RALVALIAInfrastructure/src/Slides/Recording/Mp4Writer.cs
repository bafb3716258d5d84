/*
 * Writes an MP4 movie through Media Foundation. The constructor starts the platform and opens the
 * file, then sets H.264 and optional AAC output types on the MPEG-4 sink and matching BGRA and PCM
 * input types on a sink writer over that sink. WriteVideo and WriteAudio copy each frame or block
 * into a new memory buffer, wrapped in a timed sample for stream 0 or 1. Finish finalizes the
 * writer, closes the file and stamps the title through the shell property store; Dispose must
 * still follow to release the COM objects and balance MFStartup. Buffers, samples and the property
 * store are called through raw vtable slots.
 */
using System.Runtime.InteropServices;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>The media type handle the Media Foundation calls pass; its attributes are set through <see cref="IMFAttributes"/>.</summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
internal interface IMFMediaType
{
}

/// <summary>
/// The methods must stay in the native vtable order after IUnknown's three; moving or dropping one
/// would send every later call to the wrong slot.
/// </summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d")]
internal interface IMFSinkWriter
{
    /// <summary>
    /// PreserveSig hands back the HRESULT instead of throwing; every caller passes it to Check.
    /// </summary>
    [PreserveSig] int AddStream(IMFMediaType type, out uint index);
    [PreserveSig] int SetInputMediaType(uint index, IMFMediaType type, IMFAttributes? encoding);
    [PreserveSig] int BeginWriting();
    [PreserveSig] int WriteSample(uint index, nint sample);
    [PreserveSig] int SendStreamTick(uint index, long timestamp);
    [PreserveSig] int PlaceMarker(uint index, nint context);
    [PreserveSig] int NotifyEndOfSegment(uint index);
    [PreserveSig] int Flush(uint index);
    [PreserveSig] int Finalize_();
}

/// <summary>
/// An H.264/AAC MP4 through Media Foundation's MPEG-4 sink: BGRA frames and 16-bit mono PCM in,
/// encoded by the sink writer. Times and durations are in 100 ns units. <see cref="Finish"/> writes
/// the index; a writer disposed without it leaves an unplayable file.
/// </summary>
internal sealed unsafe partial class Mp4Writer : IDisposable
{
    /// <summary>
    /// Attribute keys and GUID values for the media types; they are only ever passed to Set.
    /// </summary>
    private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"), Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71"), Audio = new("73647561-0000-0010-8000-00AA00389B71");
    private static readonly Guid H264 = new("34363248-0000-0010-8000-00AA00389B71"), Rgb32 = new("00000016-0000-0010-8000-00AA00389B71");
    private static readonly Guid Aac = new("00001610-0000-0010-8000-00AA00389B71"), Pcm = new("00000001-0000-0010-8000-00AA00389B71");
    private static readonly Guid AverageBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e"), InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d"), FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid PixelAspect = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6"), DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid BitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669"), SamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    private static readonly Guid Channels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a"), BytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    private static readonly Guid BlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d"), AacProfile = new("7632f0e6-9538-4d61-acda-ea29c8c14456");

    /// <summary>
    /// Passed to MFStartup; the MFShutdown in Dispose balances it.
    /// </summary>
    private const int MfVersion = 0x20070;
    private const uint AccessWrite = 2, OpenFailIfExists = 0;

    private readonly IMFByteStream _file;
    private readonly IMFMediaSink _sink;
    private readonly IMFSinkWriter _writer;
    private readonly bool _audio;
    private readonly string _path, _title;
    /// <summary>
    /// _started is true from construction until Finish has finalized the writer; Dispose reads it
    /// to decide whether the sink still needs shutting down and the file closing.
    /// </summary>
    private bool _started = true, _disposed;

    public Mp4Writer(string path, int width, int height, int framesPerSecond, int videoBitsPerSecond, int audioRate, string title)
    {
        // Media Foundation is started before any file, type or sink is created; a failing HRESULT
        // throws before anything else exists.
        Check(MFStartup(MfVersion, 0));
        // An audioRate of zero or less makes a video-only movie: no AAC output type, no input on
        // stream 1, and WriteAudio throws.
        _audio = audioRate > 0;
        Check(MFCreateFile(AccessWrite, OpenFailIfExists, 0, path, out _file));
        var videoOut = VideoType(H264, width, height, framesPerSecond);
        Set(videoOut, AverageBitrate, (uint)videoBitsPerSecond);
        var audioOut = _audio ? AudioType(Aac, audioRate) : null;
        if (audioOut is not null)
        {
            Set(audioOut, BytesPerSecond, 16_000u); // 128 kbit/s
            Set(audioOut, AacProfile, 0x29u);
        }
        // The sink takes the encoded output types: video is stream 0 and, when present, audio is
        // stream 1, the indices used by SetInputMediaType and Write.
        Check(MFCreateMPEG4MediaSink(_file, videoOut, audioOut, out _sink));
        Check(MFCreateSinkWriterFromMediaSink(_sink, null, out _writer));
        // Same size and frame rate as the H.264 output, so only the subtype differs; a width of
        // 1280 gives a stride of 5120 bytes.
        var videoIn = VideoType(Rgb32, width, height, framesPerSecond);
        // A positive stride: the frames are top-down.
        Set(videoIn, DefaultStride, (uint)(width * 4));
        Check(_writer.SetInputMediaType(0, videoIn, null));
        if (_audio)
        {
            var audioIn = AudioType(Pcm, audioRate);
            // One 16-bit mono frame is 2 bytes, so at 48,000 Hz the byte rate is 96,000.
            Set(audioIn, BlockAlignment, 2u);
            Set(audioIn, BytesPerSecond, (uint)(audioRate * 2));
            Check(_writer.SetInputMediaType(1, audioIn, null));
        }
        // BeginWriting comes only after every stream has its input type.
        Check(_writer.BeginWriting());
        _path = path;
        _title = title;
    }

    /// <summary>
    /// Stream 0 takes one top-down BGRA frame of width*height*4 bytes; at 30 fps, frame 30 has time
    /// 10,000,000 and duration 333,333.
    /// </summary>
    public void WriteVideo(ReadOnlySpan<byte> bgra, long timeHns, long durationHns) => Write(0, bgra, timeHns, durationHns);

    public void WriteAudio(ReadOnlySpan<byte> pcm, long timeHns, long durationHns)
    {
        if (!_audio) throw new InvalidOperationException("This movie has no voice track.");
        Write(1, pcm, timeHns, durationHns);
    }

    public void Finish()
    {
        // If finalizing throws, _started stays true, so Dispose still shuts the sink down and
        // closes the file.
        Check(_writer.Finalize_());
        _started = false;
        // Closing first leaves the finished movie free for WriteTitle to open through the shell.
        _file.Close();
        WriteTitle();
    }

    /// <summary>The title goes into the finished file's System.Title; a file whose format handler
    /// refuses it keeps the movie untitled.</summary>
    private void WriteTitle()
    {
        Guid iid = new("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99");
        // A negative HRESULT returns before any memory is allocated, so nothing needs freeing.
        if (SHGetPropertyStoreFromParsingName(_path, 0, 2 /* GPS_READWRITE */, ref iid, out nint store) < 0) return;
        // The PropVariant points at this copy, so the copy must outlive SetValue; the finally
        // frees it after Commit.
        nint text = Marshal.StringToCoTaskMemUni(_title);
        try
        {
            PropertyKey key = new() { Format = new("F29F85E0-4FF9-1068-AB91-08002B27B3D9"), Id = 2 };
            PropVariant value = new() { Type = 31 /* VT_LPWSTR */, Pointer = text };
            // Commit runs only when SetValue succeeded; its own result is ignored.
            if (Vtable<nint, nint, nint, int>(store, 6)(store, (nint)(&key), (nint)(&value)) >= 0) // SetValue
                Vtable<nint, int>(store, 7)(store); // Commit
        }
        finally
        {
            Marshal.FreeCoTaskMem(text);
            // Drops the reference that SHGetPropertyStoreFromParsingName handed out.
            Marshal.Release(store);
        }
    }

    /// <summary>
    /// Sequential layout, as the native key: the format GUID, then the property id.
    /// </summary>
    private struct PropertyKey
    {
        public Guid Format;
        public uint Id;
    }

    /// <summary>
    /// Type and three reserved words fill the first 8 bytes, so Pointer sits where the string
    /// pointer is read; Extra pads the value to the native size.
    /// </summary>
    private struct PropVariant
    {
        public ushort Type, Reserved1, Reserved2, Reserved3;
        public nint Pointer, Extra;
    }

    public void Dispose()
    {
        // A second Dispose returns at once, so no COM object is released twice and MFShutdown runs
        // once.
        if (_disposed) return;
        _disposed = true;
        // Without Finish the sink is shut down as it is; the file has no index.
        if (_started)
        {
            _sink.Shutdown();
            _file.Close();
        }
        // Released whether or not Finish ran; the writer goes before the sink and file it was
        // built over.
        Marshal.ReleaseComObject(_writer);
        Marshal.ReleaseComObject(_sink);
        Marshal.ReleaseComObject(_file);
        MFShutdown();
    }

    private void Write(uint stream, ReadOnlySpan<byte> data, long timeHns, long durationHns)
    {
        // A fresh buffer per sample, sized to the data, which is copied in, so the caller may
        // reuse its span once Write returns.
        Check(MFCreateMemoryBuffer((uint)data.Length, out nint buffer));
        // Zero until MFCreateSample succeeds, so the finally releases only what was made.
        nint sample = 0;
        try
        {
            byte* target;
            Check(Vtable<nint, nint, nint, nint, int>(buffer, 3)(buffer, (nint)(&target), 0, 0)); // Lock
            data.CopyTo(new Span<byte>(target, data.Length));
            Check(Vtable<nint, int>(buffer, 4)(buffer)); // Unlock
            // A new buffer reports a current length of zero; without this the sample would carry
            // no data.
            Check(Vtable<nint, uint, int>(buffer, 6)(buffer, (uint)data.Length)); // SetCurrentLength
            Check(MFCreateSample(out sample));
            // IMFSample's own methods follow IUnknown's 3 and IMFAttributes' 30 slots.
            Check(Vtable<nint, nint, int>(sample, 42)(sample, buffer)); // AddBuffer
            Check(Vtable<nint, long, int>(sample, 36)(sample, timeHns)); // SetSampleTime
            Check(Vtable<nint, long, int>(sample, 38)(sample, durationHns)); // SetSampleDuration
            // The releases below drop only this method's references to the sample and buffer.
            Check(_writer.WriteSample(stream, sample));
        }
        finally
        {
            if (sample != 0) Marshal.Release(sample);
            Marshal.Release(buffer);
        }
    }

    /// <summary>
    /// Reads the object's vtable pointer, takes the entry at the slot and calls it as stdcall with
    /// the object as first argument; the type arguments must match the native signature exactly.
    /// </summary>
    private static delegate* unmanaged[Stdcall]<T1, T2, TResult> Vtable<T1, T2, TResult>(nint unknown, int slot)
        => (delegate* unmanaged[Stdcall]<T1, T2, TResult>)(*(void***)unknown)[slot];

    private static delegate* unmanaged[Stdcall]<T1, TResult> Vtable<T1, TResult>(nint unknown, int slot)
        => (delegate* unmanaged[Stdcall]<T1, TResult>)(*(void***)unknown)[slot];

    private static delegate* unmanaged[Stdcall]<T1, T2, T3, TResult> Vtable<T1, T2, T3, TResult>(nint unknown, int slot)
        => (delegate* unmanaged[Stdcall]<T1, T2, T3, TResult>)(*(void***)unknown)[slot];

    private static delegate* unmanaged[Stdcall]<T1, T2, T3, T4, TResult> Vtable<T1, T2, T3, T4, TResult>(nint unknown, int slot)
        => (delegate* unmanaged[Stdcall]<T1, T2, T3, T4, TResult>)(*(void***)unknown)[slot];

    private static IMFMediaType VideoType(Guid subtype, int width, int height, int framesPerSecond)
    {
        Check(MFCreateMediaType(out var type));
        Set(type, MajorType, Video);
        Set(type, Subtype, subtype);
        Set(type, InterlaceMode, 2u); // progressive
        // Width in the high 32 bits, height in the low: 1280x720 packs as 1280<<32 | 720.
        Set(type, FrameSize, ((ulong)width << 32) | (uint)height);
        // The frame rate is the ratio framesPerSecond/1, e.g. 30/1; the pixel aspect below is 1/1.
        Set(type, FrameRate, ((ulong)framesPerSecond << 32) | 1);
        Set(type, PixelAspect, (1UL << 32) | 1);
        return type;
    }

    private static IMFMediaType AudioType(Guid subtype, int rate)
    {
        Check(MFCreateMediaType(out var type));
        Set(type, MajorType, Audio);
        Set(type, Subtype, subtype);
        // PCM input and AAC output are both declared 16-bit mono at the same rate, so no
        // resampling is asked of the encoder.
        Set(type, BitsPerSample, 16u);
        Set(type, SamplesPerSecond, (uint)rate);
        Set(type, Channels, 1u);
        return type;
    }

    /// <summary>
    /// Casting to IMFAttributes queries the media type for that interface; the value's C# type
    /// picks SetGUID, SetUINT32 or SetUINT64, which is why literals carry u or UL suffixes.
    /// </summary>
    private static void Set(IMFMediaType type, Guid key, Guid value) => Check(((IMFAttributes)type).SetGUID(ref key, ref value));
    private static void Set(IMFMediaType type, Guid key, uint value) => Check(((IMFAttributes)type).SetUINT32(ref key, value));
    private static void Set(IMFMediaType type, Guid key, ulong value) => Check(((IMFAttributes)type).SetUINT64(ref key, value));

    /// <summary>
    /// Throws for a failing HRESULT and returns for success codes.
    /// </summary>
    private static void Check(int hr) => Marshal.ThrowExceptionForHR(hr);

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHGetPropertyStoreFromParsingName(string path, nint bindContext, int flags, ref Guid iid, out nint store);

    [LibraryImport("mfplat.dll")]
    private static partial int MFStartup(int version, int flags);

    [LibraryImport("mfplat.dll")]
    private static partial int MFShutdown();

    /// <summary>
    /// These pass or return [ComImport] interfaces, which LibraryImport does not marshal, so they
    /// use DllImport.
    /// </summary>
    [DllImport("mfplat.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateFile(uint accessMode, uint openMode, uint flags, string path, out IMFByteStream stream);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out IMFMediaType type);

    [DllImport("mf.dll")]
    private static extern int MFCreateMPEG4MediaSink(IMFByteStream stream, IMFMediaType video, IMFMediaType? audio, out IMFMediaSink sink);

    [DllImport("mfreadwrite.dll")]
    private static extern int MFCreateSinkWriterFromMediaSink(IMFMediaSink sink, IMFAttributes? attributes, out IMFSinkWriter writer);

    [LibraryImport("mfplat.dll")]
    private static partial int MFCreateMemoryBuffer(uint length, out nint buffer);

    [LibraryImport("mfplat.dll")]
    private static partial int MFCreateSample(out nint sample);
}
