/*
 * Wraps an SC-002 USB scanner service behind the generic scanner endpoint contract, turning typed
 * commands into service calls and service events into published device info, status and
 * measurements. Attach subscribes to the service's events and sets the endpoint state, while
 * Detach unsubscribes, disposes the service and marks the endpoint disconnected. Attach and Detach
 * both start a new generation, so an acknowledgement wait that spans a replacement or detach ends
 * as Cancelled rather than Success. Execute only sends a request, and confirmation from the device
 * is awaited separately through WaitForAcknowledgementAsync.
 */
using DraneRo.Models;
using DraneRo.Services.Sc002;

namespace DraneRo.Services.ScannerEndpoints;

/// <summary>
/// Adapts the existing packet/register SC-002 USB service to the target-neutral
/// endpoint contract.
/// </summary>
internal sealed class Sc002UsbProtocolEndpoint : ScannerProtocolEndpointBase, IUsbScannerProtocolEndpoint
{
    /// <summary>
    /// Passed to the measurement adapter so each converted pressure batch carries this scanner's
    /// id.
    /// </summary>
    private readonly int _scannerId;
    private Sc002UsbScannerService? _service;

    /// <summary>
    /// The endpoint id is derived from the scanner id, for example 3 gives "scanner:3:usb"; a null
    /// service leaves the endpoint with nothing attached until Attach is called.
    /// </summary>
    public Sc002UsbProtocolEndpoint(
        int scannerId,
        Sc002UsbScannerService? service)
        : base(
            new EndpointId(TransportKind.Usb, $"scanner:{scannerId}:usb"),
            ScannerFamily.Sc002)
    {
        _scannerId = scannerId;
        if (service != null)
            Attach(service);
    }

    /// <summary>
    /// False when no service is attached.
    /// </summary>
    public bool IsOpen => _service?.IsOpen == true;
    /// <summary>
    /// Null until the first timestamp event arrives, and Detach does not clear it.
    /// </summary>
    public uint? LastDeviceTimestampMs { get; private set; }

    public void Attach(IUsbScannerService service)
    {
        // Only the concrete SC-002 service is accepted, because the event subscriptions and
        // request methods used here exist on that type.
        if (service is not Sc002UsbScannerService sc002)
            throw new ArgumentException("An SC-002 endpoint requires an SC-002 USB service.", nameof(service));

        // Any previous service is unsubscribed and disposed first, with Replaced as the loss
        // reason.
        Detach(EndpointLossReason.Replaced);
        BeginGeneration();
        _service = sc002;
        sc002.DeviceInfoReceived += OnDeviceInfoReceived;
        sc002.DeviceStatusReceived += OnDeviceStatusReceived;
        sc002.PressureBatchReceived += OnPressureBatchReceived;
        sc002.TimestampReceived += OnTimestampReceived;
        // A service that is already open makes the endpoint Operational immediately; otherwise it
        // stays Discovered until Connect succeeds.
        SetState(sc002.IsOpen ? EndpointState.Operational : EndpointState.Discovered);
    }

    public bool Connect()
    {
        // Returns false with no state change when no service is attached.
        if (_service == null) return false;
        SetState(EndpointState.Connecting);
        var connected = _service.Connect();
        SetState(connected ? EndpointState.Operational : EndpointState.Faulted);
        return connected;
    }

    public void Detach(EndpointLossReason reason = EndpointLossReason.Requested)
    {
        var service = _service;
        if (service == null) return;
        // The generation advances before the service is disposed, so pending acknowledgement waits
        // from the old service no longer report Success.
        BeginGeneration();

        service.DeviceInfoReceived -= OnDeviceInfoReceived;
        service.DeviceStatusReceived -= OnDeviceStatusReceived;
        service.PressureBatchReceived -= OnPressureBatchReceived;
        service.TimestampReceived -= OnTimestampReceived;
        service.Dispose();
        _service = null;
        SetState(EndpointState.Disconnected, reason);
    }

    public override bool Supports(ScannerOperation operation) =>
        operation is ScannerOperation.ReportDeviceInfo
            or ScannerOperation.ReportDeviceStatus
            or ScannerOperation.ReportDeviceTimestamp
            or ScannerOperation.StartUsbStream
            or ScannerOperation.StopStream
            or ScannerOperation.SetSampleRate
            or ScannerOperation.SetCanPressureRate
            or ScannerOperation.SetCanBitrate
            or ScannerOperation.SetCanPressureBaseId
            or ScannerOperation.SetCanAutostart
            or ScannerOperation.SetCanStatusId
            or ScannerOperation.SetCanCommandRequestId
            or ScannerOperation.SetCanDataFormat
            or ScannerOperation.SetCanSamplePoint
            or ScannerOperation.SaveSettings
            or ScannerOperation.ExitCalibration
            or ScannerOperation.EnterDfu;

    /// <summary>
    /// Checks run in a fixed order: unsupported operation, then missing service or lost connection,
    /// then an out-of-range setting.
    /// </summary>
    public override CommandResult Execute(ScannerCommand command)
    {
        if (!Supports(command.Operation)) return Unsupported();
        var service = _service;
        if (service == null || !IsConnected) return TransportLost();
        if (!IsValid(command))
            return new CommandResult(CommandResultKind.Rejected, Id, "Invalid SC-002 setting value.");

        // Each operation listed in Supports has a matching case here; a command whose type does
        // not match any case still falls through to Unsupported.
        switch (command)
        {
            case ReportDeviceInfoScannerCommand: service.RequestDeviceInfo(); break;
            case ReportDeviceStatusScannerCommand: service.RequestDeviceStatus(); break;
            case ReportDeviceTimestampScannerCommand: service.RequestDeviceTimestamp(); break;
            case StartUsbStreamScannerCommand: service.StartSamplingUsb(); break;
            case StopStreamScannerCommand: service.StopSampling(); break;
            case SetSampleRateScannerCommand c: service.SetSampleRate(c.RateId); break;
            case SetCanPressureRateScannerCommand c: service.SetCanPressureRate(c.RateId); break;
            case SetCanBitrateScannerCommand c: service.SetCanBitrate(c.BitrateId); break;
            case SetCanPressureBaseIdScannerCommand c: service.SetCanPressureBaseId(c.Identifier); break;
            case SetCanAutostartScannerCommand c: service.SetCanAutostart(c.Enabled); break;
            case SetCanStatusIdScannerCommand c: service.SetCanStatusId(c.Identifier); break;
            case SetCanCommandRequestIdScannerCommand c: service.SetCanCommandRequestId(c.Identifier); break;
            case SetCanDataFormatScannerCommand c: service.SetCanDataFormat(c.FormatId); break;
            case SetCanSamplePointScannerCommand c: service.SetCanSamplePoint(c.SamplePointId); break;
            case SaveSettingsScannerCommand: service.SaveSettings(); break;
            case EnterDfuScannerCommand: service.EnterDfuMode(); break;
            case ExitCalibrationScannerCommand: service.ExitCalibrationMode(); break;
            default: return Unsupported();
        }
        // Success means the request was handed to the service, not that the device acknowledged
        // it.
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
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        void Handler(ushort receivedId)
        {
            if (receivedId == commandId) completion.TrySetResult();
        }

        // Subscribing before sendAction runs ensures an acknowledgement that arrives immediately
        // is not missed.
        service.CommandAcknowledged += Handler;
        try
        {
            sendAction();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, generationCancellation);
            // The timer, the caller's token and the generation token all cancel the same linked
            // token, and the catch clauses below tell them apart.
            timeout.CancelAfter(timeoutMs);
            await completion.Task.WaitAsync(timeout.Token);
            // A generation change during the wait turns a received acknowledgement into Cancelled.
            return generation == Generation
                ? Success()
                : new CommandResult(CommandResultKind.Cancelled, Id);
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
            service.CommandAcknowledged -= Handler;
        }
    }

    protected override void DisposeCore() =>
        Detach(EndpointLossReason.Disposed);

    /// <summary>
    /// Each setting ID is bounded, for example a sample RateId of 4 passes and 5 is rejected; only
    /// data format 0 is accepted, and commands without a value always pass.
    /// </summary>
    private static bool IsValid(ScannerCommand command) => command switch
    {
        SetSampleRateScannerCommand c => c.RateId < 5,
        SetCanPressureRateScannerCommand c => c.RateId < 9,
        SetCanBitrateScannerCommand c => c.BitrateId < 4,
        SetCanPressureBaseIdScannerCommand c => c.Identifier <= 0x7FE,
        SetCanStatusIdScannerCommand c => c.Identifier <= 0x7FF,
        SetCanCommandRequestIdScannerCommand c => c.Identifier <= 0x7FE,
        SetCanDataFormatScannerCommand c => c.FormatId == 0,
        SetCanSamplePointScannerCommand c => c.SamplePointId < 3,
        _ => true
    };

    private void OnDeviceInfoReceived(DeviceInformation info) =>
        PublishDeviceInfo(info);

    private void OnDeviceStatusReceived(DeviceStatus status) =>
        PublishDeviceStatus(status);

    /// <summary>
    /// The batch is converted together with this endpoint's scanner id before it is published.
    /// </summary>
    private void OnPressureBatchReceived(PressureBatch batch) =>
        PublishMeasurement(PressureBatchMeasurementAdapter.ToMeasurementBatch(_scannerId, batch));

    private void OnTimestampReceived(uint timestampMs) =>
        LastDeviceTimestampMs = timestampMs;
}
