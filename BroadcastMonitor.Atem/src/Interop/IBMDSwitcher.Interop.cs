/*
 * Declares the COM interfaces for the switcher SDK: discovery by address, the switcher, its
 * inputs, aux outputs and mix-effect blocks, an input iterator, and callback interfaces that
 * managed code implements and registers. Every interface derives from IUnknown, so the runtime
 * calls members by slot position after the three IUnknown methods. Member order and signatures
 * must therefore match the native layout exactly; inserting, dropping or reordering a member sends
 * later calls to the wrong native function, even for members this code never calls.
 */
using System;using System.Runtime.CompilerServices;using System.Runtime.InteropServices;
namespace BroadcastMonitor.Atem.Interop;
 /// <summary>
 /// The root device object. Members without PreserveSig turn a failing HRESULT into an exception.
 /// </summary>
 [ComImport][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)][Guid("00E7C247-9504-452b-AC97-F56EC3A180DE")]
 public interface IBMDSwitcher
 {
   /// <summary>
   /// PreserveSig returns the HRESULT itself, so a failed name read can be handled as a value
   /// instead of an exception; the marshaller converts the returned BSTR to a string and frees it.
   /// </summary>
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetProductName([MarshalAs(UnmanagedType.BStr)] out string productName);
   void GetVideoMode(out int videoMode);
   void SetVideoMode(int videoMode);
   /// <summary>
   /// UnmanagedType.Bool marshals a four-byte Win32 BOOL, not a one-byte bool.
   /// </summary>
   void DoesSupportVideoMode(int videoMode, [MarshalAs(UnmanagedType.Bool)] out bool supported);
   void DoesVideoModeChangeRequireReconfiguration(int videoMode, [MarshalAs(UnmanagedType.Bool)] out bool required);
   void GetMethodForDownConvertedSD(out int method);
   void SetMethodForDownConvertedSD(int method);
   void GetDownConvertedHDVideoMode(int coreVideoMode, out int downConvertedHDVideoMode);
   void SetDownConvertedHDVideoMode(int coreVideoMode, int downConvertedHDVideoMode);
   void DoesSupportDownConvertedHDVideoMode(int coreVideoMode, int downConvertedHDVideoMode, [MarshalAs(UnmanagedType.Bool)] out bool supported);
   void GetMultiViewVideoMode(int coreVideoMode, out int multiviewVideoMode);
   void SetMultiViewVideoMode(int coreVideoMode, int multiviewVideoMode);
   void DoesSupportMultiViewVideoMode(int coreVideoMode, int multiviewVideoMode, [MarshalAs(UnmanagedType.Bool)] out bool supported);
   void Get3GSDIOutputLevel(out int outputLevel);
   void Set3GSDIOutputLevel(int outputLevel);
   void GetPowerStatus(out int powerStatus);
   /// <summary>
   /// The time code is returned as separate byte fields plus a drop-frame flag.
   /// </summary>
   void GetTimeCode(out byte hours, out byte minutes, out byte seconds, out byte frames, [MarshalAs(UnmanagedType.Bool)] out bool dropFrame);
   void SetTimeCode(byte hours, byte minutes, byte seconds, byte frames);
   void RequestTimeCode();
   void GetTimeCodeLocked([MarshalAs(UnmanagedType.Bool)] out bool timeCodeLocked);
   void GetTimeCodeMode(out int timeCodeMode);
   void SetTimeCodeMode(int timeCodeMode);
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetAreOutputsConfigurable([MarshalAs(UnmanagedType.Bool)] out bool configurable);
   void GetSuperSourceCascade([MarshalAs(UnmanagedType.Bool)] out bool cascade);
   void SetSuperSourceCascade([MarshalAs(UnmanagedType.Bool)] bool cascade);
   void SuspendStreaming(uint durationMs);
   void AllowStreamingToResume();
   void DoesSupportAutoVideoMode([MarshalAs(UnmanagedType.Bool)] out bool supported);
   void GetAutoVideoMode([MarshalAs(UnmanagedType.Bool)] out bool enabled);
   void GetAutoVideoModeDetected([MarshalAs(UnmanagedType.Bool)] out bool detected);
   void SetAutoVideoMode([MarshalAs(UnmanagedType.Bool)] bool enabled);
   /// <summary>
   /// Returns a raw interface pointer for the requested IID rather than a typed object. By COM
   /// convention, the caller owns one reference on it and must release it after converting it.
   /// </summary>
   void CreateIterator(ref Guid iid,out nint ppv);
   /// <summary>
   /// Native code holds the registered callback; removal must pass the same managed object that was
   /// added.
   /// </summary>
   void AddCallback(IBMDSwitcherCallback callback);
   void RemoveCallback(IBMDSwitcherCallback callback);
 }
 [ComImport][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)][Guid("1BE1FC40-E404-48C5-BAB6-535D27D8AF88")]
 public interface IBMDSwitcherDiscovery
 {
   /// <summary>
   /// Both the HRESULT and failReason come back without an exception, so a caller can inspect why a
   /// connection attempt failed.
   /// </summary>
   [MethodImpl(MethodImplOptions.PreserveSig)]
   int ConnectTo([MarshalAs(UnmanagedType.BStr)] string deviceAddress, out IBMDSwitcher switcherDevice, out int failReason);
 }
 /// <summary>
 /// ComVisible rather than ComImport: managed code implements this interface and native code calls
 /// it. PreserveSig returns the int directly to the native caller.
 /// </summary>
 [ComVisible(true)][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)][Guid("EE50FC2C-D0D7-42d6-965A-57498CECC1F6")]
 public interface IBMDSwitcherCallback
 {
   [MethodImpl(MethodImplOptions.PreserveSig)]
   int Notify(int eventType, int coreVideoMode);
 }
 /// <summary>
 /// One switcher source. Most getters return their HRESULT, so a single failing property can be
 /// handled without aborting a whole read.
 /// </summary>
 [ComImport][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)][Guid("0B182DF9-3732-4B1C-921B-C3B914AD441F")]
 public interface IBMDSwitcherInput
 {
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetPortType(out int type);
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputAvailability(out int availability);
   void SetShortName([MarshalAs(UnmanagedType.BStr)] string name);
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetShortName([MarshalAs(UnmanagedType.BStr)] out string name);
   void SetLongName([MarshalAs(UnmanagedType.BStr)] string name);
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetLongName([MarshalAs(UnmanagedType.BStr)] out string name);
   [MethodImpl(MethodImplOptions.PreserveSig)] int AreNamesDefault([MarshalAs(UnmanagedType.Bool)] out bool isDefault);
   void ResetNames();
   [MethodImpl(MethodImplOptions.PreserveSig)] int IsProgramTallied([MarshalAs(UnmanagedType.Bool)] out bool isTallied);
   [MethodImpl(MethodImplOptions.PreserveSig)] int IsPreviewTallied([MarshalAs(UnmanagedType.Bool)] out bool isTallied);
   /// <summary>
   /// Reports the external port types the input supports; SetCurrentExternalPortType selects one of
   /// them.
   /// </summary>
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetAvailableExternalPortTypes(out int types);
   void SetCurrentExternalPortType(int value);
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetCurrentExternalPortType(out int value);
   /// <summary>
   /// Without PreserveSig, a failing ID read throws.
   /// </summary>
   void GetInputId(out long inputId);
   void AddCallback(IBMDSwitcherInputCallback callback);
   void RemoveCallback(IBMDSwitcherInputCallback callback);
 }
 /// <summary>
 /// One auxiliary output. Its source is an input ID of the same long type that GetInputId returns,
 /// and its availability mask limits which inputs it accepts.
 /// </summary>
 [ComImport][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)][Guid("52C745A8-89B1-449A-A149-C43F5108DAE7")]
 public interface IBMDSwitcherInputAux
 {
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputSource(out long input);
   void SetInputSource(long input);
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputAvailabilityMask(out int availabilityMask);
   void AddCallback(IBMDSwitcherInputAuxCallback callback);
   void RemoveCallback(IBMDSwitcherInputAuxCallback callback);
 }
 /// <summary>
 /// Implemented by managed code and registered through IBMDSwitcherInputAux.AddCallback; eventType
 /// identifies what changed.
 /// </summary>
 [ComVisible(true)][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)][Guid("5AD1FF91-143F-49E9-9964-1B9FAF9A712A")]
 public interface IBMDSwitcherInputAuxCallback
 {
   [MethodImpl(MethodImplOptions.PreserveSig)]
   int Notify(int eventType);
 }
 /// <summary>
 /// Implemented by managed code and registered through IBMDSwitcherInput.AddCallback.
 /// </summary>
 [ComVisible(true)][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)][Guid("93054328-C4C8-402D-8899-8E1ED28FAC22")]
 public interface IBMDSwitcherInputCallback
 {
   [MethodImpl(MethodImplOptions.PreserveSig)]
   int Notify(int eventType);
 }
 /// <summary>
 /// Obtained through CreateIterator. With PreserveSig, the caller reads the HRESULT of each Next
 /// step itself instead of receiving an exception.
 /// </summary>
 [ComImport][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)][Guid("275E9888-2F65-4B2E-9434-1937A72B9EC4")]
 public interface IBMDSwitcherInputIterator
 {
   [MethodImpl(MethodImplOptions.PreserveSig)]
   int Next(out IBMDSwitcherInput input);
   /// <summary>
   /// Throws on a failing HRESULT, unlike Next.
   /// </summary>
   void GetById(long inputId, out IBMDSwitcherInput input);
 }
 /// <summary>
 /// One mix-effect block: program and preview inputs, transitions, fade to black, and the mask of
 /// inputs it accepts.
 /// </summary>
 [ComImport][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)][Guid("6604B7AD-A814-46B2-8C69-C1C38815419A")]
 public interface IBMDSwitcherMixEffectBlock
 {
   /// <summary>
   /// Program and preview getters return their HRESULT; the setters throw on failure.
   /// </summary>
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetProgramInput(out long value);
   void SetProgramInput(long value);
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetPreviewInput(out long value);
   void SetPreviewInput(long value);
   void GetPreviewLive([MarshalAs(UnmanagedType.Bool)] out bool value);
   void GetPreviewTransition([MarshalAs(UnmanagedType.Bool)] out bool value);
   void SetPreviewTransition([MarshalAs(UnmanagedType.Bool)] bool value);
   /// <summary>
   /// Auto transition and cut act on the block's current program and preview inputs.
   /// </summary>
   void PerformAutoTransition();
   void PerformCut();
   void GetInTransition([MarshalAs(UnmanagedType.Bool)] out bool value);
   void GetTransitionPosition(out double value);
   void SetTransitionPosition(double value);
   void GetTransitionFramesRemaining(out uint value);
   void PerformFadeToBlack();
   void GetFadeToBlackRate(out uint value);
   void SetFadeToBlackRate(uint value);
   void GetFadeToBlackFramesRemaining(out uint value);
   void GetFadeToBlackFullyBlack([MarshalAs(UnmanagedType.Bool)] out bool value);
   void SetFadeToBlackFullyBlack([MarshalAs(UnmanagedType.Bool)] bool value);
   void GetInFadeToBlack([MarshalAs(UnmanagedType.Bool)] out bool value);
   void GetFadeToBlackInTransition([MarshalAs(UnmanagedType.Bool)] out bool value);
   /// <summary>
   /// Same mask role as on the aux output: it limits which inputs this block accepts.
   /// </summary>
   [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputAvailabilityMask(out int value);
   /// <summary>
   /// Same raw-pointer pattern as IBMDSwitcher.CreateIterator; the caller owns the returned
   /// reference.
   /// </summary>
   void CreateIterator(ref Guid iid,out nint ppv);
   void AddCallback(IBMDSwitcherMixEffectBlockCallback callback);
   void RemoveCallback(IBMDSwitcherMixEffectBlockCallback callback);
 }
