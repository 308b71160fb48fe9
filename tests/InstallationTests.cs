/*
 * Tests installer parts against recording fakes and temporary folders. The runner, shortcut
 * creator and progress sink record every call, so the tests can check exact command order, step
 * numbers and error reports without running real commands. Package copying, configuration files,
 * quoting and directory resolution are checked by value. The real process runner is run against
 * /bin/sh.
 */
using Sdwan.Installation;

namespace Sdwan.Tests;

public class InstallationTests
{
    /// <summary>
    /// Records each command and returns the answer's result, or exit code 0 with empty output when
    /// there is no answer function or it returns null.
    /// </summary>
    private sealed class RecordingRunner(Func<CommandSpec, ProcessResult>? answer = null) : IProcessRunner
    {
        public List<CommandSpec> Commands { get; } = [];

        public Task<ProcessResult> RunAsync(CommandSpec command, CancellationToken cancellationToken)
        {
            Commands.Add(command);
            return Task.FromResult(answer?.Invoke(command) ?? new ProcessResult(0, "", ""));
        }
    }

    private sealed class RecordingShortcuts : IShortcutCreator
    {
        public List<ShortcutSpec> Shortcuts { get; } = [];

        public Task CreateOrUpdateAsync(ShortcutSpec shortcut, CancellationToken cancellationToken)
        {
            Shortcuts.Add(shortcut);
            return Task.CompletedTask;
        }
    }

    private sealed class ProgressLog : IProgress<InstallProgress>
    {
        public List<InstallProgress> Items { get; } = [];

        public void Report(InstallProgress value) => Items.Add(value);
    }

    /// <summary>
    /// Builds a package with the four expected files minus those in skip, then copies it into an
    /// install path that contains a space. The second copy targets the same folder and must do
    /// nothing.
    /// </summary>
    private static InstallationOptions InstallFromPackage(params string[] skip)
    {
        var package = TempFolder.Create();
        foreach (var file in new[] { "Sdwan.Agent.exe", "Sdwan.Tray.exe", "assets/sdwan.ico", "assets/wireguard/wireguard-amd64-1.1.msi" }.Except(skip))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(package, file))!);
            // Each file holds its own relative path as text, so a test can tell which file was
            // copied.
            File.WriteAllText(Path.Combine(package, file), file);
        }

        var shortcuts = TempFolder.Create();
        var options = new InstallationOptions(Path.Combine(TempFolder.Create(), "SD WAN")) { DesktopDirectory = shortcuts, StartupDirectory = shortcuts };
        ClientPackageInstaller.CopyToInstallDirectory(package, options);
        ClientPackageInstaller.CopyToInstallDirectory(options.InstallDirectory, options);
        return options;
    }

    [Fact]
    public async Task Install_runs_thirteen_steps_and_writes_the_client_configuration()
    {
        var options = InstallFromPackage();
        var runner = new RecordingRunner();
        var shortcuts = new RecordingShortcuts();
        var progress = new ProgressLog();

        await new WindowsServiceInstaller(runner, shortcuts).InstallAsync(options, InstallationConfiguration.ForClientInstall(" 127.0.0.1 "), progress, CancellationToken.None);

        Assert.Equal("assets/wireguard/wireguard-amd64-1.1.msi", File.ReadAllText(options.WireGuardMsiPath));
        Assert.Equal(Enumerable.Range(1, 13), progress.Items.Select(item => item.StepIndex));
        Assert.All(progress.Items, item => Assert.False(item.IsError));
        // sc.exe and net.exe calls are named by the program plus their first two argument words,
        // such as "sc.exe create SdwanAgent"; other calls by the program alone.
        Assert.Equal(
            ["icacls.exe", "icacls.exe", "net.exe stop SdwanController", "net.exe stop SdwanAgent", "sc.exe delete SdwanController", "sc.exe delete SdwanAgent", "powershell.exe",
             "sc.exe create SdwanAgent", "sc.exe description SdwanAgent", "powershell.exe", "powershell.exe", "sc.exe start SdwanAgent", options.TrayExePath],
            runner.Commands.Select(command => command.FileName is "sc.exe" or "net.exe" ? command.FileName + " " + string.Join(" ", command.Arguments.Split(' ').Take(2)) : command.FileName));
        Assert.False(runner.Commands.Last().RequiresElevation);
        Assert.Equal([options.DesktopShortcutPath, options.StartupShortcutPath], shortcuts.Shortcuts.Select(shortcut => shortcut.ShortcutPath));
        Assert.Equal("--open-login", shortcuts.Shortcuts[0].Arguments);

        using var agent = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(options.InstallDirectory, "sdwan-agent.json")));
        Assert.Equal("http://127.0.0.1:5088", agent.RootElement.GetProperty("SdwanAgent").GetProperty("ControllerBaseUrl").GetString());
        Assert.Equal("RelayOnly", agent.RootElement.GetProperty("SdwanAgent").GetProperty("ConnectionMode").GetString());
        using var tray = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(options.InstallDirectory, "sdwan-tray.json")));
        Assert.Equal("http://127.0.0.1:5088", tray.RootElement.GetProperty("controllerBaseUrl").GetString());
    }

    [Fact]
    public async Task Install_stops_at_step_one_naming_a_missing_package_file()
    {
        // Without the MSI, step 1 fails with an exception that names the file, before any command
        // runs.
        var options = InstallFromPackage("assets/wireguard/wireguard-amd64-1.1.msi");
        var runner = new RecordingRunner();
        var progress = new ProgressLog();

        var error = await Assert.ThrowsAsync<FileNotFoundException>(() => new WindowsServiceInstaller(runner, new RecordingShortcuts()).InstallAsync(options, progress, CancellationToken.None));

        Assert.Contains("wireguard-amd64-1.1.msi", error.Message);
        Assert.Equal((1, true), (progress.Items.Last().StepIndex, progress.Items.Last().IsError));
        Assert.Empty(runner.Commands);
    }

    [Fact]
    public async Task Install_stops_a_step_whose_command_fails_and_skips_ignored_failures()
    {
        var options = InstallFromPackage();
        // net stop returns 1060 and sc create returns 5. The run must get past the stops, fail at
        // create as step 7, and report stdout without its trailing line break.
        var runner = new RecordingRunner(command => command.FileName switch
        {
            "net.exe" when command.Arguments.StartsWith("stop") => new ProcessResult(1060, "", "service does not exist"),
            "sc.exe" when command.Arguments.StartsWith("create") => new ProcessResult(5, "[SC] CreateService FAILED 5: Access is denied.\r\n", ""),
            _ => new ProcessResult(0, "", ""),
        });
        var progress = new ProgressLog();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new WindowsServiceInstaller(runner, new RecordingShortcuts()).InstallAsync(options, progress, CancellationToken.None));

        Assert.EndsWith("失败：返回代码 5。[SC] CreateService FAILED 5: Access is denied.", error.Message);
        Assert.Equal((7, true, error.Message), (progress.Items.Last().StepIndex, progress.Items.Last().IsError, progress.Items.Last().Message));
        Assert.StartsWith("create", runner.Commands.Last().Arguments);
    }

    [Fact]
    public async Task Uninstall_runs_nine_steps_through_every_cleanup_command()
    {
        var options = new InstallationOptions(Path.Combine(TempFolder.Create(), "SD WAN"));
        // Every cleanup command fails with exit code 1, yet all nine steps still report and no
        // exception is thrown.
        var runner = new RecordingRunner(_ => new ProcessResult(1, "", "not found"));
        var progress = new ProgressLog();

        await new WindowsServiceUninstaller(runner).UninstallAsync(options, progress, CancellationToken.None);

        Assert.Equal(Enumerable.Range(1, 9), progress.Items.Select(item => item.StepIndex));
        Assert.Equal(ServiceCommandBuilder.BuildUninstallCleanupCommands(options), runner.Commands);
        Assert.Equal(("taskkill.exe", "/IM Sdwan.Tray.exe /F"), (runner.Commands[0].FileName, runner.Commands[0].Arguments));
        Assert.False(runner.Commands.Last().RequiresElevation);
    }

    [Fact]
    public void Elevated_start_quotes_arguments_for_the_windows_command_line()
    {
        var startInfo = InstallerElevation.BuildElevatedStartInfo(@"C:\SD WAN\Sdwan.Installer.exe", ["--uninstall", "", @"C:\Program Files\SD WAN\", "say \"hi\"", @"a\\b"], @"C:\SD WAN");

        Assert.Equal((true, "runas", @"C:\SD WAN"), (startInfo.UseShellExecute, startInfo.Verb, startInfo.WorkingDirectory));
        // An empty argument becomes "". A trailing backslash inside quotes is doubled so it cannot
        // escape the closing quote. Inner quotes become \", and a\\b has no spaces, so it stays
        // unquoted.
        Assert.Equal(@"--uninstall """" ""C:\Program Files\SD WAN\\"" ""say \""hi\"""" a\\b", startInfo.Arguments);
        Assert.Throws<ArgumentException>(() => InstallerElevation.BuildElevatedStartInfo(" ", [], @"C:\"));
    }

    [Fact]
    public void Service_commands_quote_paths_with_spaces_quotes_and_apostrophes()
    {
        // The apostrophe and space in the folder name drive the quoting checks below.
        var options = new InstallationOptions(Path.Combine(TempFolder.Create(), "it's SD WAN"));

        Assert.Equal($"create SdwanAgent binPath= \"\\\"{options.AgentExePath}\\\"\" start= auto DisplayName= \"SD-WAN 客户端\"", ServiceCommandBuilder.BuildCreateAgentCommands(options)[0].Arguments);
        Assert.Equal(
            [$"\"{options.InstallDirectory}\" /grant:r *S-1-5-32-545:(WD) /C", $"\"{Path.Combine(options.InstallDirectory, "sdwan-agent.json")}\" /grant:r *S-1-5-32-545:M /C"],
            ServiceCommandBuilder.BuildGrantInstallDirectoryAccessCommands(options).Select(command => command.Arguments));
        // PowerShell single-quoted strings escape an apostrophe by doubling it, so it's becomes
        // it''s.
        Assert.Contains("'" + options.InstallDirectory.Replace("'", "''") + "'", ServiceCommandBuilder.BuildInstallDirectoryCleanupCommand(options).Arguments);
    }

    [Fact]
    public void Package_directory_is_the_executable_folder_or_else_the_fallback()
    {
        var folder = TempFolder.Create();

        // The executable's folder is used first. With no executable path, the fallback is used
        // with its trailing separator removed, and blank values throw.
        Assert.Equal(folder, PackageDirectoryResolver.Resolve(Path.Combine(folder, "Sdwan.Installer.exe"), "/elsewhere"));
        Assert.Equal(folder, PackageDirectoryResolver.Resolve(null, folder + Path.DirectorySeparatorChar));
        Assert.Throws<ArgumentException>(() => PackageDirectoryResolver.Resolve(" ", " "));
    }

    [Fact]
    public async Task Process_runner_reads_exit_code_output_and_error()
    {
        // Checks the exit code and separate UTF-8 capture of stdout and stderr, including their
        // newlines.
        var result = await new DefaultProcessRunner().RunAsync(new CommandSpec("/bin/sh", "-c \"echo 已完成; echo failed >&2; exit 3\""), CancellationToken.None);

        Assert.Equal(new ProcessResult(3, "已完成\n", "failed\n"), result);
    }

    [Fact]
    public async Task Process_runner_starts_an_unelevated_command_without_waiting()
    {
        var marker = Path.Combine(TempFolder.Create(), "done");

        // The shell sleeps 1 s, then creates the marker. The runner returns 0 at once, before the
        // marker exists, and polling for up to 5 s (50 × 100 ms) then finds it.
        var result = await new DefaultProcessRunner().RunAsync(new CommandSpec("/bin/sh", $"-c \"sleep 1; touch '{marker}'\"", RequiresElevation: false), CancellationToken.None);

        Assert.Equal(0, result.ExitCode);
        Assert.False(File.Exists(marker));
        for (var attempt = 0; attempt < 50 && !File.Exists(marker); attempt++)
        {
            await Task.Delay(100);
        }

        Assert.True(File.Exists(marker));
    }

    [Fact]
    public async Task Process_runner_stops_a_command_when_cancelled()
    {
        // The token cancels after 300 ms against a 20-second sleep, so returning within 10 s shows
        // that the runner stops waiting on cancellation.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var watch = System.Diagnostics.Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new DefaultProcessRunner().RunAsync(new CommandSpec("/bin/sh", "-c \"sleep 20\""), cancellation.Token));

        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }
}
