/*
 * Checks saved credentials by sending them as custom headers in a GET to the controller's
 * client-accounts/me endpoint, and maps the status code to a probe result. The prompt policies
 * then combine that result with the saved values to decide whether the login window opens.
 */
using System.Net;

namespace Sdwan.Tray;

public static class ClientAccountProbe
{
    public const string UsernameHeader = "X-Sdwan-Username";
    public const string ApiKeyHeader = "X-Sdwan-Api-Key";

    public static async Task<ClientAccountProbeResult> CheckAsync(
        HttpClient httpClient,
        string controllerBaseUrl,
        string username,
        string apiKey,
        CancellationToken cancellationToken)
    {
        try
        {
            using HttpRequestMessage request = CreateAccountRequest(HttpMethod.Get, controllerBaseUrl.TrimEnd('/') + "/api/v1/client-accounts/me", username, apiKey);
            using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
            // 200 means the credentials are accepted, 401 or 403 a rejected key, and 404 an
            // unknown account. Any other status, such as 500, counts as a connection problem.
            return response.StatusCode switch
            {
                HttpStatusCode.OK => ClientAccountProbeResult.ExistingAccountAuthenticated,
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => ClientAccountProbeResult.ExistingAccountPasswordRejected,
                HttpStatusCode.NotFound => ClientAccountProbeResult.NoExistingAccount,
                _ => ClientAccountProbeResult.ConnectionAbnormal
            };
        }
        catch (Exception exception) when (exception is HttpRequestException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A client timeout arrives as OperationCanceledException while the caller's token is
            // not cancelled, so it maps here. A cancellation by the caller propagates instead.
            return ClientAccountProbeResult.ConnectionAbnormal;
        }
    }

    public static HttpRequestMessage CreateAccountRequest(HttpMethod method, string url, string username, string apiKey)
    {
        HttpRequestMessage request = new(method, url);
        request.Headers.Add(UsernameHeader, username);
        request.Headers.Add(ApiKeyHeader, apiKey);
        return request;
    }
}

public static class ClientAccountPromptPolicy
{
    /// <summary>
    /// 未保存账号、服务端拒绝密钥或不认识该账号时打开账号窗口；连接异常时保留已保存账号，由客户端自动重试。
    /// </summary>
    public static bool ShouldOpenLoginWindow(string username, string apiKey, ClientAccountProbeResult probe)
    {
        // A blank apiKey opens the window whatever the probe says, while ConnectionAbnormal with
        // both values saved does not.
        return string.IsNullOrWhiteSpace(username)
            || string.IsNullOrWhiteSpace(apiKey)
            || probe is ClientAccountProbeResult.ExistingAccountPasswordRejected or ClientAccountProbeResult.NoExistingAccount;
    }
}

public static class ClientEntryWindowPolicy
{
    public static bool ShouldOpenLoginBeforeConsole(string username, string apiKey, ClientAccountProbeResult probe)
    {
        // Delegates unchanged, so both rules always agree.
        return ClientAccountPromptPolicy.ShouldOpenLoginWindow(username, apiKey, probe);
    }
}
