/*
 * Declares the login-or-register mode, a caption for each mode, and the four possible outcomes of
 * checking saved account credentials against the controller.
 */
namespace Sdwan.Tray;

public enum ClientAccountMode
{
    Login,
    Register
}

public static class ClientAccountModeText
{
    public const string Login = "已有账号登录";
    public const string Register = "新用户注册";
}

public enum ClientAccountProbeResult
{
    ExistingAccountAuthenticated,
    ExistingAccountPasswordRejected,
    NoExistingAccount,
    ConnectionAbnormal
}
