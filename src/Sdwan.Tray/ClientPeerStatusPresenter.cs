/*
 * Turns agent status items into display rows, then splits them into an online group and an offline
 * group for a tree view. An agent counts as online when its last report is at most 60 seconds
 * behind the server time. One server time is passed to every row, so all rows are judged against
 * the same instant.
 */
using Sdwan.Shared.Protocol;

namespace Sdwan.Tray;

public sealed record ClientPeerTreeGroup(
    string Header,
    bool IsExpandedByDefault,
    IReadOnlyList<ClientPeerDisplayRow> Rows);

public sealed record ClientPeerDisplayRow(
    bool IsOnline,
    string StatusDisplay,
    string UserAndVirtualIp,
    string LastSeenDisplay,
    string DeviceLabel);

public static class ClientPeerStatusPresenter
{
    /// <summary>
    /// Inclusive limit used by IsOnline: a gap of exactly 60 seconds still counts as online.
    /// </summary>
    public static TimeSpan OnlineThreshold { get; } = TimeSpan.FromSeconds(60);

    public static ClientPeerDisplayRow ToDisplayRow(AgentClientStatusItem agent, DateTimeOffset serverTime)
    {
        var isOnline = IsOnline(agent.LastSeenAt, serverTime);
        var virtualIp = string.IsNullOrWhiteSpace(agent.VirtualIp) ? "未分配" : agent.VirtualIp;
        var statusDisplay = isOnline ? "● 在线" : "● 离线";
        var userAndVirtualIp = $"{agent.NodeName}  {virtualIp}";
        // Shown in the local time zone of this machine, not the server's. A missing timestamp gets
        // placeholder text.
        var lastSeenDisplay = agent.LastSeenAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") ?? "未上报";
        var deviceLabel = agent.IsCurrent ? "本机" : "";

        return new ClientPeerDisplayRow(
            isOnline,
            statusDisplay,
            userAndVirtualIp,
            lastSeenDisplay,
            deviceLabel);
    }

    public static bool IsOnline(DateTimeOffset? lastSeenAt, DateTimeOffset serverTime)
    {
        // With serverTime 12:01:00, a lastSeenAt of 12:00:00 gives 60 s, which is online, while
        // 11:59:59 gives 61 s, which is offline. A lastSeenAt later than serverTime gives a
        // negative gap, which also counts as online.
        return lastSeenAt is not null && serverTime - lastSeenAt.Value <= OnlineThreshold;
    }
}

public static class ClientPeerTreePresenter
{
    public static IReadOnlyList<ClientPeerTreeGroup> BuildGroups(
        IReadOnlyList<AgentClientStatusItem> agents,
        DateTimeOffset serverTime)
    {
        var rows = agents.Select(agent => ClientPeerStatusPresenter.ToDisplayRow(agent, serverTime)).ToArray();
        // Both groups sort on the combined name-and-IP text, using culture-aware, case-insensitive
        // comparison.
        var onlineRows = rows
            .Where(row => row.IsOnline)
            .OrderBy(row => row.UserAndVirtualIp, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        var offlineRows = rows
            .Where(row => !row.IsOnline)
            .OrderBy(row => row.UserAndVirtualIp, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // Both groups are always returned, even when empty. The online group starts expanded and
        // the offline group starts collapsed, and each header carries its row count.
        return new[]
        {
            new ClientPeerTreeGroup($"在线用户 ({onlineRows.Length})", true, onlineRows),
            new ClientPeerTreeGroup($"非在线用户 ({offlineRows.Length})", false, offlineRows)
        };
    }
}
