/*
 * Dialog that posts the typed username and password to the controller's login or register
 * endpoint, chosen by the radio buttons. On a 200 reply it stores the returned username and API
 * key through ClientAccountConfigUpdater and closes. Other status codes, connection failures and
 * save failures each show a message and leave the dialog open for another try. The submit button
 * is disabled while a request runs.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Sdwan.Tray;

/// <summary>
/// 账号窗口：已有账号登录或新用户注册，成功后把账号保存到 sdwan-agent.json。
/// </summary>
internal sealed class ClientAccountLoginForm : Form
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so the body is
    /// {"username":…,"password":…} and a reply's "apiKey" fills ApiKey.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _baseDirectory;
    private readonly TrayOptions _options;
    private readonly RadioButton _loginMode;
    private readonly TextBox _usernameBox;
    private readonly TextBox _passwordBox;
    private readonly Button _submitButton;

    public ClientAccountLoginForm(string baseDirectory, TrayOptions options)
    {
        _baseDirectory = baseDirectory;
        _options = options;

        Text = "SD-WAN " + TrayUiText.AccountLogin;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ClientSize = new Size(420, 230);
        Font = new Font("Microsoft YaHei UI", 9F);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            Padding = new Padding(18),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _loginMode = new RadioButton { Text = ClientAccountModeText.Login, Checked = true, AutoSize = true };
        var registerMode = new RadioButton { Text = ClientAccountModeText.Register, AutoSize = true };
        var modes = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        modes.Controls.Add(_loginMode);
        modes.Controls.Add(registerMode);
        // One handler covers both buttons, because selecting Register unchecks Login and raises
        // this event too. The null-forgiving operator is needed because _submitButton is only
        // assigned below.
        _loginMode.CheckedChanged += (_, _) => _submitButton!.Text = SelectedModeText;

        _usernameBox = new TextBox { Dock = DockStyle.Fill };
        _passwordBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _submitButton = new Button { Text = SelectedModeText, Width = 140, Height = 32, Anchor = AnchorStyles.Right };
        _submitButton.Click += async (_, _) => await SubmitAsync();
        AcceptButton = _submitButton;

        layout.Controls.Add(modes, 0, 0);
        layout.SetColumnSpan(modes, 2);
        layout.Controls.Add(new Label { Text = "用户名", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        layout.Controls.Add(_usernameBox, 1, 1);
        layout.Controls.Add(new Label { Text = "密码", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        layout.Controls.Add(_passwordBox, 1, 2);
        var controllerLabel = new Label { Text = "服务端：" + _options.ControllerBaseUrl, AutoSize = true, ForeColor = SystemColors.GrayText };
        layout.Controls.Add(controllerLabel, 0, 3);
        layout.SetColumnSpan(controllerLabel, 2);
        layout.Controls.Add(_submitButton, 1, 4);
        Controls.Add(layout);
    }

    private ClientAccountMode SelectedMode => _loginMode.Checked ? ClientAccountMode.Login : ClientAccountMode.Register;

    private string SelectedModeText => SelectedMode == ClientAccountMode.Login ? ClientAccountModeText.Login : ClientAccountModeText.Register;

    private async Task SubmitAsync()
    {
        string username = _usernameBox.Text.Trim();
        string password = _passwordBox.Text;
        // The username is trimmed before this check but the password is not. A password made only
        // of spaces is rejected here, while a padded password is sent exactly as typed.
        if (username.Length == 0 || string.IsNullOrWhiteSpace(password))
        {
            ShowMessage("请输入用户名和密码。", MessageBoxIcon.Warning);
            return;
        }

        ClientAccountMode mode = SelectedMode;
        // Read once, so the request URL, the saved URL and the error text all match.
        string controllerBaseUrl = _options.ControllerBaseUrl;
        string path = mode == ClientAccountMode.Login ? "login" : "register";
        _submitButton.Enabled = false;
        try
        {
            using HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
            string body = JsonSerializer.Serialize(new { username, password }, JsonOptions);
            using HttpResponseMessage response = await httpClient.PostAsync(
                controllerBaseUrl.TrimEnd('/') + "/api/v1/client-accounts/" + path,
                new StringContent(body, Encoding.UTF8, "application/json"));
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    // A literal null body throws JsonException, which the save-failure handler
                    // below reports.
                    AccountResponse account = JsonSerializer.Deserialize<AccountResponse>(await response.Content.ReadAsStringAsync(), JsonOptions) ?? throw new JsonException("服务端返回的账号为空。");
                    ClientAccountConfigUpdater.SaveAccount(_baseDirectory, controllerBaseUrl, account.Username, account.ApiKey);
                    ShowMessage((mode == ClientAccountMode.Login ? "登录成功" : "注册成功") + "，账号 " + account.Username + " 已保存。", MessageBoxIcon.Information);
                    // Returns without re-enabling the button because the form is closing.
                    Close();
                    return;
                case HttpStatusCode.Unauthorized:
                    ShowMessage("密码错误，请重新输入。", MessageBoxIcon.Warning);
                    break;
                case HttpStatusCode.NotFound:
                    ShowMessage("账号不存在，请选择“" + ClientAccountModeText.Register + "”。", MessageBoxIcon.Warning);
                    break;
                case HttpStatusCode.Conflict:
                    ShowMessage("用户名已被注册，请换一个用户名或选择“" + ClientAccountModeText.Login + "”。", MessageBoxIcon.Warning);
                    break;
                default:
                    // Shows the numeric status code, for example 500.
                    ShowMessage("服务端返回错误：" + (int)response.StatusCode + "。", MessageBoxIcon.Error);
                    break;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Covers unreachable hosts and the 10-second client timeout.
            ShowMessage("无法连接服务端 " + controllerBaseUrl + "，请检查网络后重试。", MessageBoxIcon.Error);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // JsonException here can come from a malformed 200 body, not only from writing the
            // file.
            ShowMessage("账号保存失败：" + exception.Message, MessageBoxIcon.Error);
        }

        // Reached after every handled failure, so the user can retry.
        _submitButton.Enabled = true;
    }

    private void ShowMessage(string message, MessageBoxIcon icon)
    {
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, icon);
    }

    /// <summary>
    /// Only these two fields are read from the reply; other properties are ignored.
    /// </summary>
    private sealed record AccountResponse(string Username, string ApiKey);
}
