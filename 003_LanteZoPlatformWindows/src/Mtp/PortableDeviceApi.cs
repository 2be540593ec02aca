/*
 * Declares the constants, structs and COM interfaces through which the Windows route talks to
 * portable devices. A PropertyKey pairs a format GUID with a property id and is passed by
 * reference to the IPortableDeviceValues getters and setters. A PropVariant carries a raw value
 * that is released with PropVariantClear. The coclass types are created with new and cast to their
 * interfaces by COM interop. IPortableDeviceManager lists devices, and IPortableDevice opens one
 * with client information. Its Content then leads to enumeration, properties, transfer streams,
 * creation and deletion. The interfaces derive from IUnknown, so member order is the call layout
 * and must not change.
 */
using System.Runtime.InteropServices;

namespace LanteZo.Platform.Windows.Mtp;

/// <summary>
/// The Windows Portable Devices (WPD) COM interfaces that the Windows device route calls, declared
/// from the Windows SDK's interface definitions (PortableDeviceApi, PortableDeviceTypes). Each
/// interface lists its methods in vtable order up to the last one called; methods that are never
/// called keep their slot with untyped arguments.
/// </summary>
internal static class PortableDeviceApi
{
    /// <summary>
    /// Format GUID shared by the object property keys below; each key differs from the others only
    /// by its property id.
    /// </summary>
    private static readonly Guid ObjectProperties = new("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");
    /// <summary>
    /// Format GUID shared by the Client* keys, which describe the calling application in the values
    /// passed to IPortableDevice.Open.
    /// </summary>
    private static readonly Guid ClientInformation = new("204D9F0C-2292-4080-9F42-40664E70F859");

    /// <summary>
    /// Two keys with the same GUID but different ids are different properties, so the second
    /// argument alone selects what is read or written.
    /// </summary>
    public static readonly PropertyKey ObjectParentId = new(ObjectProperties, 3);
    public static readonly PropertyKey ObjectName = new(ObjectProperties, 4);
    public static readonly PropertyKey ObjectPersistentUniqueId = new(ObjectProperties, 5);
    public static readonly PropertyKey ObjectFormat = new(ObjectProperties, 6);
    public static readonly PropertyKey ObjectContentType = new(ObjectProperties, 7);
    public static readonly PropertyKey ObjectIsHidden = new(ObjectProperties, 9);
    public static readonly PropertyKey ObjectIsSystem = new(ObjectProperties, 10);
    public static readonly PropertyKey ObjectSize = new(ObjectProperties, 11);
    public static readonly PropertyKey ObjectOriginalFileName = new(ObjectProperties, 12);
    public static readonly PropertyKey ObjectDateCreated = new(ObjectProperties, 18);
    public static readonly PropertyKey ObjectDateModified = new(ObjectProperties, 19);
    public static readonly PropertyKey ObjectCanDelete = new(ObjectProperties, 26);
    /// <summary>WPD_STORAGE_ACCESS_CAPABILITY: 0 read-write, 1 read-only, 2 read-only but deletable.</summary>
    public static readonly PropertyKey StorageAccessCapability = new(new Guid("01A3057A-74D6-4E80-BEA7-DC4C212CE50A"), 11);
    /// <summary>
    /// ClientDesiredAccess takes GenericRead, GenericWrite or both OR'd together.
    /// </summary>
    public static readonly PropertyKey ClientName = new(ClientInformation, 2);
    public static readonly PropertyKey ClientMajorVersion = new(ClientInformation, 3);
    public static readonly PropertyKey ClientMinorVersion = new(ClientInformation, 4);
    public static readonly PropertyKey ClientRevision = new(ClientInformation, 5);
    public static readonly PropertyKey ClientDesiredAccess = new(ClientInformation, 9);
    /// <summary>WPD_RESOURCE_DEFAULT: an object's own bytes.</summary>
    public static readonly PropertyKey ResourceDefault = new(new Guid("E81E79BE-34F0-41BF-B53F-F1A06AE87842"), 0);

    /// <summary>
    /// Compared against the GUID read for ObjectContentType to tell folders, functional objects and
    /// plain files apart.
    /// </summary>
    public static readonly Guid ContentTypeFolder = new("27E2E392-A111-48E0-AB0C-E17705A05F85");
    public static readonly Guid ContentTypeFunctionalObject = new("99ED0160-17FF-4C44-9D98-1D7A6F941921");
    public static readonly Guid ContentTypeGenericFile = new("0085E0A6-8D34-45D7-BC5C-447E59C73D48");
    /// <summary>WPD_OBJECT_FORMAT_PROPERTIES_ONLY (a folder) and WPD_OBJECT_FORMAT_UNSPECIFIED (a file of any kind).</summary>
    public static readonly Guid FormatPropertiesOnly = new("30010000-AE6C-4804-98BA-C57B46965FE7");
    public static readonly Guid FormatUnspecified = new("30000000-AE6C-4804-98BA-C57B46965FE7");

    /// <summary>WPD_DEVICE_OBJECT_ID: the root object every device has.</summary>
    public const string DeviceObjectId = "DEVICE";
    /// <summary>
    /// Access masks for ClientDesiredAccess; read-write access is the two OR'd together,
    /// 0xC0000000.
    /// </summary>
    public const uint GenericRead = 0x80000000;
    public const uint GenericWrite = 0x40000000;
    /// <summary>
    /// Values of StorageAccessCapability that the route names; the read-only value 1 has no
    /// constant here.
    /// </summary>
    public const uint StorageReadWrite = 0, StorageReadOnlyWithDeletion = 2;
    /// <summary>
    /// Type tag written to PropVariant.Type when Pointer holds a wide string, as for the object ids
    /// added to a PropVariant collection.
    /// </summary>
    public const ushort VtLpwstr = 31;
    /// <summary>
    /// Mode passed to IPortableDeviceResources.GetStream to open a resource for reading.
    /// </summary>
    public const uint StgmRead = 0;
    /// <summary>
    /// The COM S_FALSE status: IEnumPortableDeviceObjectIDs.Next returns it when fewer ids than
    /// asked for were fetched, which ends an enumeration.
    /// </summary>
    public const int SFalse = 1;
    /// <summary>
    /// Type tag of a PropVariant whose Date field holds an OLE Automation date, as read for the
    /// created and modified date keys.
    /// </summary>
    public const ushort VtDate = 7;

    /// <summary>
    /// Frees whatever a PropVariant owns, such as the string behind Pointer, so values filled by
    /// GetValue are released through it.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern int PropVariantClear(ref PropVariant value);
}

/// <summary>
/// Sequential layout matches the native PROPERTYKEY, a 16-byte GUID followed by a 32-bit id, so
/// keys can be passed by reference to COM methods.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly struct PropertyKey(Guid formatId, uint propertyId)
{
    public readonly Guid FormatId = formatId;
    public readonly uint PropertyId = propertyId;
}

/// <summary>A PROPVARIANT, read here for its type and a date value, and written as an object id string.</summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct PropVariant
{
    /// <summary>
    /// The tag sits at offset 0 and the union at offset 8, so Date and Pointer overlap and only the
    /// one that Type names is meaningful.
    /// </summary>
    [FieldOffset(0)] public ushort Type;
    [FieldOffset(8)] public double Date;
    [FieldOffset(8)] public nint Pointer;
}

[ComImport, Guid("0AF10CEC-2ECD-4B92-9581-34F6AE0637F3")]
internal class PortableDeviceManagerClass;

[ComImport, Guid("F7C0039A-4762-488A-B4B3-760EF9A1BA9B")]
internal class PortableDeviceFtmClass;

/// <summary>
/// Helper collections the route fills itself: values for client information and new objects, keys
/// for GetValues requests, and PropVariant collections for Delete.
/// </summary>
[ComImport, Guid("0C15D503-D017-47CE-9016-7B3F978721CC")]
internal class PortableDeviceValuesClass;

[ComImport, Guid("DE2D022D-2480-43BE-97F0-D1FA2CF98F4F")]
internal class PortableDeviceKeyCollectionClass;

[ComImport, Guid("08A99E2F-6D6D-4B80-AF5A-BAF2BCBE4CB9")]
internal class PortableDevicePropVariantCollectionClass;

[ComImport, Guid("A1567595-4C2F-4574-A6FA-ECEF917B9A40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceManager
{
    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing; with a null array the count receives
    /// the number of devices, and a second call with an array of that size fills it with native
    /// string pointers.
    /// </summary>
    [PreserveSig] int GetDevices([Out] nint[]? deviceIds, ref uint count);
    void RefreshDeviceList();
    /// <summary>
    /// name is a raw buffer pointer and length counts characters, so the same two-call sizing
    /// applies as for GetDevices.
    /// </summary>
    [PreserveSig] int GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint name, ref uint length);
}

[ComImport, Guid("625E2DF8-6392-4CF0-9AD1-3CFA5F17775C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDevice
{
    /// <summary>
    /// Called before Content or any other device call; clientInfo is a values object holding the
    /// Client* keys.
    /// </summary>
    void Open([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IPortableDeviceValues clientInfo);
    void SendCommand(uint flags, nint parameters, out nint results);
    void Content(out IPortableDeviceContent content);
    void Capabilities(out nint capabilities);
    void Cancel();
    void Close();
}

[ComImport, Guid("6A96ED84-7C73-4480-9938-BF5AF477D426"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceContent
{
    /// <summary>
    /// parentId is DeviceObjectId for the top level of a device, and filter may be null.
    /// </summary>
    void EnumObjects(uint flags, [MarshalAs(UnmanagedType.LPWStr)] string parentId, IPortableDeviceValues? filter,
        out IEnumPortableDeviceObjectIDs objects);
    void Properties(out IPortableDeviceProperties properties);
    void Transfer(out IPortableDeviceResources resources);
    void CreateObjectWithPropertiesOnly(IPortableDeviceValues values, ref nint objectId);
    /// <summary>
    /// The returned stream receives the new object's bytes; it also implements
    /// IPortableDeviceDataStream, whose GetObjectID reports the new object's id.
    /// </summary>
    void CreateObjectWithPropertiesAndData(IPortableDeviceValues values, out System.Runtime.InteropServices.ComTypes.IStream data,
        ref uint optimalWriteBufferSize, ref nint cookie);
    /// <summary>
    /// objectIds holds VtLpwstr PropVariants, each added through Add; results is a raw pointer, so
    /// zero can be passed.
    /// </summary>
    void Delete(uint options, IPortableDevicePropVariantCollection objectIds, nint results);
}

[ComImport, Guid("89B2E422-4F1B-4316-BCEF-A44AFEA83EB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDevicePropVariantCollection
{
    void GetCount(out uint count);
    void GetAt(uint index, nint value);
    void Add(in PropVariant value);
}

/// <summary>The stream a new object's bytes are written to; its first slots are IStream's.</summary>
[ComImport, Guid("88E04DB3-1012-4D64-9996-F703A950D3F4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceDataStream
{
    /// <summary>
    /// These slots repeat IStream's in order so that GetObjectID and Cancel fall at their native
    /// positions after them.
    /// </summary>
    void Read(nint buffer, uint count, nint read);
    void Write(nint buffer, uint count, nint written);
    void Seek(long move, uint origin, nint position);
    void SetSize(long size);
    void CopyTo(nint stream, long count, nint read, nint written);
    void Commit(uint flags);
    void Revert();
    void LockRegion(long offset, long count, uint type);
    void UnlockRegion(long offset, long count, uint type);
    void Stat(nint statistics, uint flags);
    void Clone(out nint stream);
    void GetObjectID([MarshalAs(UnmanagedType.LPWStr)] out string objectId);
    void Cancel();
}

[ComImport, Guid("10ECE955-CF41-4728-BFA0-41EEDF1BBF19"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IEnumPortableDeviceObjectIDs
{
    /// <summary>
    /// Returns S_OK when count ids were fetched and SFalse when fewer were; each id comes back as a
    /// native string pointer.
    /// </summary>
    [PreserveSig] int Next(uint count, [Out] nint[] objectIds, out uint fetched);
}

[ComImport, Guid("7F6D695C-03DF-4439-A809-59266BEEE3A6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceProperties
{
    void GetSupportedProperties([MarshalAs(UnmanagedType.LPWStr)] string objectId, out nint keys);
    void GetPropertyAttributes([MarshalAs(UnmanagedType.LPWStr)] string objectId, in PropertyKey key, out nint attributes);
    /// <summary>
    /// A null keys collection asks for every property of the object, and the values come back to be
    /// read with the typed getters.
    /// </summary>
    void GetValues([MarshalAs(UnmanagedType.LPWStr)] string objectId, IPortableDeviceKeyCollection? keys, out IPortableDeviceValues values);
    /// <summary>
    /// Returns the HRESULT rather than throwing, so the caller decides how to treat a failure;
    /// results holds a status for each key written.
    /// </summary>
    [PreserveSig] int SetValues([MarshalAs(UnmanagedType.LPWStr)] string objectId, IPortableDeviceValues values, out IPortableDeviceValues results);
}

[ComImport, Guid("FD8878AC-D841-4D17-891C-E6829CDB6934"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceResources
{
    void GetSupportedResources([MarshalAs(UnmanagedType.LPWStr)] string objectId, out nint keys);
    void GetResourceAttributes([MarshalAs(UnmanagedType.LPWStr)] string objectId, in PropertyKey key, out nint attributes);
    /// <summary>
    /// Used with ResourceDefault and StgmRead to read an object's bytes; optimalBufferSize comes
    /// back as the suggested read size.
    /// </summary>
    void GetStream([MarshalAs(UnmanagedType.LPWStr)] string objectId, in PropertyKey key, uint mode, ref uint optimalBufferSize,
        out System.Runtime.InteropServices.ComTypes.IStream stream);
}

[ComImport, Guid("DADA2357-E0AD-492E-98DB-DD61C53BA353"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceKeyCollection
{
    void GetCount(out uint count);
    void GetAt(uint index, nint key);
    void Add(in PropertyKey key);
}

[ComImport, Guid("6848F6F2-3155-4F86-B6F5-263EEEAB3143"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceValues
{
    void GetCount(out uint count);
    void GetAt(uint index, nint key, nint value);
    void SetValue(in PropertyKey key, nint value);
    /// <summary>
    /// The getters return the HRESULT instead of throwing, so a property an object lacks is a
    /// status to test rather than an exception; a PropVariant from GetValue belongs to the caller,
    /// who frees it with PropVariantClear.
    /// </summary>
    [PreserveSig] int GetValue(in PropertyKey key, out PropVariant value);
    void SetStringValue(in PropertyKey key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [PreserveSig] int GetStringValue(in PropertyKey key, [MarshalAs(UnmanagedType.LPWStr)] out string value);
    void SetUnsignedIntegerValue(in PropertyKey key, uint value);
    [PreserveSig] int GetUnsignedIntegerValue(in PropertyKey key, out uint value);
    void SetSignedIntegerValue(in PropertyKey key, int value);
    [PreserveSig] int GetSignedIntegerValue(in PropertyKey key, out int value);
    void SetUnsignedLargeIntegerValue(in PropertyKey key, ulong value);
    [PreserveSig] int GetUnsignedLargeIntegerValue(in PropertyKey key, out ulong value);
    void SetSignedLargeIntegerValue(in PropertyKey key, long value);
    [PreserveSig] int GetSignedLargeIntegerValue(in PropertyKey key, out long value);
    void SetFloatValue(in PropertyKey key, float value);
    [PreserveSig] int GetFloatValue(in PropertyKey key, out float value);
    void SetErrorValue(in PropertyKey key, int value);
    [PreserveSig] int GetErrorValue(in PropertyKey key, out int value);
    void SetKeyValue(in PropertyKey key, in PropertyKey value);
    [PreserveSig] int GetKeyValue(in PropertyKey key, out PropertyKey value);
    /// <summary>
    /// Booleans travel as a 32-bit int in which nonzero means true.
    /// </summary>
    void SetBoolValue(in PropertyKey key, int value);
    [PreserveSig] int GetBoolValue(in PropertyKey key, out int value);
    void SetIUnknownValue(in PropertyKey key, nint value);
    [PreserveSig] int GetIUnknownValue(in PropertyKey key, out nint value);
    void SetGuidValue(in PropertyKey key, in Guid value);
    [PreserveSig] int GetGuidValue(in PropertyKey key, out Guid value);
}
