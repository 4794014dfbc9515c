/*
 * Opens a COM session to a switcher at an address, enumerates its inputs, aux outputs and
 * mix-effect blocks, subscribes one shared callback to each and caches them for polling and
 * control. Every acquired COM object and every subscription queues an undo action in cleanup, and
 * Dispose runs them last-to-first, so callbacks are removed before their objects are released.
 * ReadState turns the cached objects into an immutable snapshot, and the setters address them by
 * input id or mix-effect index. Connect is the only way to build one and disposes a half-opened
 * connection on failure.
 */
namespace BroadcastMonitor.Atem;

using System.Runtime.InteropServices;
using BroadcastMonitor.Atem.Interop;
using BroadcastMonitor.Core.Switching;

sealed class AtemConnection : IAtemConnection
{
    /// <summary>
    /// One callback instance shared by every subscription. Stopping it in Dispose silences
    /// notifications before any unsubscribing happens.
    /// </summary>
    readonly AtemCallback callback;
    IBMDSwitcher switcher;
    /// <summary>
    /// Undo actions in acquisition order, replayed in reverse by Dispose.
    /// </summary>
    readonly List<Action> cleanup = [];
    /// <summary>
    /// Keyed by the id from GetInputId. auxOutputs holds the same inputs seen through the aux
    /// interface, under the same id.
    /// </summary>
    readonly Dictionary<long, IBMDSwitcherInput> inputs = [];
    readonly Dictionary<long, IBMDSwitcherInputAux> auxOutputs = [];
    /// <summary>
    /// List position is the mix-effect index used by ReadState and by the Set, Cut and
    /// AutoTransition methods.
    /// </summary>
    readonly List<IBMDSwitcherMixEffectBlock> mixEffects = [];

    AtemConnection(Action<bool> changed) => callback = new(changed);

    internal static IAtemConnection Connect(string address, Action<bool> changed)
    {
        var connection = new AtemConnection(changed);
        try
        {
            connection.Open(address);
            return connection;
        }
        catch (COMException error) when (error.HResult == unchecked((int)0x80040154))
        {
            // Reached when the discovery class is not registered with COM. Disposal releases
            // anything opened so far before the failure is rethrown with install guidance.
            connection.Dispose();
            throw new AtemConnectionException(
                "Install Blackmagic ATEM Switchers software (x64 SDK runtime); the ATEM discovery COM class is not registered.",
                AtemConnectionFailure.Unknown,
                error);
        }
        catch
        {
            // Any other failure also disposes partial state, which removes the subscriptions made
            // so far, then rethrows unchanged.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Queues a release for a non-null COM object and returns it unchanged. A null passes through
    /// with no entry, which lets the iterator loops end on a null item.
    /// </summary>
    T Own<T>(T value) where T : class
    {
        if (value is not null)
        {
            cleanup.Add(() =>
            {
                _ = Marshal.ReleaseComObject(value);
            });
        }
        return value;
    }

    void Open(string address)
    {
        var guid = new Guid("ACB00FD2-ABE1-467F-A2D5-5D77001815D1");
        // Activation fails with the class-not-registered HRESULT handled in Connect when the
        // discovery class is missing.
        var discovery = (IBMDSwitcherDiscovery)Activator.CreateInstance(Type.GetTypeFromCLSID(guid, true)!)!;
        int result;
        IBMDSwitcher rawSwitcher;
        int failure;
        // The switcher is owned inside the try so its release is queued. Discovery is only needed
        // to connect and is released in finally.
        try { result = discovery.ConnectTo(address, out rawSwitcher, out failure); switcher = Own(rawSwitcher); }
        finally { _ = Marshal.ReleaseComObject(discovery); }
        // A failure HRESULT or a null switcher is mapped, via the failure out-parameter, to a
        // message.
        if (result < 0 || switcher is null)
        {
            var reason = (AtemConnectionFailure)failure;
            var message = reason switch
            {
                AtemConnectionFailure.DeprecatedFirmware or AtemConnectionFailure.IncompatibleFirmware =>
                    "The ATEM firmware and SDK runtime are incompatible. Install a matching ATEM Switchers software/SDK version.",
                AtemConnectionFailure.NoResponse =>
                    "The ATEM did not respond. Check its address, power and network connection.",
                _ => $"ATEM connection failed ({reason}, HRESULT 0x{result:X8}).",
            };
            throw new AtemConnectionException(message, reason);
        }
        // The removal is queued before AddCallback, so Dispose still attempts it if AddCallback
        // throws partway.
        cleanup.Add(() => switcher.RemoveCallback(callback));
        switcher.AddCallback(callback);

        // A null iterator means the switcher offers none, and enumeration is skipped.
        var inputIterator = CreateIterator<IBMDSwitcherInputIterator>();
        if (inputIterator is not null)
        {
            try
            {
                while (true)
                {
                    IBMDSwitcherInput rawInput;
                    result = inputIterator.Next(out rawInput);
                    // Owned before the HRESULT is checked, so an item returned alongside a failure
                    // is still released.
                    var input = Own(rawInput);
                    Marshal.ThrowExceptionForHR(result);
                    // A null item marks the end of enumeration.
                    if (input is null) break;
                    input.GetInputId(out var id);
                    // Add throws on a duplicate id, which aborts Open and makes Connect dispose.
                    inputs.Add(id, input);
                    cleanup.Add(() => input.RemoveCallback(callback));
                    input.AddCallback(callback);
                    // An input that also implements the aux interface is recorded as an aux output
                    // and gets a second subscription through that interface.
                    if (input is IBMDSwitcherInputAux aux)
                    {
                        auxOutputs.Add(id, aux);
                        cleanup.Add(() => aux.RemoveCallback(callback));
                        aux.AddCallback(callback);
                    }
                }
            }
            finally { _ = Marshal.ReleaseComObject(inputIterator); }
        }

        var meIterator = CreateIterator<IBMDSwitcherMixEffectBlockIterator>();
        if (meIterator is not null)
        {
            try
            {
                while (true)
                {
                    IBMDSwitcherMixEffectBlock rawMixEffect;
                    result = meIterator.Next(out rawMixEffect);
                    var mixEffect = Own(rawMixEffect);
                    Marshal.ThrowExceptionForHR(result);
                    if (mixEffect is null) break;
                    // Enumeration order becomes the mix-effect index.
                    mixEffects.Add(mixEffect);
                    cleanup.Add(() => mixEffect.RemoveCallback(callback));
                    mixEffect.AddCallback(callback);
                }
            }
            finally { _ = Marshal.ReleaseComObject(meIterator); }
        }
    }

    /// <summary>
    /// Requests an iterator by the interface GUID of T and wraps the raw pointer in a runtime
    /// callable wrapper. The finally drops the raw reference, leaving the wrapper for the caller to
    /// release; a zero pointer yields null.
    /// </summary>
    T? CreateIterator<T>() where T : class
    {
        var iid = typeof(T).GUID;
        nint pointer = 0;
        try
        {
            switcher.CreateIterator(ref iid, out pointer);
            return pointer == 0 ? null : (T)Marshal.GetObjectForIUnknown(pointer);
        }
        finally
        {
            if (pointer != 0) _ = Marshal.Release(pointer);
        }
    }

    /// <summary>
    /// HRESULTs are discarded throughout, so a failed getter leaves its out value at default.
    /// </summary>
    public SwitcherState ReadState()
    {
        _ = switcher.GetProductName(out var product);
        _ = switcher.GetAreOutputsConfigurable(out var configurable);
        var inputsBuilder = System.Collections.Immutable.ImmutableArray.CreateBuilder<SwitcherInput>();
        foreach (var (id, input) in inputs)
        {
            _ = input.GetPortType(out var portType);
            _ = input.GetInputAvailability(out var availability);
            _ = input.GetShortName(out var shortName);
            _ = input.GetLongName(out var longName);
            _ = input.AreNamesDefault(out var defaultName);
            _ = input.IsProgramTallied(out var program);
            _ = input.IsPreviewTallied(out var preview);
            // Connector fields default to Internal and are queried only for external ports.
            var available = (int)SwitcherConnector.Internal;
            var external = (int)SwitcherConnector.Internal;
            if (portType == (int)SwitcherPortType.External) { _ = input.GetAvailableExternalPortTypes(out available); _ = input.GetCurrentExternalPortType(out external); }
            inputsBuilder.Add(new(id, (SwitcherPortType)portType, shortName, longName, defaultName, (SwitcherConnector)available, (SwitcherConnector)external, (SwitcherAvailability)availability, program, preview));
        }
        var auxBuilder = System.Collections.Immutable.ImmutableArray.CreateBuilder<SwitcherAuxOutput>();
        foreach (var (id, aux) in auxOutputs) { _ = aux.GetInputSource(out var source); _ = aux.GetInputAvailabilityMask(out var availability); auxBuilder.Add(new(id, source, (SwitcherAvailability)availability)); }
        var mixEffectsBuilder = System.Collections.Immutable.ImmutableArray.CreateBuilder<SwitcherMixEffect>();
        var routesBuilder = System.Collections.Immutable.ImmutableArray.CreateBuilder<SwitcherSourceRoute>();
        for (var index = 0; index < mixEffects.Count; index++)
        {
            var mixEffect = mixEffects[index];
            _ = mixEffect.GetProgramInput(out var program);
            _ = mixEffect.GetPreviewInput(out var preview);
            _ = mixEffect.GetInputAvailabilityMask(out var availability);
            mixEffectsBuilder.Add(new(index, program, preview, (SwitcherAvailability)availability));
            // Mix-effect n is looked up at ids 10010 + 10n for program and one more for preview,
            // so index 1 gives 10020 and 10021. A route is added only if an input with that id
            // reports the MixEffectOutput port type.
            long programId = 10010 + index * 10;
            var previewId = programId + 1;
            if (inputsBuilder.Any(input => input.Id == programId && input.PortType == SwitcherPortType.MixEffectOutput))
                routesBuilder.Add(new(programId, program));
            if (inputsBuilder.Any(input => input.Id == previewId && input.PortType == SwitcherPortType.MixEffectOutput))
                routesBuilder.Add(new(previewId, preview));
        }
        return new(string.Empty, product, true, 0, inputsBuilder.ToImmutable(), auxBuilder.ToImmutable(), mixEffectsBuilder.ToImmutable(), configurable, null)
        {
            SourceRoutes = routesBuilder.ToImmutable(),
        };
    }

    /// <summary>
    /// Setters index the caches directly, so an unknown id throws KeyNotFoundException and a bad
    /// index throws ArgumentOutOfRangeException.
    /// </summary>
    public void SetShortName(long id, string name) => inputs[id].SetShortName(name);
    public void SetLongName(long id, string name) => inputs[id].SetLongName(name);
    public void ResetNames(long id) => inputs[id].ResetNames();
    public void SetInputConnector(long id, SwitcherConnector connector) => inputs[id].SetCurrentExternalPortType((int)connector);
    public void SetAuxSource(long id, long source) => auxOutputs[id].SetInputSource(source);
    public void SetProgramSource(int index, long source) => mixEffects[index].SetProgramInput(source);
    public void SetPreviewSource(int index, long source) => mixEffects[index].SetPreviewInput(source);
    public void Cut(int index) => mixEffects[index].PerformCut();
    public void AutoTransition(int index) => mixEffects[index].PerformAutoTransition();

    /// <summary>
    /// Stops the callback first, then runs undo actions in reverse; each failure is traced and the
    /// rest still run. The cleared lists make a second call do nothing beyond Stop.
    /// </summary>
    public void Dispose()
    {
        callback.Stop();
        for (var index = cleanup.Count - 1; index >= 0; index--)
        {
            try { cleanup[index](); }
            catch (Exception error) { System.Diagnostics.Trace.TraceError("ATEM release: {0}", error); }
        }
        cleanup.Clear();
        inputs.Clear();
        auxOutputs.Clear();
        mixEffects.Clear();
    }
}
