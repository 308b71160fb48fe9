/*
 * Runs the tray icon: a notification-area icon with a context menu, plus timers that poll named
 * events so a later launch can ask this process to open the console or the login window. Opening
 * the client entry reads the saved account settings, checks them against the controller, and then
 * picks either the login form or the console form. Each of these two forms is reused and activated
 * if it is already open, so at most one of each exists. Static helpers at the end supply
 * health-status text, detect the open-login launch argument, and build controller URLs from a base
 * address that falls back to a default when blank.
 */
using Sdwan.Shared.Configuration;

namespace Sdwan.Tray;

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly TrayOptions _options;
    private readonly NotifyIcon _notifyIcon;
    /// <summary>
    /// The events are supplied by the caller and only polled here; Dispose does not dispose them.
    /// When an event is null, no polling timer is created for it.
    /// </summary>
    private readonly EventWaitHandle? _openConsoleEvent;
    private readonly EventWaitHandle? _openLoginEvent;
    /// <summary>
    /// WinForms timers raise Tick on the UI thread, so the handlers can open forms and touch the
    /// icon directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer? _openConsoleRequestTimer;
    private readonly System.Windows.Forms.Timer? _openLoginRequestTimer;
    private readonly System.Windows.Forms.Timer? _openLoginOnStartTimer;

    public TrayApplicationContext(
        TrayOptions options,
        EventWaitHandle? openConsoleEvent = null,
        EventWaitHandle? openLoginEvent = null,
        bool openLoginOnStart = false)
    {
        _options = options;
        _openConsoleEvent = openConsoleEvent;
        _openLoginEvent = openLoginEvent;
        _notifyIcon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application,
            Text = "SD-WAN Agent",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        // Double-clicking runs the same account check and window choice as a console request from
        // another launch.
        _notifyIcon.DoubleClick += async (_, _) => await OpenClientEntryAsync();
        _notifyIcon.ShowBalloonTip(3000, "SD-WAN", "SD-WAN 托盘程序已启动。", ToolTipIcon.Info);
        if (_openConsoleEvent is not null)
        {
            // Polling every 500 ms with WaitOne(0) never blocks the UI thread. Because the event
            // is auto-reset, a successful wait consumes the signal, so one request opens one
            // window and several Sets between ticks collapse into one.
            _openConsoleRequestTimer = new System.Windows.Forms.Timer { Interval = 500 };
            _openConsoleRequestTimer.Tick += async (_, _) =>
            {
                if (_openConsoleEvent.WaitOne(0))
                {
                    await OpenClientEntryAsync();
                }
            };
            _openConsoleRequestTimer.Start();
        }

        if (_openLoginEvent is not null)
        {
            _openLoginRequestTimer = new System.Windows.Forms.Timer { Interval = 500 };
            _openLoginRequestTimer.Tick += (_, _) =>
            {
                if (_openLoginEvent.WaitOne(0))
                {
                    OpenAccountLoginForm();
                }
            };
            _openLoginRequestTimer.Start();
        }

        if (openLoginOnStart)
        {
            // The login form is deferred to a 250 ms one-shot timer, so it opens once the message
            // loop is running rather than inside the constructor.
            _openLoginOnStartTimer = new System.Windows.Forms.Timer { Interval = 250 };
            _openLoginOnStartTimer.Tick += (_, _) =>
            {
                // Stopping first makes this handler run only once.
                _openLoginOnStartTimer.Stop();
                OpenAccountLoginForm();
            };
            _openLoginOnStartTimer.Start();
        }
    }

    /// <summary>
    /// Timers are stopped and disposed before the icon, so no Tick can open a form while teardown
    /// is under way. Hiding the icon removes it from the notification area straight away.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _openConsoleRequestTimer?.Stop();
            _openConsoleRequestTimer?.Dispose();
            _openLoginRequestTimer?.Stop();
            _openLoginRequestTimer?.Dispose();
            _openLoginOnStartTimer?.Stop();
            _openLoginOnStartTimer?.Dispose();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }

        base.Dispose(disposing);
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(TrayUiText.OpenClientConsole, null, (_, _) => OpenClientConsole());
        menu.Items.Add(TrayUiText.AccountLogin, null, async (_, _) => await OpenAccountLoginAsync());
        menu.Items.Add(TrayUiText.Logout, null, (_, _) => LogoutAccount());
        menu.Items.Add(TrayUiText.CheckHealth, null, async (_, _) => await CheckHealthAsync());
        menu.Items.Add(TrayUiText.RepairWireGuard, null, async (_, _) => await RepairWireGuardAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(TrayUiText.Exit, null, (_, _) => ExitThread());
        return menu;
    }

    /// <summary>
    /// With no saved credentials, the login form opens without any network call. Otherwise the
    /// credentials are probed with a 5-second timeout, and the entry-window policy decides from the
    /// username, the key and the probe result whether login must come first; if not, the console
    /// opens.
    /// </summary>
    private async Task OpenClientEntryAsync()
    {
        ClientAccountSnapshot account = ClientAccountConfigReader.Load(AppContext.BaseDirectory, _options.ControllerBaseUrl);
        if (!account.HasSavedCredentials)
        {
            OpenAccountLoginForm();
            return;
        }

        using HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
        ClientAccountProbeResult accountProbe = await ClientAccountProbe.CheckAsync(
            httpClient,
            account.ControllerBaseUrl,
            account.Username,
            account.ApiKey,
            CancellationToken.None);

        if (ClientEntryWindowPolicy.ShouldOpenLoginBeforeConsole(account.Username, account.ApiKey, accountProbe))
        {
            OpenAccountLoginForm();
            return;
        }

        OpenClientConsole();
    }

    /// <summary>
    /// Only one console window is kept: an open one is brought to the front instead of creating
    /// another.
    /// </summary>
    private void OpenClientConsole()
    {
        // 检查是否已打开客户端控制台窗口
        foreach (Form form in Application.OpenForms)
        {
            if (form is ClientConsoleForm)
            {
                form.Activate();
                return;
            }
        }

        new ClientConsoleForm(AppContext.BaseDirectory, _options).Show();
    }

    /// <summary>
    /// Unlike the entry path, this uses the prompt policy. When that policy says no login window is
    /// needed, the user gets a status balloon and then the console. Without saved credentials, the
    /// login form opens directly.
    /// </summary>
    private async Task OpenAccountLoginAsync()
    {
        ClientAccountSnapshot account = ClientAccountConfigReader.Load(AppContext.BaseDirectory, _options.ControllerBaseUrl);
        if (account.HasSavedCredentials)
        {
            using HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
            ClientAccountProbeResult accountProbe = await ClientAccountProbe.CheckAsync(
                httpClient,
                account.ControllerBaseUrl,
                account.Username,
                account.ApiKey,
                CancellationToken.None);
            if (!ClientAccountPromptPolicy.ShouldOpenLoginWindow(account.Username, account.ApiKey, accountProbe))
            {
                // Only a probe result of ExistingAccountAuthenticated reports a normal connection.
                // Every other result the policy lets through is reported as saved but abnormal,
                // with automatic retries.
                string status = accountProbe == ClientAccountProbeResult.ExistingAccountAuthenticated
                    ? "账号已登录，连接状态：正常。"
                    : "账号已保存，连接状态：异常，客户端会自动重试。";
                _notifyIcon.ShowBalloonTip(2500, "SD-WAN", status, ToolTipIcon.Info);
                OpenClientConsole();
                return;
            }
        }

        OpenAccountLoginForm();
    }

    private void OpenAccountLoginForm()
    {
        foreach (Form form in Application.OpenForms)
        {
            if (form is ClientAccountLoginForm)
            {
                form.Activate();
                return;
            }
        }

        new ClientAccountLoginForm(AppContext.BaseDirectory, _options).Show();
    }

    /// <summary>
    /// Only IO and access errors are caught and shown; any other exception propagates. Console
    /// windows are closed and the login form opened only after the account is cleared, so a failed
    /// clear leaves the current session's windows as they were.
    /// </summary>
    private void LogoutAccount()
    {
        try
        {
            ClientAccountConfigUpdater.ClearAccount(AppContext.BaseDirectory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("退出登录失败：" + exception.Message, "SD-WAN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        CloseClientConsoleForms();
        _notifyIcon.ShowBalloonTip(2500, "SD-WAN", "已退出登录，请重新输入用户名和密码。", ToolTipIcon.Info);
        OpenAccountLoginForm();
    }

    private static void CloseClientConsoleForms()
    {
        // ToArray takes a snapshot, because closing a form removes it from OpenForms while the
        // loop is still enumerating.
        foreach (ClientConsoleForm form in Application.OpenForms.OfType<ClientConsoleForm>().ToArray())
        {
            form.Close();
        }
    }

    /// <summary>
    /// Any failure, such as a timeout, a DNS error or a refused connection, counts as unhealthy,
    /// and so does a non-success status code. The result appears both as a balloon and as a modal
    /// message box.
    /// </summary>
    private async Task CheckHealthAsync()
    {
        bool healthy;
        try
        {
            using HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
            using HttpResponseMessage response = await httpClient.GetAsync(TrayNavigation.BuildHealthUrl(_options.ControllerBaseUrl));
            healthy = response.IsSuccessStatusCode;
        }
        catch
        {
            healthy = false;
        }

        string status = TrayHealthStatusText.FromSuccess(healthy);
        _notifyIcon.ShowBalloonTip(2500, "SD-WAN", status, healthy ? ToolTipIcon.Info : ToolTipIcon.Warning);
        MessageBox.Show(
            status,
            "SD-WAN",
            MessageBoxButtons.OK,
            healthy ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// The repair runs against the application's base directory; its outcome message and success
    /// flag decide the text and the icons shown.
    /// </summary>
    private async Task RepairWireGuardAsync()
    {
        ClientVirtualNetworkRepairOutcome repair = await ClientVirtualNetworkRepair.RepairWireGuardAsync(AppContext.BaseDirectory, CancellationToken.None);
        ShowVirtualNetworkOutcome(repair);
    }

    private void ShowVirtualNetworkOutcome(ClientVirtualNetworkRepairOutcome outcome)
    {
        _notifyIcon.ShowBalloonTip(2500, "SD-WAN", outcome.Message, outcome.Success ? ToolTipIcon.Info : ToolTipIcon.Warning);
        MessageBox.Show(
            outcome.Message,
            "SD-WAN",
            MessageBoxButtons.OK,
            outcome.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}

public static class TrayHealthStatusText
{
    public static string FromSuccess(bool success)
    {
        return success ? "连接状态：正常" : "连接状态：异常";
    }
}

public static class TrayLaunchArguments
{
    public const string OpenLogin = "--open-login";

    /// <summary>
    /// Matches either spelling anywhere in the arguments, ignoring case: for example, "/OPEN-LOGIN"
    /// matches.
    /// </summary>
    public static bool ShouldOpenLogin(IReadOnlyList<string> args)
    {
        return args.Any(arg =>
            string.Equals(arg, OpenLogin, StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "/open-login", StringComparison.OrdinalIgnoreCase));
    }
}

public static class TrayNavigation
{
    public static string BuildAdminPortalUrl(string controllerBaseUrl)
    {
        return NormalizeBaseUrl(controllerBaseUrl) + "/admin";
    }

    public static string BuildHealthUrl(string controllerBaseUrl)
    {
        return NormalizeBaseUrl(controllerBaseUrl) + "/health";
    }

    public static string BuildClientStatusUrl(string controllerBaseUrl, string nodeName)
    {
        // The node name is escaped for use as a query value: for example, "my node" becomes
        // "my%20node".
        return NormalizeBaseUrl(controllerBaseUrl) + "/api/v1/agents/client-status?nodeName=" + Uri.EscapeDataString(nodeName);
    }

    private static string NormalizeBaseUrl(string? controllerBaseUrl)
    {
        return string.IsNullOrWhiteSpace(controllerBaseUrl) ? DefaultControllerEndpoint.PublicBaseUrl : controllerBaseUrl.TrimEnd('/');
    }
}
