/*
 * Captures frames from the first Windows video capture device through Media Foundation and raises
 * them as top-down, opaque 32-bit BGRA arrays. StartAsync activates the device, builds a source
 * reader with video processing enabled, asks it for RGB32, and starts a background thread that
 * reads samples synchronously. Stop sets a volatile flag, joins that thread and releases the COM
 * objects. StartAsync and Stop serialize on one lock. The constructor starts Media Foundation and
 * Dispose shuts it down, so Dispose must come last.
 */
using System.Runtime.InteropServices;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>
/// With InterfaceIsIUnknown, the declared method order defines the native vtable slots, so members
/// of these interfaces must not be reordered or removed.
/// </summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
internal interface IMFAttributes
{
    [PreserveSig] int GetItem(ref Guid key, nint value);
    [PreserveSig] int GetItemType(ref Guid key, out int type);
    [PreserveSig] int CompareItem(ref Guid key, nint value, out int result);
    [PreserveSig] int Compare(IMFAttributes theirs, int matchType, out int result);
    [PreserveSig] int GetUINT32(ref Guid key, out uint value);
    [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
    [PreserveSig] int GetDouble(ref Guid key, out double value);
    [PreserveSig] int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] int GetStringLength(ref Guid key, out uint length);
    [PreserveSig] int GetString(ref Guid key, nint buffer, uint size, out uint length);
    [PreserveSig] int GetAllocatedString(ref Guid key, out nint value, out uint length);
    [PreserveSig] int GetBlobSize(ref Guid key, out uint size);
    [PreserveSig] int GetBlob(ref Guid key, nint buffer, uint size, out uint written);
    [PreserveSig] int GetAllocatedBlob(ref Guid key, out nint buffer, out uint size);
    [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out nint unknown);
    [PreserveSig] int SetItem(ref Guid key, nint value);
    [PreserveSig] int DeleteItem(ref Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(ref Guid key, uint value);
    [PreserveSig] int SetUINT64(ref Guid key, ulong value);
    [PreserveSig] int SetDouble(ref Guid key, double value);
    [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [PreserveSig] int SetBlob(ref Guid key, nint buffer, uint size);
    [PreserveSig] int SetUnknown(ref Guid key, nint unknown);
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount(out uint count);
    [PreserveSig] int GetItemByIndex(uint index, out Guid key, nint value);
    [PreserveSig] int CopyAllItems(IMFAttributes destination);
}

/// <summary>
/// ReadLoop locks a sample's contiguous buffer through this interface; every successful Lock must
/// be paired with Unlock.
/// </summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
internal interface IMFMediaBuffer
{
    [PreserveSig] int Lock(out nint buffer, out uint maxLength, out uint currentLength);
    [PreserveSig] int Unlock();
    [PreserveSig] int GetCurrentLength(out uint length);
    [PreserveSig] int SetCurrentLength(uint length);
    [PreserveSig] int GetMaxLength(out uint length);
}

[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("ad4c1b00-4bf7-422f-9175-756693d9130d")]
internal interface IMFByteStream
{
    [PreserveSig] int GetCapabilities(out uint capabilities);
    [PreserveSig] int GetLength(out ulong length);
    [PreserveSig] int SetLength(ulong length);
    [PreserveSig] int GetCurrentPosition(out ulong position);
    [PreserveSig] int SetCurrentPosition(ulong position);
    [PreserveSig] int IsEndOfStream(out int atEnd);
    [PreserveSig] int Read(nint buffer, uint count, out uint read);
    [PreserveSig] int BeginRead(nint buffer, uint count, nint callback, nint state);
    [PreserveSig] int EndRead(nint result, out uint read);
    [PreserveSig] int Write(nint buffer, uint count, out uint written);
    [PreserveSig] int BeginWrite(nint buffer, uint count, nint callback, nint state);
    [PreserveSig] int EndWrite(nint result, out uint written);
    [PreserveSig] int Seek(uint origin, long offset, uint flags, out ulong position);
    [PreserveSig] int Flush();
    [PreserveSig] int Close();
}

[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6ef2a660-47c0-4666-b13d-cbb717f2fa2c")]
internal interface IMFMediaSink
{
    [PreserveSig] int GetCharacteristics(out uint characteristics);
    [PreserveSig] int AddStreamSink(uint id, IMFMediaType type, out nint streamSink);
    [PreserveSig] int RemoveStreamSink(uint id);
    [PreserveSig] int GetStreamSinkCount(out uint count);
    [PreserveSig] int GetStreamSinkByIndex(uint index, out nint streamSink);
    [PreserveSig] int GetStreamSinkById(uint id, out nint streamSink);
    [PreserveSig] int SetPresentationClock(nint clock);
    [PreserveSig] int GetPresentationClock(out nint clock);
    [PreserveSig] int Shutdown();
}

/// <summary>
/// The first Windows video capture device, read through a Media Foundation source reader that
/// converts to 32-bit BGR; each frame is handed on as a top-down BGRA copy on the reader thread.
/// </summary>
internal sealed unsafe partial class MediaFoundationCameraSource : ICameraSource, ICameraFailureSource
{
    /// <summary>
    /// These keys and values are set on, or read from, Media Foundation attribute stores in Devices
    /// and Configure.
    /// </summary>
    private static readonly Guid SourceType = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3"), VideoCapture = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
    private static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"), Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71"), Rgb32 = new("00000016-0000-0010-8000-00AA00389B71");
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d"), DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MediaSourceId = new("279a808d-aec7-40c8-9c6b-a6b492c78a66");
    /// <summary>
    /// FirstVideoStream is the stream index given to every reader call. The two flags, when
    /// returned by ReadSample, end the read loop.
    /// </summary>
    private const uint FirstVideoStream = 0xFFFFFFFC, ReaderError = 0x1, EndOfStream = 0x2;
    /// <summary>
    /// StartAsync maps this HRESULT, from activation or from reader creation, to
    /// RecordCameraOutcome.Denied.
    /// </summary>
    private const int AccessDenied = unchecked((int)0x80070005);

    /// <summary>
    /// Serializes StartAsync and Stop so the COM pointers and _started are not changed
    /// concurrently.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Raw COM pointers, each holding one reference. Close releases them and zeroes them, so a
    /// second Close does nothing.
    /// </summary>
    private nint _source, _reader;
    private Thread? _thread;
    /// <summary>
    /// Volatile because the reader thread checks it on every iteration while another thread sets
    /// it.
    /// </summary>
    private volatile bool _stopping;
    private bool _started;

    /// <summary>
    /// Throws if Media Foundation fails to start; the matching MFShutdown is in Dispose.
    /// </summary>
    public MediaFoundationCameraSource() => Marshal.ThrowExceptionForHR(MFStartup(0x20070, 0));

    public event Action<CameraFrame>? FrameArrived;
    public event Action? CameraStopped;

    /// <summary>
    /// Only counts the devices; every activation object returned is released before returning.
    /// </summary>
    public bool HasCamera()
    {
        var devices = Devices(out uint count);
        Release(devices, count);
        return count > 0;
    }

    /// <summary>
    /// Runs on the thread pool. The token is checked only once, before activation, so cancelling
    /// after that does not undo a start.
    /// </summary>
    public Task<RecordCameraOutcome> StartAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        using (_gate.EnterScope())
        {
            // A second start while running returns Ready without opening the device again.
            if (_started) return RecordCameraOutcome.Ready;
            var devices = Devices(out uint count);
            try
            {
                if (count == 0) return RecordCameraOutcome.Unavailable;
                cancellationToken.ThrowIfCancellationRequested();
                Guid iid = MediaSourceId;
                nint source;
                // Slot 33 is called with the device's own pointer as the first argument, which is
                // why that pointer appears twice.
                int hr = Vtable<nint, nint, nint, int>(devices[0], 33)(devices[0], (nint)(&iid), (nint)(&source)); // IMFActivate.ActivateObject
                if (hr == AccessDenied) return RecordCameraOutcome.Denied;
                if (hr < 0) return RecordCameraOutcome.Unavailable;
                _source = source;
            }
            finally
            {
                // Runs on every path, including the early Unavailable and Denied returns, so no
                // device reference leaks.
                Release(devices, count);
            }
            // Enabling video processing lets the reader convert the camera's native format into
            // the RGB32 that Configure asks for.
            Marshal.ThrowExceptionForHR(MFCreateAttributes(out IMFAttributes options, 1));
            Guid key = EnableVideoProcessing;
            options.SetUINT32(ref key, 1);
            int opened = MFCreateSourceReaderFromMediaSource(_source, options, out _reader);
            Marshal.ReleaseComObject(options);
            // The short-circuit keeps Configure from running when no reader was created. Close
            // also shuts down the source that was already activated.
            if (opened < 0 || !Configure(out int width, out int height, out int stride))
            {
                Close();
                return opened == AccessDenied ? RecordCameraOutcome.Denied : RecordCameraOutcome.Unavailable;
            }
            // Cleared before the thread starts, so a flag left over from an earlier Stop cannot
            // end the new loop at once.
            _stopping = false;
            _started = true;
            _thread = new Thread(() => ReadLoop(width, height, stride)) { Name = "RALVALIA camera", IsBackground = true };
            _thread.Start();
            return RecordCameraOutcome.Ready;
        }
    }, cancellationToken);

    /// <summary>
    /// Holds the lock while joining, so a StartAsync on another thread waits until the old reader
    /// thread has exited.
    /// </summary>
    public void Stop()
    {
        using (_gate.EnterScope())
        {
            if (!_started) return;
            _stopping = true;
            // A handler running on the reader thread may call Stop. Joining itself would deadlock,
            // so the loop instead sees _stopping once the handler returns.
            if (Thread.CurrentThread != _thread) _thread?.Join();
            _started = false;
            // Runs only after the thread has finished, so ReadLoop never uses a released reader.
            Close();
        }
    }

    public void Dispose()
    {
        Stop();
        MFShutdown();
    }

    /// <summary>Asks the reader for RGB32 and reads the size and row order it settled on.</summary>
    private bool Configure(out int width, out int height, out int stride)
    {
        // The outputs are zeroed first so every early false return leaves defined values.
        width = height = stride = 0;
        Marshal.ThrowExceptionForHR(MFCreateMediaType(out IMFMediaType wanted));
        var attributes = (IMFAttributes)wanted;
        Guid major = MajorType, video = Video, sub = Subtype, rgb = Rgb32;
        attributes.SetGUID(ref major, ref video);
        attributes.SetGUID(ref sub, ref rgb);
        // GetComInterfaceForObject returns a pointer with its own reference, released right after
        // the call.
        nint wantedPointer = Marshal.GetComInterfaceForObject<IMFMediaType, IMFMediaType>(wanted);
        int hr = Vtable<nint, uint, nint, nint, int>(_reader, 7)(_reader, FirstVideoStream, 0, wantedPointer); // SetCurrentMediaType
        Marshal.Release(wantedPointer);
        Marshal.ReleaseComObject(wanted);
        if (hr < 0) return false;
        nint current;
        if (Vtable<nint, uint, nint, int>(_reader, 6)(_reader, FirstVideoStream, (nint)(&current)) < 0) return false; // GetCurrentMediaType
        // The wrapper takes its own reference, so the one returned by GetCurrentMediaType is
        // dropped at once.
        var type = (IMFAttributes)Marshal.GetObjectForIUnknown(current);
        Marshal.Release(current);
        Guid size = FrameSize, strideKey = DefaultStride;
        bool sized = type.GetUINT64(ref size, out ulong packed) >= 0;
        // Width is in the high 32 bits and height in the low 32; 640 by 480 packs as
        // 0x00000280000001E0.
        width = (int)(packed >> 32);
        height = (int)(packed & 0xFFFFFFFF);
        // Without a stride attribute, RGB rows run bottom-up.
        stride = type.GetUINT32(ref strideKey, out uint rows) >= 0 ? (int)rows : -width * 4;
        Marshal.ReleaseComObject(type);
        // A missing size attribute or a zero dimension fails configuration, so ReadLoop never
        // allocates an empty frame.
        return sized && width > 0 && height > 0;
    }

    private void ReadLoop(int width, int height, int stride)
    {
        while (!_stopping)
        {
            uint flags;
            long time;
            nint sample = 0;
            // With flags 0, ReadSample blocks until a sample, an error or end of stream arrives.
            // This is why Stop's Join waits for the current read to return.
            int hr = Vtable<nint, uint, uint, nint, nint, nint, nint, int>(_reader, 9)(_reader, FirstVideoStream, 0, 0, (nint)(&flags), (nint)(&time), (nint)(&sample)); // ReadSample
            if (hr < 0 || (flags & (ReaderError | EndOfStream)) != 0)
            {
                if (sample != 0) Marshal.Release(sample);
                // CameraStopped fires only on an unexpected end; a deliberate Stop sets _stopping
                // first and stays silent.
                if (!_stopping) CameraStopped?.Invoke();
                return;
            }
            // A successful call can return no sample; the loop simply reads again.
            if (sample == 0) continue;
            try
            {
                nint contiguous;
                // Continue inside the try still runs the finally, so the sample is released.
                if (Vtable<nint, nint, int>(sample, 41)(sample, (nint)(&contiguous)) < 0) continue; // ConvertToContiguousBuffer
                var buffer = (IMFMediaBuffer)Marshal.GetObjectForIUnknown(contiguous);
                Marshal.Release(contiguous);
                // A fresh array for each frame lets handlers keep it after the event returns.
                var frame = new byte[width * height * 4];
                if (buffer.Lock(out nint data, out _, out uint length) >= 0)
                {
                    try
                    {
                        int row = width * 4;
                        // A buffer shorter than the absolute stride times the height is not
                        // copied, so the frame stays zero-filled and becomes opaque black.
                        if (length >= (long)Math.Abs(stride) * height)
                            for (int y = 0; y < height; y++)
                            {
                                // A negative stride starts at the bottom row.
                                long offset = stride >= 0 ? (long)y * stride : (long)(height - 1 - y) * -stride;
                                new ReadOnlySpan<byte>((byte*)data + offset, row).CopyTo(frame.AsSpan(y * row, row));
                            }
                    }
                    finally
                    {
                        buffer.Unlock();
                    }
                    // Every pixel's fourth byte is set to 255, so frames are always fully opaque
                    // whatever the reader wrote there.
                    for (int alpha = 3; alpha < frame.Length; alpha += 4) frame[alpha] = 255;
                    FrameArrived?.Invoke(new CameraFrame(width, height, frame));
                }
                // Runs whether or not Lock succeeded. No frame is raised when Lock fails.
                Marshal.ReleaseComObject(buffer);
            }
            finally
            {
                Marshal.Release(sample);
            }
        }
    }

    /// <summary>
    /// The reader is released before the source is shut down and released.
    /// </summary>
    private void Close()
    {
        if (_reader != 0) { Marshal.Release(_reader); _reader = 0; }
        if (_source != 0)
        {
            Vtable<nint, int>(_source, 12)(_source); // IMFMediaSource.Shutdown
            Marshal.Release(_source);
            _source = 0;
        }
    }

    /// <summary>
    /// MFEnumDeviceSources returns a CoTaskMem array of activation pointers. The array is copied
    /// and freed here, but each pointer still holds a reference the caller must release. On failure
    /// the count is forced to 0 and an empty array is returned.
    /// </summary>
    private static nint[] Devices(out uint count)
    {
        Marshal.ThrowExceptionForHR(MFCreateAttributes(out IMFAttributes filter, 1));
        Guid key = SourceType, value = VideoCapture;
        filter.SetGUID(ref key, ref value);
        int hr = MFEnumDeviceSources(filter, out nint array, out count);
        Marshal.ReleaseComObject(filter);
        if (hr < 0) { count = 0; return []; }
        var devices = new nint[count];
        new ReadOnlySpan<nint>((void*)array, (int)count).CopyTo(devices);
        Marshal.FreeCoTaskMem(array);
        return devices;
    }

    private static void Release(nint[] devices, uint count)
    {
        // Bounded by count rather than the array length, matching the count from Devices.
        for (int index = 0; index < count; index++) Marshal.Release(devices[index]);
    }

    /// <summary>
    /// Reads the object's vtable pointer, its first pointer-sized field, and returns the Stdcall
    /// function at the given slot. Callers pass the object itself as the first argument. The
    /// overloads differ only in parameter count.
    /// </summary>
    private static delegate* unmanaged[Stdcall]<T1, TResult> Vtable<T1, TResult>(nint unknown, int slot)
        => (delegate* unmanaged[Stdcall]<T1, TResult>)(*(void***)unknown)[slot];
    private static delegate* unmanaged[Stdcall]<T1, T2, TResult> Vtable<T1, T2, TResult>(nint unknown, int slot)
        => (delegate* unmanaged[Stdcall]<T1, T2, TResult>)(*(void***)unknown)[slot];
    private static delegate* unmanaged[Stdcall]<T1, T2, T3, TResult> Vtable<T1, T2, T3, TResult>(nint unknown, int slot)
        => (delegate* unmanaged[Stdcall]<T1, T2, T3, TResult>)(*(void***)unknown)[slot];
    private static delegate* unmanaged[Stdcall]<T1, T2, T3, T4, TResult> Vtable<T1, T2, T3, T4, TResult>(nint unknown, int slot)
        => (delegate* unmanaged[Stdcall]<T1, T2, T3, T4, TResult>)(*(void***)unknown)[slot];
    private static delegate* unmanaged[Stdcall]<T1, T2, T3, T4, T5, T6, T7, TResult> Vtable<T1, T2, T3, T4, T5, T6, T7, TResult>(nint unknown, int slot)
        => (delegate* unmanaged[Stdcall]<T1, T2, T3, T4, T5, T6, T7, TResult>)(*(void***)unknown)[slot];

    [LibraryImport("mfplat.dll")]
    private static partial int MFStartup(int version, int flags);

    [LibraryImport("mfplat.dll")]
    private static partial int MFShutdown();

    [DllImport("mfplat.dll")]
    private static extern int MFCreateAttributes(out IMFAttributes attributes, uint size);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out IMFMediaType type);

    [DllImport("mf.dll")]
    private static extern int MFEnumDeviceSources(IMFAttributes attributes, out nint activates, out uint count);

    [DllImport("mfreadwrite.dll")]
    private static extern int MFCreateSourceReaderFromMediaSource(nint source, IMFAttributes attributes, out nint reader);
}
