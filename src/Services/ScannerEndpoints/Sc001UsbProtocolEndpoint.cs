/*
 * Adapts one concrete USB scanner service into the endpoint's command-and-event model. Attach
 * disposes any previous service, starts a new generation, subscribes to the new service's info,
 * status and pressure events and forwards them through the base publishing methods. Detach
 * reverses this and disposes the service. Execute maps each supported command onto one service
 * call. WaitForAcknowledgementAsync pairs a send with an acknowledgement carrying the same id,
 * bounded by a timeout, the caller's token and the generation captured when the wait starts.
 */
using DraneRo.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraneRo.Services.ScannerEndpoints;

/// <summary>
/// Supervises one SC-001 USB command capability.
/// The endpoint owns the attachment generation, and a cancelled generation makes pending acknowledgement waits inert.
/// </summary>
internal sealed class Sc001UsbProtocolEndpoint : ScannerProtocolEndpointBase, IUsbScannerProtocolEndpoint
{
    private readonly int _scannerId;
    private UsbScannerService? _service;

    /// <summary>
    /// A null service leaves the endpoint unattached, so IsAvailable is false until Attach supplies
    /// one.
    /// </summary>
    public Sc001UsbProtocolEndpoint(int scannerId, UsbScannerService? service)
        : base(new EndpointId(TransportKind.Usb, $"scanner:{scannerId}:usb"), ScannerFamily.Sc001)
    {
        _scannerId = scannerId;
        if (service != null) Attach(service);
    }

    public bool IsAvailable => _service != null;
    public bool IsOpen => _service?.IsOpen == true;

    public void Attach(IUsbScannerService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        // Only a UsbScannerService is accepted, and any other implementation throws before the
        // current service is touched.
        if (service is not UsbScannerService concreteService)
        {
            throw new ArgumentException("An SC-001 endpoint requires an SC-001 USB service.", nameof(service));
        }
        // Any existing service is unsubscribed and disposed with reason Replaced. With no current
        // service, Detach returns at once.
        Detach(EndpointLossReason.Replaced);
        BeginGeneration();
        _service = concreteService;
        concreteService.DeviceInfoReceived += OnDeviceInfoReceived;
        concreteService.DeviceStatusReceived += OnDeviceStatusReceived;
        concreteService.PressureBatchReceived += OnPressureBatchReceived;
        // Attaching never opens the service, so the state only mirrors whether it was already
        // open.
        SetState(concreteService.IsOpen ? EndpointState.Connected : EndpointState.Disconnected);
    }

    public bool Connect()
    {
        if (_service == null) return false;
        SetState(EndpointState.Connecting);
        var connected = _service.Connect();
        // A failed connect reports Faulted rather than Disconnected.
        SetState(connected ? EndpointState.Connected : EndpointState.Faulted);
        return connected;
    }

    public void Detach(EndpointLossReason reason = EndpointLossReason.Requested)
    {
        var service = _service;
        if (service == null) return;
        // The generation moves on before the handlers are removed, so a wait that captured the old
        // generation sees it change.
        BeginGeneration();
        service.DeviceInfoReceived -= OnDeviceInfoReceived;
        service.DeviceStatusReceived -= OnDeviceStatusReceived;
        service.PressureBatchReceived -= OnPressureBatchReceived;
        // The endpoint disposes the service it was given, so callers must not reuse a service
        // after attaching it.
        service.Dispose();
        _service = null;
        SetState(EndpointState.Disconnected, reason);
    }

    public override bool Supports(ScannerOperation operation) => operation is
        ScannerOperation.ReportDeviceInfo or ScannerOperation.ReportDeviceStatus or ScannerOperation.StartUsbStream or
        ScannerOperation.StopStream or ScannerOperation.SetSampleRate or ScannerOperation.SetPressureRange or
        ScannerOperation.SetNetworkParameters or ScannerOperation.SaveSettings or ScannerOperation.EnterDfu;

    public override CommandResult Execute(ScannerCommand command)
    {
        if (!Supports(command.Operation)) return Unsupported();
        var service = _service;
        // Unsupported operations are rejected before transport is checked.
        if (service == null || !IsConnected) return TransportLost();
        switch (command)
        {
            case ReportDeviceInfoScannerCommand: service.RequestDeviceInfo(); break;
            case ReportDeviceStatusScannerCommand: service.RequestDeviceStatus(); break;
            case StartUsbStreamScannerCommand: service.StartSamplingUsb(); break;
            case StopStreamScannerCommand: service.StopSampling(); break;
            case SetSampleRateScannerCommand sample: service.SetSampleRate(sample.RateId); break;
            case SetPressureRangeScannerCommand range: service.SetPressureRange(range.RangeId); break;
            case SetNetworkParametersScannerCommand network: service.SetNetworkParameters(network.IpAddress, network.Netmask, network.Port); break;
            case SaveSettingsScannerCommand: service.SaveSettings(); break;
            case EnterDfuScannerCommand: service.SendDfuCommand(); break;
            default: return Unsupported();
        }
        // Success only means the service call returned, not that the device acknowledged it.
        return Success();
    }

    public override async Task<CommandResult> WaitForAcknowledgementAsync(
        ushort commandId,
        Action sendAction,
        int timeoutMs,
        CancellationToken cancellationToken = default)
    {
        var service = _service;
        if (service == null || !IsConnected) return TransportLost();
        var (generation, generationCancellation) = CaptureGeneration();
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Acknowledgements for other ids are ignored. TrySetResult makes a repeated
        // acknowledgement harmless.
        Action<ushort> handler = id => { if (id == commandId) completion.TrySetResult(); };
        // Subscribing before sendAction runs means an acknowledgement that arrives immediately is
        // still seen.
        service.CommandAcknowledged += handler;
        try
        {
            sendAction();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generationCancellation);
            // The timeout starts after sendAction returns, so time spent sending is not counted.
            timeout.CancelAfter(timeoutMs);
            await completion.Task.WaitAsync(timeout.Token);
            // An acknowledgement that arrives after a re-attach or detach still yields Cancelled,
            // because the generation has changed.
            return generation == Generation ? Success() : new CommandResult(CommandResultKind.Cancelled, Id);
        }
        catch (OperationCanceledException) when (generationCancellation.IsCancellationRequested)
        {
            return new CommandResult(CommandResultKind.Cancelled, Id);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new CommandResult(CommandResultKind.Timeout, Id);
        }
        catch (OperationCanceledException)
        {
            return new CommandResult(CommandResultKind.Cancelled, Id);
        }
        finally
        {
            // The handler is removed on every path, including timeout and cancellation.
            service.CommandAcknowledged -= handler;
        }
    }

    protected override void DisposeCore() => Detach(EndpointLossReason.Disposed);

    private void OnDeviceInfoReceived(DeviceInformation info) => PublishDeviceInfo(info);
    private void OnDeviceStatusReceived(DeviceStatus status) => PublishDeviceStatus(status);
    /// <summary>
    /// Each pressure batch is tagged with this endpoint's scanner id before it is published.
    /// </summary>
    private void OnPressureBatchReceived(PressureBatch batch) =>
        PublishMeasurement(PressureBatchMeasurementAdapter.ToMeasurementBatch(_scannerId, batch));
}
