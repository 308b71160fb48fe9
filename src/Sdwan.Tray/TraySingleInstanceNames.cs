/*
 * The "Local\" prefix scopes these kernel object names to the current logon session, so each
 * session gets its own tray instance.
 */
namespace Sdwan.Tray;

public static class TraySingleInstanceNames
{
    public const string MutexName = @"Local\SDWAN-Tray-SingleInstance";
    public const string OpenConsoleEventName = @"Local\SDWAN-Tray-OpenConsole";
    public const string OpenLoginEventName = @"Local\SDWAN-Tray-OpenLogin";
}
