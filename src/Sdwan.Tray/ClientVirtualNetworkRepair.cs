/*
 * Writes a WireGuard repair request through ClientNetworkRepairRequestStore, then polls for a
 * result every 250 ms. By default it waits up to 30 seconds. Only a result carrying the same
 * RequestId ends the wait. On timeout the request is deleted and a failure message is returned.
 */
using Sdwan.Shared.Configuration;

namespace Sdwan.Tray;

public sealed record ClientVirtualNetworkRepairOutcome(
    bool Success,
    string Message);

/// <summary>
/// 托盘以普通用户权限运行，修复请求交给 SdwanAgent 服务执行，并等待它写回结果。
/// </summary>
public static class ClientVirtualNetworkRepair
{
    private static readonly TimeSpan DefaultAnswerTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    public static async Task<ClientVirtualNetworkRepairOutcome> RepairWireGuardAsync(
        string baseDirectory,
        CancellationToken cancellationToken,
        TimeSpan? answerTimeout = null)
    {
        ClientNetworkRepairRequest request = ClientNetworkRepairRequestStore.WriteRequest(baseDirectory, ClientNetworkRepairCommand.RepairWireGuard, string.Empty);
        // The deadline uses wall-clock UTC time. A 30-second timeout allows about 120 polls.
        DateTime deadline = DateTime.UtcNow + (answerTimeout ?? DefaultAnswerTimeout);
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before each read, so the first check happens after one interval.
            // Cancellation throws from Task.Delay instead of returning an outcome, and it skips
            // the delete below.
            await Task.Delay(PollInterval, cancellationToken);
            ClientNetworkRepairResult? result = ClientNetworkRepairRequestStore.ReadResult(baseDirectory);
            // Results that carry another RequestId are ignored, and polling continues.
            if (result is not null && result.RequestId == request.RequestId)
            {
                // Detail is appended on a new line only when it is not blank.
                string message = string.IsNullOrWhiteSpace(result.Detail) ? result.Message : result.Message + Environment.NewLine + result.Detail;
                return new ClientVirtualNetworkRepairOutcome(result.Success, message);
            }
        }

        // Withdraws the unanswered request before reporting failure.
        ClientNetworkRepairRequestStore.DeleteRequest(baseDirectory);
        return new ClientVirtualNetworkRepairOutcome(false, "客户端服务 SdwanAgent 未响应修复请求，请确认服务正在运行后重试。");
    }
}
