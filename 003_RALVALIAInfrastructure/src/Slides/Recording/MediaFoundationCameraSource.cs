using System.Runtime.InteropServices;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>
/// Method order must match the native vtable exactly, because calls dispatch by slot after
/// IUnknown. Removing an unused method would shift every later slot.
/// </summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
internal interface IMFAttributes
{
    /// <summary>
    /// With PreserveSig, each method returns the HRESULT instead of throwing, so callers must check
    /// it.
    /// </summary>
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
    /// <summary>
    /// The returned memory belongs to the caller and must be freed with CoTaskMemFree.
    /// </summary>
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

[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// The pointer is valid only until Unlock, and every successful Lock needs a matching Unlock.
    /// </summary>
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
    /// <summary>
    /// The callback and state are raw COM pointers and are not marshalled.
    /// </summary>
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
    /// <summary>
    /// Stream sinks come back as raw interface pointers that the caller must release.
    /// </summary>
    [PreserveSig] int AddStreamSink(uint id, IMFMediaType type, out nint streamSink);
    [PreserveSig] int RemoveStreamSink(uint id);
    [PreserveSig] int GetStreamSinkCount(out uint count);
    [PreserveSig] int GetStreamSinkByIndex(uint index, out nint streamSink);
    [PreserveSig] int GetStreamSinkById(uint id, out nint streamSink);
    [PreserveSig] int SetPresentationClock(nint clock);
    [PreserveSig] int GetPresentationClock(out nint clock);
    [PreserveSig] int Shutdown();
}
