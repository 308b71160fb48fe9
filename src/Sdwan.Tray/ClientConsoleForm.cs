/*
 * Window that reads the saved account on every refresh and asks the controller for this client's
 * status using the account headers. It shows a line for the current node and the peers grouped in
 * a tree. A refresh runs when the window is first shown and on each button click, with the button
 * disabled meanwhile. A failed request, a failed parse or a non-success status all produce one
 * connection-failure line and an empty tree.
 */
using System.Text.Json;
using Sdwan.Shared.Protocol;

namespace Sdwan.Tray;

/// <summary>
/// 客户端控制台：本机虚拟 IP 与虚拟网络状态、同网段客户端列表。
/// </summary>
internal sealed class ClientConsoleForm : Form
{
    private readonly string _baseDirectory;
    private readonly TrayOptions _options;
    private readonly Label _currentNodeLabel;
    private readonly TreeView _peerTree;
    private readonly Button _refreshButton;

    public ClientConsoleForm(string baseDirectory, TrayOptions options)
    {
        _baseDirectory = baseDirectory;
        _options = options;

        Text = "SD-WAN " + TrayUiText.OpenClientConsole;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(640, 480);
        Font = new Font("Microsoft YaHei UI", 9F);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(14),
        };
        // The two label rows and the button row get fixed heights; the tree row takes the
        // remaining space.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));

        // This placeholder stays until the first refresh finishes.
        _currentNodeLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "正在读取客户端状态..." };
        _peerTree = new TreeView { Dock = DockStyle.Fill, ShowLines = false };
        _refreshButton = new Button { Text = "刷新", Width = 96, Height = 32, Anchor = AnchorStyles.Right };
        _refreshButton.Click += async (_, _) => await RefreshStatusAsync();

        layout.Controls.Add(_currentNodeLabel, 0, 0);
        layout.Controls.Add(new Label { Text = TrayUiText.SameSubnetClients, Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        layout.Controls.Add(_peerTree, 0, 2);
        layout.Controls.Add(_refreshButton, 0, 3);
        Controls.Add(layout);
        // Shown fires once the window is displayed, so the first fetch fills visible controls.
        Shown += async (_, _) => await RefreshStatusAsync();
    }

    private async Task RefreshStatusAsync()
    {
        _refreshButton.Enabled = false;
        // Read each time, so an account saved or cleared by the login window since the last
        // refresh is used now.
        ClientAccountSnapshot account = ClientAccountConfigReader.Load(_baseDirectory, _options.ControllerBaseUrl);
        AgentClientStatusResponse? status = null;
        try
        {
            using HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
            using HttpRequestMessage request = ClientAccountProbe.CreateAccountRequest(
                HttpMethod.Get,
                TrayNavigation.BuildClientStatusUrl(account.ControllerBaseUrl, account.Username),
                account.Username,
                account.ApiKey);
            using HttpResponseMessage response = await httpClient.SendAsync(request);
            // A non-success status leaves status null, which is shown the same as a network error.
            if (response.IsSuccessStatusCode)
            {
                // A literal null body also leaves status null and is handled like a failure.
                status = JsonSerializer.Deserialize<AgentClientStatusResponse>(await response.Content.ReadAsStringAsync(), SdwanJsonSerializerOptions.Default);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // 无法取得状态时下方显示连接异常。
        }

        // Cleared before either branch, so a failed refresh never leaves old peers on screen.
        _peerTree.Nodes.Clear();
        if (status is null)
        {
            _currentNodeLabel.Text = TrayHealthStatusText.FromSuccess(false);
        }
        else
        {
            ShowStatus(status);
        }

        _refreshButton.Enabled = true;
    }

    private void ShowStatus(AgentClientStatusResponse status)
    {
        string virtualIp = status.CurrentAgent.VirtualIp;
        // The health line comes from a local check of the virtual IP, separate from the
        // controller's reply.
        _currentNodeLabel.Text = $"当前节点：{status.CurrentAgent.NodeName}    虚拟 IP：{virtualIp}    网段：{status.SubnetCidr}"
            + Environment.NewLine + "虚拟网络状态：" + ClientVirtualNetworkHealthProbe.Check(virtualIp).StatusText;
        foreach (ClientPeerTreeGroup group in ClientPeerTreePresenter.BuildGroups(status.SameSubnetAgents, status.ServerTime))
        {
            TreeNode groupNode = _peerTree.Nodes.Add(group.Header);
            foreach (ClientPeerDisplayRow row in group.Rows)
            {
                // TrimEnd removes the trailing spaces when DeviceLabel is empty.
                TreeNode rowNode = groupNode.Nodes.Add($"{row.StatusDisplay}    {row.UserAndVirtualIp}    最后在线：{row.LastSeenDisplay}    {row.DeviceLabel}".TrimEnd());
                rowNode.ForeColor = row.IsOnline ? Color.DarkGreen : SystemColors.GrayText;
            }

            if (group.IsExpandedByDefault)
            {
                groupNode.Expand();
            }
        }
    }
}
