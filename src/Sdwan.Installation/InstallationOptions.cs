/*
 * Holds the install directory and the file, service and shortcut names, and derives absolute paths
 * from them. The constructor turns the directory into a full path once. The path properties join
 * it with the init-settable names on every read, so overriding a name in an initializer also
 * changes its derived path. The desktop and startup folders are read from the environment when the
 * record is created.
 */
namespace Sdwan.Installation;

public sealed record InstallationOptions
{
    public InstallationOptions(string installDirectory)
    {
        if (string.IsNullOrWhiteSpace(installDirectory))
        {
            throw new ArgumentException("安装目录不能为空。", nameof(installDirectory));
        }

        // GetFullPath resolves a relative directory against the current working directory, so
        // every Path.Combine below yields an absolute path.
        InstallDirectory = Path.GetFullPath(installDirectory);
    }

    /// <summary>
    /// This is static and needs no instance. It uses a fixed path when the environment reports no
    /// Program Files folder.
    /// </summary>
    public static string DefaultClientInstallDirectory => Path.Combine(GetProgramFilesDirectory(), "SD WAN");

    /// <summary>
    /// An initializer or with expression can replace this value without the constructor's empty
    /// check or full-path normalization.
    /// </summary>
    public string InstallDirectory { get; init; }

    public string ControllerServiceName { get; init; } = "SdwanController";

    public string AgentServiceName { get; init; } = "SdwanAgent";

    public string ControllerExeName { get; init; } = "Sdwan.Controller.exe";

    public string AgentExeName { get; init; } = "Sdwan.Agent.exe";

    public string TrayExeName { get; init; } = "Sdwan.Tray.exe";

    public string UninstallerExeName { get; init; } = "Sdwan.Uninstaller.exe";

    public string IconRelativePath { get; init; } = Path.Combine("assets", "sdwan.ico");

    public string WireGuardMsiRelativePath { get; init; } = Path.Combine("assets", "wireguard", "wireguard-amd64-1.1.msi");

    public string DesktopShortcutName { get; init; } = "SD-WAN 控制台.lnk";

    public string DesktopUninstallShortcutName { get; init; } = "SD-WAN 卸载.lnk";

    public string DesktopDirectory { get; init; } = GetDefaultDesktopDirectory();

    public string StartupDirectory { get; init; } = GetDefaultStartupDirectory();

    public string ControllerExePath => Path.Combine(InstallDirectory, ControllerExeName);

    public string AgentExePath => Path.Combine(InstallDirectory, AgentExeName);

    public string TrayExePath => Path.Combine(InstallDirectory, TrayExeName);

    public string UninstallerExePath => Path.Combine(InstallDirectory, UninstallerExeName);

    public string IconPath => Path.Combine(InstallDirectory, IconRelativePath);

    public string WireGuardMsiPath => Path.Combine(InstallDirectory, WireGuardMsiRelativePath);

    public string DesktopShortcutPath => Path.Combine(DesktopDirectory, DesktopShortcutName);

    public string DesktopUninstallShortcutPath => Path.Combine(DesktopDirectory, DesktopUninstallShortcutName);

    /// <summary>
    /// The startup shortcut uses the desktop shortcut's file name but lives in the startup folder.
    /// </summary>
    public string StartupShortcutPath => Path.Combine(StartupDirectory, DesktopShortcutName);

    private static string GetDefaultDesktopDirectory()
    {
        // Prefers the all-users desktop, and falls back to the current user's desktop when that
        // lookup is empty.
        var commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        if (!string.IsNullOrWhiteSpace(commonDesktop))
        {
            return commonDesktop;
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    private static string GetDefaultStartupDirectory()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.Startup);
    }

    private static string GetProgramFilesDirectory()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrWhiteSpace(programFiles))
        {
            return programFiles;
        }

        return @"C:\Program Files";
    }
}
