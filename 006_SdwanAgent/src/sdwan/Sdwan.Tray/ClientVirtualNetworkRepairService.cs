namespace Sdwan.Tray;

public sealed record ClientVirtualNetworkRepairOutcome(
    bool Success,
    string Message);
