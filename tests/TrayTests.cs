/*
 * Tests for the tray client. They cover where the controller URL and the saved account come from,
 * and how launch arguments and account probe results decide whether the login window opens. They
 * also cover how peers are grouped for display, how the virtual adapter is judged, and how a
 * repair request reaches the agent service through a shared folder. HTTP calls go through
 * ControllerHandler, which answers from a delegate and keeps the last request so its URL and
 * headers can be checked without a network. The repair tests play the agent side in a background
 * task that polls the folder and writes results.
 */
using System.Net;
using Sdwan.Installation;
using Sdwan.Shared.Configuration;
using Sdwan.Shared.Protocol;
using Sdwan.Tray;

namespace Sdwan.Tests;

public class TrayTests
{
    /// <summary>
    /// A fake handler that records each request and returns what the given function builds. If that
    /// function throws, the exception leaves SendAsync, which is how network failures and timeouts
    /// are simulated.
    /// </summary>
    private sealed class ControllerHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? LastRequest { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            LastRequest = request;
            return Task.FromResult(answer(request));
        }
    }

    [Fact]
    public void Tray_options_come_from_the_file_then_the_controller_argument()
    {
        var folder = TempFolder.Create();
        // With no settings file and no arguments, the built-in default controller URL is used.
        Assert.Equal("http://203.0.113.10:5088", TrayOptions.Load(folder, []).ControllerBaseUrl);

        // Once the installer writes a client configuration for a host, Load uses that host on port
        // 5088. Unrelated arguments such as the login switch don't change this.
        InstallationConfigurationWriter.WriteClient(new InstallationOptions(folder), InstallationConfiguration.ForClientInstall("controller.test"));
        Assert.Equal("http://controller.test:5088", TrayOptions.Load(folder, ["--open-login"]).ControllerBaseUrl);
        // The controller argument is matched regardless of case and overrides the file.
        Assert.Equal("http://127.0.0.1:6000", TrayOptions.Load(folder, ["--Controller=http://127.0.0.1:6000"]).ControllerBaseUrl);
        // An empty controller value does not fall back to the file's host; it gives the built-in
        // default URL instead.
        Assert.Equal("http://203.0.113.10:5088", TrayOptions.Load(folder, ["--controller="]).ControllerBaseUrl);
    }

    [Fact]
    public void Launch_arguments_ask_for_the_login_window()
    {
        // The login switch is found anywhere among the arguments, in any case, with either a
        // double-dash or a slash prefix.
        Assert.True(TrayLaunchArguments.ShouldOpenLogin(["--controller=http://127.0.0.1:5088", "--OPEN-LOGIN"]));
        Assert.True(TrayLaunchArguments.ShouldOpenLogin(["/open-login"]));
        Assert.False(TrayLaunchArguments.ShouldOpenLogin(["--controller=http://127.0.0.1:5088"]));
    }

    [Fact]
    public void Navigation_urls_trim_the_base_and_escape_the_node_name()
    {
        // The trailing slash of the base is dropped, and the node name is percent-encoded as UTF-8
        // with the space as %20. A blank base falls back to the default controller URL.
        Assert.Equal("http://127.0.0.1:5088/api/v1/agents/client-status?nodeName=%E5%BC%A0%20%E4%B8%89", TrayNavigation.BuildClientStatusUrl("http://127.0.0.1:5088/", "张 三"));
        Assert.Equal("http://203.0.113.10:5088/health", TrayNavigation.BuildHealthUrl(" "));
    }

    [Fact]
    public void Account_is_saved_beside_the_installer_settings_and_cleared_on_logout()
    {
        var folder = TempFolder.Create();
        // With no settings file, Load returns the given fallback URL and an empty username and
        // key.
        Assert.Equal(new ClientAccountSnapshot("http://127.0.0.1:5088", "", ""), ClientAccountConfigReader.Load(folder, "http://127.0.0.1:5088"));
        InstallationConfigurationWriter.WriteClient(new InstallationOptions(folder), InstallationConfiguration.ForClientInstall("controller.test"));

        // The account is saved into the sdwan-agent.json that the installer wrote. Later loads
        // then report the saved controller URL rather than the fallback passed in.
        ClientAccountConfigUpdater.SaveAccount(folder, "http://127.0.0.1:5088", "alice", "key-1");
        var saved = ClientAccountConfigReader.Load(folder, "http://default:5088");
        Assert.Equal(new ClientAccountSnapshot("http://127.0.0.1:5088", "alice", "key-1"), saved);
        Assert.True(saved.HasSavedCredentials);

        // Clearing empties the username and key but keeps the saved controller URL and the other
        // installer settings. The RelayOnly connection mode still present in the indented JSON
        // shows this.
        ClientAccountConfigUpdater.ClearAccount(folder);
        var cleared = ClientAccountConfigReader.Load(folder, "http://default:5088");
        Assert.Equal(new ClientAccountSnapshot("http://127.0.0.1:5088", "", ""), cleared);
        Assert.False(cleared.HasSavedCredentials);
        Assert.Contains("\"ConnectionMode\": \"RelayOnly\"", File.ReadAllText(Path.Combine(folder, "sdwan-agent.json")));
    }

    [Fact]
    public void Malformed_account_file_is_no_account()
    {
        var folder = TempFolder.Create();
        // A truncated JSON file counts as no account: Load falls back to the given URL with empty
        // credentials instead of throwing.
        File.WriteAllText(Path.Combine(folder, "sdwan-agent.json"), "{\"SdwanAgent\": {\"Username\": ");

        Assert.Equal(new ClientAccountSnapshot("http://default:5088", "", ""), ClientAccountConfigReader.Load(folder, "http://default:5088"));
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, ClientAccountProbeResult.ExistingAccountAuthenticated)]
    [InlineData(HttpStatusCode.Unauthorized, ClientAccountProbeResult.ExistingAccountPasswordRejected)]
    [InlineData(HttpStatusCode.Forbidden, ClientAccountProbeResult.ExistingAccountPasswordRejected)]
    [InlineData(HttpStatusCode.NotFound, ClientAccountProbeResult.NoExistingAccount)]
    [InlineData(HttpStatusCode.BadGateway, ClientAccountProbeResult.ConnectionAbnormal)]
    public async Task Account_probe_maps_the_controller_answer(HttpStatusCode status, ClientAccountProbeResult expected)
    {
        // Each status maps to one result: 200 is authenticated, 401 and 403 are rejected, 404
        // means no account, and 502 is a connection problem. The probe calls client-accounts/me
        // with the base's trailing slash removed and sends the username and key as custom headers.
        var handler = new ControllerHandler(_ => new HttpResponseMessage(status));
        using var httpClient = new HttpClient(handler);

        Assert.Equal(expected, await ClientAccountProbe.CheckAsync(httpClient, "http://127.0.0.1:5088/", "alice", "key-1", CancellationToken.None));
        Assert.Equal("http://127.0.0.1:5088/api/v1/client-accounts/me", handler.LastRequest!.RequestUri!.ToString());
        Assert.Equal(["alice"], handler.LastRequest.Headers.GetValues("X-Sdwan-Username"));
        Assert.Equal(["key-1"], handler.LastRequest.Headers.GetValues("X-Sdwan-Api-Key"));
    }

    [Fact]
    public async Task Account_probe_reports_network_errors_and_timeouts_as_connection_abnormal()
    {
        // A refused connection and a cancelled task, which is what HttpClient raises on a timeout,
        // both map to ConnectionAbnormal instead of escaping as exceptions.
        using var refused = new HttpClient(new ControllerHandler(_ => throw new HttpRequestException("connection refused")));
        using var slow = new HttpClient(new ControllerHandler(_ => throw new TaskCanceledException()));

        Assert.Equal(ClientAccountProbeResult.ConnectionAbnormal, await ClientAccountProbe.CheckAsync(refused, "http://127.0.0.1:5088", "alice", "key-1", CancellationToken.None));
        Assert.Equal(ClientAccountProbeResult.ConnectionAbnormal, await ClientAccountProbe.CheckAsync(slow, "http://127.0.0.1:5088", "alice", "key-1", CancellationToken.None));
    }

    [Fact]
    public void Login_window_opens_without_an_accepted_account()
    {
        // A blank username or an empty key opens the login window whatever the probe says. With
        // both present, neither of these two probe results opens it before the console.
        foreach (var probe in new[] { ClientAccountProbeResult.ExistingAccountAuthenticated, ClientAccountProbeResult.ConnectionAbnormal })
        {
            Assert.True(ClientEntryWindowPolicy.ShouldOpenLoginBeforeConsole(" ", "key-1", probe));
            Assert.True(ClientAccountPromptPolicy.ShouldOpenLoginWindow("alice", "", probe));
            Assert.False(ClientEntryWindowPolicy.ShouldOpenLoginBeforeConsole("alice", "key-1", probe));
        }

        // With full credentials, a rejected password forces the login window before the console,
        // and NoExistingAccount makes the prompt policy open it.
        Assert.True(ClientEntryWindowPolicy.ShouldOpenLoginBeforeConsole("alice", "key-1", ClientAccountProbeResult.ExistingAccountPasswordRejected));
        Assert.True(ClientAccountPromptPolicy.ShouldOpenLoginWindow("alice", "key-1", ClientAccountProbeResult.NoExistingAccount));
    }

    [Fact]
    public void Peers_are_grouped_online_and_offline_in_name_order()
    {
        var now = DateTimeOffset.Now;
        AgentClientStatusItem Agent(string name, string virtualIp, DateTimeOffset? lastSeen, bool current = false)
            => new(Guid.NewGuid(), name, "192.0.2.1", virtualIp, now.AddDays(-1), lastSeen, AgentApprovalStatus.Approved, current);

        // A peer seen within 60 seconds of now is online, so the one seen exactly 60 s ago is
        // online and the one at 61 s is not. A peer never seen is offline. Within each group,
        // names sort regardless of case, and only the online group is expanded by default.
        var groups = ClientPeerTreePresenter.BuildGroups(
            [Agent("carol", "10.66.0.4", now.AddSeconds(-60)), Agent("Bob", "10.66.0.3", now, current: true), Agent("alice", "", null), Agent("dave", "10.66.0.5", now.AddSeconds(-61))],
            now);

        Assert.Equal(("在线用户 (2)", true), (groups[0].Header, groups[0].IsExpandedByDefault));
        // Each row joins the name and virtual IP with two spaces and shows the last-seen time as
        // local time in yyyy-MM-dd HH:mm:ss. Only the current machine gets a label in the last
        // column.
        Assert.Equal(
            [new ClientPeerDisplayRow(true, "● 在线", "Bob  10.66.0.3", now.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"), "本机"), new ClientPeerDisplayRow(true, "● 在线", "carol  10.66.0.4", now.AddSeconds(-60).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"), "")],
            groups[0].Rows);
        Assert.Equal(("非在线用户 (2)", false), (groups[1].Header, groups[1].IsExpandedByDefault));
        // An empty virtual IP shows as the not-assigned text, and a peer with no last-seen time
        // shows the not-reported text.
        Assert.Equal(["alice  未分配", "dave  10.66.0.5"], groups[1].Rows.Select(row => row.UserAndVirtualIp));
        Assert.Equal("未上报", groups[1].Rows[0].LastSeenDisplay);
    }

    [Fact]
    public void Virtual_network_health_looks_for_the_wireguard_adapter_and_its_address()
    {
        ClientNetworkInterfaceSnapshot Adapter(string name, params string[] addresses) => new(name, addresses);

        // An unassigned virtual IP gives the waiting status even when the adapter exists and has
        // an address.
        Assert.Equal("待分配虚拟 IP", ClientVirtualNetworkHealthProbe.FromObserved("未分配", [Adapter("sdwan-wireguard", "10.66.0.2")]).StatusText);
        // The expected IP is trimmed and the adapter name is matched regardless of case among the
        // other adapters. The result is ready only when that adapter carries the address.
        Assert.Equal(new ClientVirtualNetworkHealth(true, "正常"), ClientVirtualNetworkHealthProbe.FromObserved(" 10.66.0.2 ", [Adapter("eth0", "192.0.2.5"), Adapter("SDWAN-WireGuard", "10.66.0.2")]));
        // The remaining cases each have their own status text: the adapter has another address,
        // only a leftover older backup adapter is found, or no such adapter exists at all.
        Assert.Equal("异常：sdwan-wireguard 未绑定虚拟 IP", ClientVirtualNetworkHealthProbe.FromObserved("10.66.0.2", [Adapter("sdwan-wireguard", "10.66.0.9")]).StatusText);
        Assert.Equal("异常：检测到旧备用虚拟网卡残留，请卸载清理后修复 WireGuard", ClientVirtualNetworkHealthProbe.FromObserved("10.66.0.2", [Adapter("SD-WAN Virtual Adapter", "10.66.0.2")]).StatusText);
        Assert.Equal("异常：未检测到 sdwan-wireguard 虚拟网卡", ClientVirtualNetworkHealthProbe.FromObserved("10.66.0.2", [Adapter("eth0", "10.66.0.2")]).StatusText);
        // Check looks at the machine's real adapters, and this test expects the host to have no
        // such adapter holding this address.
        Assert.False(ClientVirtualNetworkHealthProbe.Check("10.66.0.2").IsReady);
    }

    [Fact]
    public async Task Repair_request_is_answered_by_the_agent_service()
    {
        var folder = TempFolder.Create();
        // Plays the agent service: it polls the folder every 50 ms until the request appears,
        // writes a result for another request id, waits, and then writes the matching result.
        var agent = Task.Run(async () =>
        {
            ClientNetworkRepairRequest? request;
            while ((request = ClientNetworkRepairRequestStore.ReadRequest(folder)) is null)
            {
                await Task.Delay(50);
            }

            // The waiting client must skip a result whose request id differs, so the outcome
            // reflects only the later, matching result.
            ClientNetworkRepairRequestStore.WriteResult(folder, new ClientNetworkRepairResult("older", false, "stale", "", DateTimeOffset.Now));
            await Task.Delay(400);
            Assert.Equal(ClientNetworkRepairCommand.RepairWireGuard, request.Command);
            ClientNetworkRepairRequestStore.WriteResult(folder, new ClientNetworkRepairResult(request.RequestId, true, "WireGuard 已修复", "sdwan-wireguard 已启动", DateTimeOffset.Now));
        });

        var outcome = await ClientVirtualNetworkRepair.RepairWireGuardAsync(folder, CancellationToken.None);
        await agent;

        // A successful outcome joins the result's message and detail with the platform newline.
        Assert.Equal(new ClientVirtualNetworkRepairOutcome(true, "WireGuard 已修复" + Environment.NewLine + "sdwan-wireguard 已启动"), outcome);
    }

    [Fact]
    public async Task Repair_request_without_an_answer_is_withdrawn()
    {
        var folder = TempFolder.Create();

        // When nothing answers within the 600 ms limit, the outcome fails with a not-responding
        // message and the request file is removed, so an agent that starts later won't act on it.
        var outcome = await ClientVirtualNetworkRepair.RepairWireGuardAsync(folder, CancellationToken.None, TimeSpan.FromMilliseconds(600));

        Assert.False(outcome.Success);
        Assert.Contains("未响应", outcome.Message);
        Assert.Null(ClientNetworkRepairRequestStore.ReadRequest(folder));
    }
}
