/*
 * Lists the video capture devices that DirectShow's system device enumerator reports, reads their
 * formats, and opens a driver's settings dialog. GetDevices walks the device monikers once and
 * records each one's friendly name, display name, device path and position. GetFormatsAsync and
 * ShowPropertyPagesAsync do their COM work on a dedicated STA thread through RunOnStaAsync.
 * BindCameraFilter finds a device again by that same position or by its display name, so both
 * walks must count monikers the same way. TakeGeneratedReference and Release manage COM reference
 * counts, so each raw pointer and wrapper is released once.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.Marshalling;

namespace BroadcastMonitor.CommonInputs;

/// <summary>
/// Enumerates DirectShow video input devices through the system device enumerator
/// and reads their property-bag FriendlyName and DevicePath.
/// </summary>
internal static partial class DirectShowCameraDiscovery
{
    /// <summary>
    /// Category passed to CreateClassEnumerator so that only video input devices are listed.
    /// </summary>
    private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    /// <summary>
    /// Same interface id as IPropertyBag below; BindToStorage uses it to request each device's
    /// property bag.
    /// </summary>
    private static readonly Guid PropertyBagId = new("55272A00-42CB-11CE-8135-00AA004BB851");
    /// <summary>
    /// Class created with CoCreateInstance to obtain the ICreateDevEnum used by both device walks.
    /// </summary>
    private static readonly Guid SystemDeviceEnumeratorId = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");

    /// <summary>
    /// GetDevices pairs CoInitializeEx and CoUninitialize on the calling thread, while the STA work
    /// pairs OleInitialize and OleUninitialize.
    /// </summary>
    [LibraryImport("ole32.dll")]
    private static partial int CoInitializeEx(nint reserved, uint apartment);

    [LibraryImport("ole32.dll")]
    private static partial void CoUninitialize();

    [LibraryImport("ole32.dll")]
    private static partial int OleInitialize(nint reserved);

    [LibraryImport("ole32.dll")]
    private static partial void OleUninitialize();

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(
        in Guid classId,
        nint outer,
        uint context,
        in Guid interfaceId,
        out nint instance);

    /// <summary>
    /// Takes a pointer to an array of object pointers; ShowPropertyPages passes the address of one
    /// IUnknown with a count of 1.
    /// </summary>
    [LibraryImport("oleaut32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial int OleCreatePropertyFrame(
        nint ownerWindow,
        uint x,
        uint y,
        string caption,
        uint objectCount,
        nint* objects,
        uint pageCount,
        nint pageIds,
        uint locale,
        uint reserved,
        nint reservedPointer);

    [GeneratedComInterface(Options = ComInterfaceOptions.ComObjectWrapper)]
    [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
    internal partial interface ICreateDevEnum
    {
        /// <summary>
        /// Returns the raw HRESULT so callers can tell a positive success code, which yields no
        /// enumerator, from a failure.
        /// </summary>
        [PreserveSig]
        int CreateClassEnumerator(ref Guid category, out nint enumerator, int flags);
    }

    [GeneratedComInterface(
        Options = ComInterfaceOptions.ComObjectWrapper,
        StringMarshalling = StringMarshalling.Utf16)]
    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    internal partial interface IPropertyBag
    {
        /// <summary>
        /// Returns the HRESULT instead of throwing, which lets ReadProperty treat a missing
        /// property as null.
        /// </summary>
        [PreserveSig]
        int Read(string name, nint value, nint errorLog);

        void Write(string name, nint value);
    }

    [GeneratedComInterface(Options = ComInterfaceOptions.ComObjectWrapper)]
    [Guid("B196B28B-BAB4-101A-B69C-00AA00341D07")]
    internal partial interface ISpecifyPropertyPages
    {
        void GetPages(out PropertyPageIds pages);
    }

    /// <summary>
    /// Filled by GetPages: Count GUIDs at Elements, in memory that ShowPropertyPages frees with
    /// FreeCoTaskMem.
    /// </summary>
    internal struct PropertyPageIds
    {
        public uint Count;
        public nint Elements;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MediaType
    {
        public Guid MajorType;
        public Guid SubType;

        public int FixedSizeSamples;

        public int TemporalCompression;

        public uint SampleSize;
        public Guid FormatType;
        public nint Unknown;
        public uint FormatSize;
        public nint Format;
    }

    /// <summary>
    /// Enumerates all devices again on each call and keeps only their names, in enumerator order.
    /// </summary>
    public static IReadOnlyList<string> GetFriendlyNames()
    {
        var names = new List<string>();
        names.AddRange(GetDevices().Select(device => device.Name));
        return names.AsReadOnly();
    }

    internal static IReadOnlyList<DirectShowCameraDevice> GetDevices()
    {
        var devices = new List<DirectShowCameraDevice>();
        ICreateDevEnum? enumerator = null;
        IEnumMoniker? monikers = null;

        // One specific failure code is tolerated and any other failure throws. Because comState
        // stays negative for that code, the finally skips CoUninitialize, so only this method's
        // own successful initialization is undone.
        int comState = CoInitializeEx(0, 0);
        if (comState < 0 && comState != unchecked((int)0x80010106))
        {
            Marshal.ThrowExceptionForHR(comState);
        }

        try
        {
            var enumeratorId = typeof(ICreateDevEnum).GUID;
            Marshal.ThrowExceptionForHR(CoCreateInstance(
                SystemDeviceEnumeratorId, 0, 1, enumeratorId, out var enumeratorPointer));
            enumerator = TakeGeneratedReference<ICreateDevEnum>(enumeratorPointer);

            Guid category = VideoInputDeviceCategory;
            int hr = enumerator.CreateClassEnumerator(ref category, out var monikerPointer, 0);
            try
            {
                // Any non-zero result, including a positive success code, returns an empty list;
                // the finally blocks still run.
                if (hr != 0 || monikerPointer == 0)
                {
                    return devices;
                }

                // The wrapper holds its own reference, so the raw pointer is released in the
                // finally whether or not wrapping succeeds.
                monikers = (IEnumMoniker)Marshal.GetObjectForIUnknown(monikerPointer);
            }
            finally
            {
                if (monikerPointer != 0)
                {
                    Marshal.Release(monikerPointer);
                }
            }

            var monikerBuffer = new IMoniker[1];
            // index advances for every moniker, including those skipped after a COMException, so
            // it matches the count in BindCameraFilter. For example, if the first device fails and
            // the second has no FriendlyName, the second gets index 1 and the name "Video device
            // 1", because the fallback uses the list count, not index.
            var index = -1;
            while (monikers.Next(1, monikerBuffer, IntPtr.Zero) == 0)
            {
                index++;
                var moniker = monikerBuffer[0];
                object? bagInstance = null;
                IPropertyBag? bag = null;
                try
                {
                    var bagId = PropertyBagId;
                    moniker.BindToStorage(null, null, ref bagId, out bagInstance);
                    // GetIUnknownForObject returns an added reference, which
                    // TakeGeneratedReference hands to the new wrapper and then releases.
                    bag = TakeGeneratedReference<IPropertyBag>(Marshal.GetIUnknownForObject(bagInstance));

                    object? friendlyName = ReadProperty(bag, "FriendlyName");
                    string? displayName = null;
                    try
                    {
                        // The display name is the identity that BindCameraFilter matches when one
                        // is given.
                        moniker.GetDisplayName(null, null, out displayName);
                    }
                    catch (COMException)
                    {
                        // Metadata remains safe and useful even without a bind name.
                    }
                    var devicePath = ReadProperty(bag, "DevicePath") as string;

                    devices.Add(new DirectShowCameraDevice(
                        friendlyName?.ToString() ?? $"Video device {devices.Count + 1}",
                        displayName,
                        devicePath,
                        index));
                }
                catch (COMException)
                {
                }
                finally
                {
                    // Each moniker and its bag wrappers are released every iteration, including
                    // when the device is skipped.
                    Release(bag);
                    Release(bagInstance);
                    Release(moniker);
                }
            }
        }
        catch (COMException)
        {
        }
        finally
        {
            Release(monikers);
            Release(enumerator);
            // Balances CoInitializeEx for every non-negative result, including a positive code
            // that reports the thread was already initialized.
            if (comState >= 0) CoUninitialize();
        }

        return devices;
    }

    /// <summary>
    /// Read fills the stack ComVariant through its address. A negative HRESULT gives null, and
    /// Dispose frees the native variant after conversion on every path.
    /// </summary>
    private static unsafe object? ReadProperty(IPropertyBag bag, string name)
    {
        var value = new ComVariant();
        try
        {
            if (bag.Read(name, (nint)(&value), 0) < 0)
            {
                return null;
            }

            return ComVariantMarshaller.ConvertToManaged(value);
        }
        finally
        {
            value.Dispose();
        }
    }

    /// <summary>
    /// Takes ownership of a caller-owned reference: the managed wrapper is built first, then the
    /// incoming reference is dropped, so the caller must not release the pointer again.
    /// </summary>
    private static unsafe T TakeGeneratedReference<T>(nint pointer) where T : class
    {
        try
        {
            return UniqueComInterfaceMarshaller<T>.ConvertToManaged((void*)pointer)!;
        }
        finally
        {
            if (pointer != 0)
            {
                Marshal.Release(pointer);
            }
        }
    }

    /// <summary>
    /// Generated wrappers are released with FinalRelease and runtime wrappers with
    /// ReleaseComObject; null and plain objects are ignored.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is ComObject comObject)
        {
            comObject.FinalRelease();
            return;
        }

        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.ReleaseComObject(value);
        }
    }

    internal static async Task<IReadOnlyList<CameraCaptureRequest>> GetFormatsAsync(
        int index,
        string? identity = null)
    {
        var formats = new List<CameraCaptureRequest>();
        await RunOnStaAsync(() =>
        {
            // This call is outside the try, so a failed OleInitialize faults the returned task
            // instead of being swallowed.
            Marshal.ThrowExceptionForHR(OleInitialize(0));
            try
            {
                ReadFormats(index, identity, formats);
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException or NotSupportedException)
            {
            }
            finally
            {
                OleUninitialize();
            }
        }).ConfigureAwait(false);

        var unique = new List<CameraCaptureRequest>();
        // Sorts by pixel area, computed as long so large sizes cannot overflow, so 1920x1080
        // (2073600) comes before 1280x720 (921600). Ties go to higher frame rate, then FourCC
        // ascending.
        unique.AddRange(formats.Distinct()
            .OrderByDescending(x => (long)x.Width * x.Height)
            .ThenByDescending(x => x.FramesPerSecond)
            .ThenBy(x => x.FourCC));
        return unique.AsReadOnly();
    }

    internal static Task ShowPropertyPagesAsync(int index, nint ownerWindow, string? identity = null)
    {
        return RunOnStaAsync(() => ShowPropertyPages(index, ownerWindow, identity));
    }

    /// <summary>
    /// Starts a new background STA thread for each call, and the thread's exception, if any,
    /// becomes the task's fault.
    /// </summary>
    internal static Task RunOnStaAsync(Action action)
    {
        // Continuations run asynchronously so that awaiting code does not resume on the
        // short-lived STA thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                action();
                completion.TrySetResult();
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "Camera property pages",
        };
        // Must be set before Start; the OLE calls in the actions expect a single-threaded
        // apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private static unsafe void ShowPropertyPages(int index, nint ownerWindow, string? identity)
    {
        // Runs before the try, so a failure here throws without a matching OleUninitialize.
        Marshal.ThrowExceptionForHR(OleInitialize(0));
        object? filter = null;
        ISpecifyPropertyPages? properties = null;
        nint unknown = 0;
        var pages = new PropertyPageIds();
        try
        {
            filter = BindCameraFilter(index, identity);
            unknown = Marshal.GetIUnknownForObject(filter);
            var propertyIid = typeof(ISpecifyPropertyPages).GUID;
            int hr = Marshal.QueryInterface(unknown, in propertyIid, out var propertyPointer);
            // This specific QueryInterface failure is reported as a driver without settings pages;
            // any other failure throws its own exception.
            if (hr == unchecked((int)0x80004002)) throw new NotSupportedException("This camera driver does not expose configuration pages.");
            Marshal.ThrowExceptionForHR(hr);
            properties = TakeGeneratedReference<ISpecifyPropertyPages>(propertyPointer);
            properties.GetPages(out pages);
            // A zero count or null array is treated the same as a missing interface.
            if (pages.Count == 0 || pages.Elements == 0)
            {
                throw new NotSupportedException("This camera driver does not expose configuration pages.");
            }

            // Shows the modal dialog for the one bound filter and returns after it closes.
            Marshal.ThrowExceptionForHR(OleCreatePropertyFrame(
                ownerWindow, 0, 0, "Camera settings", 1, &unknown, pages.Count, pages.Elements, 0, 0, 0));
        }
        finally
        {
            // Elements stays zero when GetPages never ran, so this works on early failures; the
            // references are then dropped in reverse order of acquisition.
            Marshal.FreeCoTaskMem(pages.Elements);
            Release(properties);
            if (unknown != 0) Marshal.Release(unknown);
            Release(filter);
            OleUninitialize();
        }
    }

    /// <summary>
    /// Returns the bound filter, which the caller must release. Unlike GetDevices, an enumerator
    /// failure throws here, while an empty category leaves monikers null and ends in the
    /// not-connected error.
    /// </summary>
    private static object BindCameraFilter(int index, string? identity)
    {
        // Throws for a negative index even when an identity is given.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ICreateDevEnum? enumerator = null;
        IEnumMoniker? monikers = null;
        try
        {
            var enumeratorId = typeof(ICreateDevEnum).GUID;
            Marshal.ThrowExceptionForHR(CoCreateInstance(
                SystemDeviceEnumeratorId, 0, 1, enumeratorId, out var enumeratorPointer));
            enumerator = TakeGeneratedReference<ICreateDevEnum>(enumeratorPointer);
            Guid category = VideoInputDeviceCategory;
            int hr = enumerator.CreateClassEnumerator(ref category, out var monikerPointer, 0);
            try
            {
                Marshal.ThrowExceptionForHR(hr);
                if (monikerPointer != 0)
                {
                    monikers = (IEnumMoniker)Marshal.GetObjectForIUnknown(monikerPointer);
                }
            }
            finally
            {
                if (monikerPointer != 0)
                {
                    Marshal.Release(monikerPointer);
                }
            }

            var buffer = new IMoniker[1];
            int found = 0;
            while (monikers is not null && monikers.Next(1, buffer, 0) == 0)
            {
                var moniker = buffer[0];
                try
                {
                    // found counts every moniker, matching GetDevices' index, even when a moniker
                    // is skipped.
                    var device = found++;
                    // With an identity the index is ignored and only an exact display-name match
                    // binds. A moniker whose name cannot be read is skipped.
                    if (identity == null && device != index) continue;
                    if (identity != null)
                    {
                        try
                        {
                            moniker.GetDisplayName(null, null, out var currentIdentity);
                            if (currentIdentity != identity) continue;
                        }
                        catch (COMException)
                        {
                            continue;
                        }
                    }
                    var filterId = new Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770");
                    moniker.BindToObject(null, null, ref filterId, out var instance);
                    return instance;
                }
                finally
                {
                    // Also runs on continue and return, so each moniker is released exactly once.
                    Release(moniker);
                }
            }

            // Reached only when no moniker matched the index or identity.
            throw new InvalidOperationException("The camera is no longer connected. Rescan inputs and select it again.");
        }
        finally
        {
            Release(monikers);
            Release(enumerator);
        }
    }
}
