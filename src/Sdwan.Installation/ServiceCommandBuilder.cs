/*
 * Builds the Windows command lines that install, start, open up and later remove the SD-WAN
 * controller and agent services, as CommandSpec values for a runner to execute. Public builders
 * return single commands or ordered lists. The composite lists (BuildServiceInstallationCommands,
 * BuildUninstallCleanupCommands) reuse the smaller builders, so their output order is the run
 * order. Most work is done by sc.exe, net.exe, icacls.exe, taskkill.exe or PowerShell scripts
 * embedded as raw strings. Quote, QuoteNested and EscapePowerShellLiteral are the only escaping
 * applied to option values before they are placed into arguments or scripts.
 */
namespace Sdwan.Installation;

public static class ServiceCommandBuilder
{
    /// <summary>
    /// Runs in five phases: stop, delete, create controller, create agent, start. Stopping and
    /// deleting first means a reinstall replaces existing services, and because both phases ignore
    /// failure, a first install with no services still reaches the create steps. It does not
    /// include the ACL, WireGuard or firewall builders.
    /// </summary>
    public static IReadOnlyList<CommandSpec> BuildServiceInstallationCommands(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var commands = new List<CommandSpec>();
        commands.AddRange(BuildStopCommands(options));
        commands.AddRange(BuildDeleteCommands(options));
        commands.AddRange(BuildCreateControllerCommands(options));
        commands.AddRange(BuildCreateAgentCommands(options));
        commands.AddRange(BuildStartCommands(options));
        return commands;
    }

    /// <summary>
    /// Uses net.exe rather than sc.exe because net stop waits for the service to stop.
    /// IgnoreFailure lets the sequence continue when a service is absent or already stopped.
    /// </summary>
    public static IReadOnlyList<CommandSpec> BuildStopCommands(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return
        [
            new CommandSpec("net.exe", $"stop {options.ControllerServiceName}", IgnoreFailure: true),
            new CommandSpec("net.exe", $"stop {options.AgentServiceName}", IgnoreFailure: true)
        ];
    }

    /// <summary>
    /// Failure is ignored for the same reason as the stop step: on a clean machine neither service
    /// exists yet.
    /// </summary>
    public static IReadOnlyList<CommandSpec> BuildDeleteCommands(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return
        [
            Sc($"delete {options.ControllerServiceName}", ignoreFailure: true),
            Sc($"delete {options.AgentServiceName}", ignoreFailure: true)
        ];
    }

    public static IReadOnlyList<CommandSpec> BuildCreateControllerCommands(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // binPath is passed through QuoteNested so sc.exe stores the executable path with its own
        // quotes; an unquoted path containing spaces would be split when the service starts.
        // start= auto makes the service start at boot.
        return
        [
            Sc($"create {options.ControllerServiceName} binPath= {QuoteNested(options.ControllerExePath)} start= auto DisplayName= {Quote("SD-WAN 服务端")}"),
            Sc($"description {options.ControllerServiceName} {Quote("SD-WAN 服务端控制器")}")
        ];
    }

    /// <summary>
    /// Mirrors the controller builder, using the agent's name, executable path and display texts.
    /// </summary>
    public static IReadOnlyList<CommandSpec> BuildCreateAgentCommands(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return
        [
            Sc($"create {options.AgentServiceName} binPath= {QuoteNested(options.AgentExePath)} start= auto DisplayName= {Quote("SD-WAN 客户端")}"),
            Sc($"description {options.AgentServiceName} {Quote("SD-WAN Windows 客户端 Agent")}")
        ];
    }

    /// <summary>
    /// The directory gets only the write-data right (WD), while the agent config file gets Modify
    /// (M), so the SID's members can create files in the folder and edit that one file. /grant:r
    /// replaces any explicit grant already held by that SID rather than adding to it, and /C makes
    /// icacls continue after errors.
    /// </summary>
    public static IReadOnlyList<CommandSpec> BuildGrantInstallDirectoryAccessCommands(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return
        [
            new CommandSpec(
                "icacls.exe",
                $"{Quote(options.InstallDirectory)} /grant:r *S-1-5-32-545:(WD) /C"),
            new CommandSpec(
                "icacls.exe",
                $"{Quote(Path.Combine(options.InstallDirectory, InstallationConfigurationWriter.AgentConfigFileName))} /grant:r *S-1-5-32-545:M /C")
        ];
    }

    /// <summary>
    /// Controller starts before agent, and neither ignores failure, so a service that cannot start
    /// stops the sequence.
    /// </summary>
    public static IReadOnlyList<CommandSpec> BuildStartCommands(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return
        [
            Sc($"start {options.ControllerServiceName}"),
            Sc($"start {options.AgentServiceName}")
        ];
    }

    /// <summary>
    /// Starts only the agent, for callers that do not need the controller started.
    /// </summary>
    public static IReadOnlyList<CommandSpec> BuildStartAgentCommands(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return [Sc($"start {options.AgentServiceName}")];
    }

    public static CommandSpec BuildEnsureSdwanFirewallRulesCommand()
    {
        // Rules are deleted by display name and then re-created, so repeated runs do not pile up
        // duplicate rules with the same name.
        var script =
            """
            $ErrorActionPreference = 'Stop'
            [Console]::OutputEncoding = [System.Text.Encoding]::UTF8
            $ruleNames = @(
                'SD-WAN 虚拟网段入站全端口',
                'SD-WAN 虚拟网段出站全端口'
            )

            foreach ($ruleName in $ruleNames) {
                Remove-NetFirewallRule -DisplayName $ruleName -ErrorAction SilentlyContinue
            }

            $wireGuardAdapter = Get-NetAdapter -IncludeHidden -Name 'sdwan-wireguard' -ErrorAction SilentlyContinue | Select-Object -First 1
            if ($wireGuardAdapter) {
                New-NetFirewallRule `
                    -DisplayName 'SD-WAN 虚拟网段入站全端口' `
                    -Direction Inbound `
                    -InterfaceAlias 'sdwan-wireguard' `
                    -Protocol Any `
                    -Action Allow `
                    -Profile Any | Out-Null

                New-NetFirewallRule `
                    -DisplayName 'SD-WAN 虚拟网段出站全端口' `
                    -Direction Outbound `
                    -InterfaceAlias 'sdwan-wireguard' `
                    -Protocol Any `
                    -Action Allow `
                    -Profile Any | Out-Null

                Write-Output 'SD-WAN WireGuard 虚拟网卡全端口防火墙规则已写入。'
            }
            else {
                New-NetFirewallRule `
                    -DisplayName 'SD-WAN 虚拟网段入站全端口' `
                    -Direction Inbound `
                    -Protocol Any `
                    -Action Allow `
                    -Enabled False `
                    -Profile Any | Out-Null

                New-NetFirewallRule `
                    -DisplayName 'SD-WAN 虚拟网段出站全端口' `
                    -Direction Outbound `
                    -Protocol Any `
                    -Action Allow `
                    -Profile Any | Out-Null

                Write-Output 'sdwan-wireguard 虚拟网卡尚未创建，已先写入 SD-WAN 通用出站规则；入站规则暂不启用，虚拟网卡创建后再次执行本步骤即绑定到该网卡。'
            }
            """;

        // Failure is not ignored here, and $ErrorActionPreference Stop turns any failing cmdlet
        // into a failed command.
        return PowerShell(script);
    }

    /// <summary>
    /// The single quotes around the MSI path are protected by EscapePowerShellLiteral. Because the
    /// string is a $$ raw literal, only {{...}} is C# interpolation, and single braces pass through
    /// as PowerShell script blocks.
    /// </summary>
    public static CommandSpec BuildEnsureWireGuardInstalledCommand(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // With a bundled MSI, it exits early if wireguard.exe and wg.exe exist, repairs when only
        // files or the manager service are present, and otherwise installs. Without one, it tries
        // the online installer, then a downloaded MSI. Test-WireGuardReady checks files only, so a
        // missing or stopped WireGuardManager service never fails the script. msiexec exit codes 0
        // and 3010 both count as success.
        var script =
            $$"""
            $ErrorActionPreference = 'Stop'
            [Console]::OutputEncoding = [System.Text.Encoding]::UTF8
            $OutputEncoding = [System.Text.Encoding]::UTF8
            $wireGuardDirectory = Join-Path $env:ProgramFiles 'WireGuard'
            $wireGuardExe = Join-Path $wireGuardDirectory 'wireguard.exe'
            $wgExe = Join-Path $wireGuardDirectory 'wg.exe'
            $wireGuardManagerServiceName = 'WireGuardManager'
            $localMsiPath = '{{EscapePowerShellLiteral(options.WireGuardMsiPath)}}'
            $msiLogPath = Join-Path $env:TEMP 'sdwan-wireguard-msi.log'
            function Get-MsiLogTail {
                if (Test-Path -LiteralPath $msiLogPath) {
                    $tail = Get-Content -LiteralPath $msiLogPath -Tail 40 -ErrorAction SilentlyContinue
                    if ($tail) {
                        return ($tail -join [Environment]::NewLine)
                    }
                }

                return ''
            }

            function Test-WireGuardFilesInstalled {
                return ((Test-Path $wireGuardExe) -and (Test-Path $wgExe))
            }

            function Get-WireGuardManagerService {
                return Get-Service -Name $wireGuardManagerServiceName -ErrorAction SilentlyContinue
            }

            function Start-WireGuardManager {
                try {
                    $service = Get-WireGuardManagerService
                    if (-not $service) {
                        Write-Output 'WireGuardManager 服务不存在或无法启动，将继续使用 wireguard.exe 创建隧道服务。'
                        return $false
                    }

                    Set-Service -Name $wireGuardManagerServiceName -StartupType Automatic -ErrorAction SilentlyContinue
                    if ($service.Status -ne 'Running') {
                        Start-Service -Name $wireGuardManagerServiceName -ErrorAction Stop
                    }

                    $service = Get-Service -Name $wireGuardManagerServiceName -ErrorAction Stop
                    return ($service.Status -eq 'Running')
                }
                catch {
                    Write-Output "WireGuardManager 服务不存在或无法启动，将继续使用 wireguard.exe 创建隧道服务：$($_.Exception.Message)"
                    return $false
                }
            }

            function Test-WireGuardReady {
                return (Test-WireGuardFilesInstalled)
            }

            function Assert-WireGuardReady {
                if (-not (Test-WireGuardFilesInstalled)) {
                    throw "WireGuard 安装完成后仍未找到 wireguard.exe 或 wg.exe。MSI日志：$(Get-MsiLogTail)"
                }

                if (Start-WireGuardManager) {
                    Write-Output 'WireGuardManager 服务已启动。'
                }
                else {
                    Write-Output "WireGuardManager 服务不存在或无法启动，安装继续；SdwanAgent 会使用 wireguard.exe 创建 sdwan-wireguard 隧道服务。MSI日志：$(Get-MsiLogTail)"
                }
            }

            function Install-WireGuardMsi([string]$path) {
                Write-Output "正在安装 WireGuard MSI：$path"
                Remove-Item -LiteralPath $msiLogPath -Force -ErrorAction SilentlyContinue
                $process = Start-Process -FilePath 'msiexec.exe' -ArgumentList @('/i', "`"$path`"", 'ALLUSERS=1', '/qn', '/norestart', '/L*v', "`"$msiLogPath`"") -Wait -PassThru
                $exitCode = $process.ExitCode
                if (($exitCode -ne 0) -and ($exitCode -ne 3010)) {
                    throw "WireGuard MSI 安装返回代码：$exitCode。MSI日志：$(Get-MsiLogTail)"
                }
            }

            function Repair-WireGuardMsi([string]$path) {
                Write-Output "正在修复 WireGuard MSI：$path"
                Remove-Item -LiteralPath $msiLogPath -Force -ErrorAction SilentlyContinue
                $process = Start-Process -FilePath 'msiexec.exe' -ArgumentList @('/fvamus', "`"$path`"", '/qn', '/norestart', '/L*v', "`"$msiLogPath`"") -Wait -PassThru
                $exitCode = $process.ExitCode
                if (($exitCode -ne 0) -and ($exitCode -ne 3010)) {
                    throw "WireGuard MSI 修复返回代码：$exitCode。MSI日志：$(Get-MsiLogTail)"
                }
            }

            if (Test-Path -LiteralPath $localMsiPath) {
                Write-Output '优先使用随客户端包集成的 WireGuard MSI。'
                if (Test-WireGuardReady) {
                    Write-Output 'WireGuard for Windows 已安装，程序文件已就绪，跳过 MSI 安装。'
                    Assert-WireGuardReady
                    exit 0
                }

                if ((Test-WireGuardFilesInstalled) -or (Get-WireGuardManagerService)) {
                    Write-Output '检测到 WireGuard 文件或服务已存在，将执行 MSI 完整修复，避免旧版本或半安装状态。'
                    Repair-WireGuardMsi $localMsiPath
                }
                else {
                    Install-WireGuardMsi $localMsiPath
                }

                Assert-WireGuardReady
                Write-Output 'WireGuard for Windows 本地 MSI 安装完成，程序文件已就绪。'
                exit 0
            }
            else {
                if (Test-WireGuardReady) {
                    Write-Output 'WireGuard for Windows 已安装，程序文件已就绪；客户端包内没有 MSI，跳过本地修复。'
                    Assert-WireGuardReady
                    exit 0
                }

                Write-Output "客户端包内未找到 WireGuard MSI：$localMsiPath，将尝试在线回退安装。"
            }

            $installerUrl = 'https://download.wireguard.com/windows-client/wireguard-installer.exe'
            $installerPath = Join-Path $env:TEMP 'wireguard-installer.exe'
            [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
            try {
                Write-Output "正在下载 WireGuard for Windows：$installerUrl"
                Invoke-WebRequest -Uri $installerUrl -OutFile $installerPath -UseBasicParsing
                Write-Output '正在安装 WireGuard for Windows。'
                $process = Start-Process -FilePath $installerPath -ArgumentList '/quiet' -Wait -PassThru
                if ($process.ExitCode -ne 0) {
                    Write-Output "WireGuard 安装器返回代码：$($process.ExitCode)，将尝试 MSI 回退安装。"
                }
            }
            catch {
                Write-Output "WireGuard 安装器下载或执行失败，将尝试 MSI 回退安装：$($_.Exception.Message)"
            }

            if (-not (Test-WireGuardReady)) {
                $msiUrl = 'https://download.wireguard.com/windows-client/wireguard-amd64-1.1.msi'
                $msiPath = Join-Path $env:TEMP 'wireguard-amd64-1.1.msi'
                try {
                    Write-Output "正在下载 WireGuard MSI 回退安装包：$msiUrl"
                    Invoke-WebRequest -Uri $msiUrl -OutFile $msiPath -UseBasicParsing
                    Install-WireGuardMsi $msiPath
                }
                catch {
                    throw "WireGuard 在线安装失败。请检查服务器是否能访问 download.wireguard.com，或确认客户端包包含 assets\wireguard\wireguard-amd64-1.1.msi。详细错误：$($_.Exception.Message)"
                }
            }

            Assert-WireGuardReady
            Write-Output 'WireGuard for Windows 安装完成，程序文件已就绪。'
            """;

        // Runs with ignoreFailure false, so a throw from Assert-WireGuardReady or the final
        // download catch fails the command.
        return PowerShell(script);
    }

    /// <summary>
    /// Order matters: the tray process is killed first and the services are stopped before files
    /// are touched. The directory is removed last because it holds the executables that earlier
    /// steps depend on.
    /// </summary>
    public static IReadOnlyList<CommandSpec> BuildUninstallCleanupCommands(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // /F force-kills every process with that image name. Failure is ignored so the uninstall
        // continues when the tray is not running.
        var commands = new List<CommandSpec>
        {
            new("taskkill.exe", "/IM Sdwan.Tray.exe /F", IgnoreFailure: true)
        };
        commands.AddRange(BuildStopCommands(options));
        commands.AddRange(BuildDeleteCommands(options));
        // The tunnel service is uninstalled before adapter cleanup, since the tunnel may own the
        // sdwan-wireguard adapter.
        commands.Add(BuildWireGuardTunnelCleanupCommand());
        commands.Add(BuildVirtualAdapterCleanupCommand());
        commands.Add(BuildSdwanFirewallRulesCleanupCommand());
        commands.Add(BuildRegistryCleanupCommand(options));
        commands.Add(BuildShortcutCleanupCommand(options));
        // Unlike the other cleanup scripts, this step runs without elevation and retries removal
        // over several seconds.
        commands.Add(BuildInstallDirectoryCleanupCommand(options));
        return commands;
    }

    /// <summary>
    /// Asks wireguard.exe to remove the sdwan-wireguard tunnel service, then deletes any config
    /// files whose names start with sdwan-wireguard. It exits 0 in every case.
    /// </summary>
    public static CommandSpec BuildWireGuardTunnelCleanupCommand()
    {
        const string script =
            """
            $ErrorActionPreference = 'Continue'
            [Console]::OutputEncoding = [System.Text.Encoding]::UTF8
            $wireGuardExe = Join-Path $env:ProgramFiles 'WireGuard\wireguard.exe'
            if (Test-Path $wireGuardExe) {
                & $wireGuardExe /uninstalltunnelservice sdwan-wireguard | Out-Null
            }
            $wireGuardConfigDirectory = Join-Path $env:ProgramFiles 'WireGuard\Data\Configurations'
            if (Test-Path $wireGuardConfigDirectory) {
                Get-ChildItem -LiteralPath $wireGuardConfigDirectory -Filter 'sdwan-wireguard*' -ErrorAction SilentlyContinue |
                    Remove-Item -Force -ErrorAction SilentlyContinue
            }
            exit 0
            """;

        return PowerShell(script, ignoreFailure: true);
    }

    /// <summary>
    /// Removes the same two display names created by BuildEnsureSdwanFirewallRulesCommand, so a
    /// rename in one script must be made in the other.
    /// </summary>
    public static CommandSpec BuildSdwanFirewallRulesCleanupCommand()
    {
        const string script =
            """
            $ErrorActionPreference = 'Continue'
            [Console]::OutputEncoding = [System.Text.Encoding]::UTF8
            $ruleNames = @(
                'SD-WAN 虚拟网段入站全端口',
                'SD-WAN 虚拟网段出站全端口'
            )

            foreach ($ruleName in $ruleNames) {
                Remove-NetFirewallRule -DisplayName $ruleName -ErrorAction SilentlyContinue
            }
            exit 0
            """;

        return PowerShell(script, ignoreFailure: true);
    }

    /// <summary>
    /// Targets both adapter names and also matches any device whose name or description contains
    /// SD-WAN.
    /// </summary>
    public static CommandSpec BuildVirtualAdapterCleanupCommand()
        => BuildAdapterCleanupCommand(["SD-WAN Virtual Adapter", "sdwan-wireguard"], includeSdwanWildcard: true);

    /// <summary>
    /// Targets only the older adapter name, with exact matching and no SD-WAN wildcard.
    /// </summary>
    public static CommandSpec BuildLegacyVirtualAdapterCleanupCommand()
        => BuildAdapterCleanupCommand(["SD-WAN Virtual Adapter"], includeSdwanWildcard: false);

    /// <summary>
    /// Device IDs are gathered from NetAdapter, Win32_NetworkAdapter, PnP Net-class devices and the
    /// ROOT\NET registry enum, de-duplicated, then disabled and removed one by one. Adapters found
    /// by name also get their IP addresses cleared and an immediate pnputil removal.
    /// </summary>
    private static CommandSpec BuildAdapterCleanupCommand(
        IReadOnlyList<string> adapterNames,
        bool includeSdwanWildcard)
    {
        // Each name becomes a single-quoted PowerShell literal. For example, the two names give
        // 'SD-WAN Virtual Adapter', 'sdwan-wireguard' inside @(...).
        var names = string.Join(", ", adapterNames.Select(name => $"'{EscapePowerShellLiteral(name)}'"));
        // This text is pasted into a Where-Object condition after "-or". $false turns that clause
        // into a no-op, leaving only exact FriendlyName matches.
        var pnpFilter = includeSdwanWildcard ? "$_.FriendlyName -like '*SD-WAN*'" : "$false";
        // In legacy mode, ROOT\NET entries must match a listed name exactly, and the SD-WAN
        // substring match is skipped.
        var rootNetFilter = includeSdwanWildcard
            ? "$friendlyName -like '*SD-WAN*' -or $deviceDesc -like '*SD-WAN*'"
            : "$adapterNames -contains $friendlyName -or $adapterNames -contains $deviceDesc";
        // Add-SdwanDeviceId skips blank and repeated IDs, so each device reaches the final
        // disable/remove loop only once.
        var script =
            $$"""
            $ErrorActionPreference = 'Continue'
            [Console]::OutputEncoding = [System.Text.Encoding]::UTF8
            $adapterNames = @({{names}})
            $deviceIds = New-Object System.Collections.Generic.List[string]

            function Add-SdwanDeviceId([string]$deviceId) {
                if (-not [string]::IsNullOrWhiteSpace($deviceId) -and -not $deviceIds.Contains($deviceId)) {
                    $deviceIds.Add($deviceId) | Out-Null
                }
            }

            foreach ($name in $adapterNames) {
                Get-NetIPAddress -InterfaceAlias $name -ErrorAction SilentlyContinue |
                    Remove-NetIPAddress -Confirm:$false -ErrorAction SilentlyContinue

                Get-NetAdapter -IncludeHidden -Name $name -ErrorAction SilentlyContinue |
                    ForEach-Object {
                        $adapter = $_
                        Disable-NetAdapter -Name $adapter.Name -Confirm:$false -ErrorAction SilentlyContinue
                        if (-not [string]::IsNullOrWhiteSpace($adapter.PnPDeviceID)) {
                            & pnputil.exe /remove-device $adapter.PnPDeviceID /force | Out-Null
                            Add-SdwanDeviceId $adapter.PnPDeviceID
                        }
                    }

                Get-CimInstance Win32_NetworkAdapter -ErrorAction SilentlyContinue |
                    Where-Object {
                        $_.NetConnectionID -eq $name -or
                        $_.Name -eq $name -or
                        $_.PNPDeviceID -like "*$name*"
                    } |
                    ForEach-Object {
                        Add-SdwanDeviceId $_.PNPDeviceID
                    }
            }

            Get-PnpDevice -Class Net -ErrorAction SilentlyContinue |
                Where-Object {
                    $adapterNames -contains $_.FriendlyName -or
                    {{pnpFilter}}
                } |
                ForEach-Object {
                    Add-SdwanDeviceId $_.InstanceId
                }

            $rootNetPath = 'HKLM:\SYSTEM\CurrentControlSet\Enum\ROOT\NET'
            if (Test-Path $rootNetPath) {
                Get-ChildItem $rootNetPath -ErrorAction SilentlyContinue | ForEach-Object {
                    $properties = Get-ItemProperty -LiteralPath $_.PSPath -ErrorAction SilentlyContinue
                    $friendlyName = [string]$properties.FriendlyName
                    $deviceDesc = [string]$properties.DeviceDesc
                    if ({{rootNetFilter}}) {
                        Add-SdwanDeviceId "ROOT\NET\$($_.PSChildName)"
                    }
                }
            }

            foreach ($deviceId in $deviceIds) {
                Disable-PnpDevice -InstanceId $deviceId -Confirm:$false -ErrorAction SilentlyContinue
                & pnputil.exe /remove-device $deviceId /force | Out-Null
            }
            exit 0
            """;

        // $ErrorActionPreference Continue plus exit 0 means partial cleanup is reported as
        // success, and ignoreFailure also tolerates PowerShell start-up failures.
        return PowerShell(script, ignoreFailure: true);
    }

    public static CommandSpec BuildRegistryCleanupCommand(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Deletes both service keys, the machine and user SD-WAN keys, and one value under the
        // per-user Run key. exit 0 hides any reg.exe failures for keys that are already gone.
        var script =
            $$"""
            $ErrorActionPreference = 'Continue'
            reg.exe delete "HKLM\SYSTEM\CurrentControlSet\Services\{{options.AgentServiceName}}" /f | Out-Null
            reg.exe delete "HKLM\SYSTEM\CurrentControlSet\Services\{{options.ControllerServiceName}}" /f | Out-Null
            reg.exe delete "HKLM\SOFTWARE\SD-WAN" /f | Out-Null
            reg.exe delete "HKCU\SOFTWARE\SD-WAN" /f | Out-Null
            reg.exe delete "HKCU\Software\Microsoft\Windows\CurrentVersion\Run" /v "SD-WAN 控制台" /f | Out-Null
            exit 0
            """;

        return PowerShell(script, ignoreFailure: true);
    }

    public static CommandSpec BuildShortcutCleanupCommand(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Each path is a single-quoted literal escaped by EscapePowerShellLiteral. Remove-Item
        // with SilentlyContinue makes missing shortcuts harmless.
        var script =
            $$"""
            $ErrorActionPreference = 'Continue'
            $paths = @(
                '{{EscapePowerShellLiteral(options.DesktopShortcutPath)}}',
                '{{EscapePowerShellLiteral(options.StartupShortcutPath)}}',
                '{{EscapePowerShellLiteral(options.DesktopUninstallShortcutPath)}}'
            )
            foreach ($path in $paths) {
                Remove-Item -LiteralPath $path -Force -ErrorAction SilentlyContinue
            }
            exit 0
            """;

        return PowerShell(script, ignoreFailure: true);
    }

    public static CommandSpec BuildInstallDirectoryCleanupCommand(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Waits 2 seconds, then makes up to 10 attempts one second apart, so the script gives up
        // after roughly 12 seconds or more. It exits 0 as soon as the directory is gone, and also
        // after the last attempt even if it still exists. Errors inside the try are swallowed.
        var script =
            $$"""
            Start-Sleep -Seconds 2
            for ($attempt = 1; $attempt -le 10; $attempt++) {
                try {
                    if (Test-Path -LiteralPath '{{EscapePowerShellLiteral(options.InstallDirectory)}}') {
                        Remove-Item -LiteralPath '{{EscapePowerShellLiteral(options.InstallDirectory)}}' -Recurse -Force -ErrorAction Stop
                    }

                    if (-not (Test-Path -LiteralPath '{{EscapePowerShellLiteral(options.InstallDirectory)}}')) {
                        exit 0
                    }
                }
                catch {
                }

                Start-Sleep -Seconds 1
            }
            exit 0
            """;

        // Built directly rather than through PowerShell() so it can hide the window and set
        // RequiresElevation to false.
        return new CommandSpec(
            "powershell.exe",
            "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -Command " + Quote(script),
            IgnoreFailure: true,
            RequiresElevation: false);
    }

    public static CommandSpec BuildStartTrayCommand(InstallationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Launches the tray executable with no arguments and without requesting elevation.
        return new CommandSpec(options.TrayExePath, string.Empty, RequiresElevation: false);
    }

    /// <summary>
    /// -Command receives the whole script as one quoted argument built by Quote.
    /// </summary>
    private static CommandSpec PowerShell(string script, bool ignoreFailure = false)
    {
        return new CommandSpec(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command " + Quote(script),
            IgnoreFailure: ignoreFailure);
    }

    /// <summary>
    /// Thin wrapper around sc.exe; callers pass sc's own "key= value" syntax in arguments.
    /// </summary>
    private static CommandSpec Sc(string arguments, bool ignoreFailure = false)
    {
        return new CommandSpec("sc.exe", arguments, IgnoreFailure: ignoreFailure);
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes embedded double quotes; other
    /// characters are left unchanged. For example, a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Example: C:\A B\x.exe becomes "C:\A B\x.exe", and the outer Quote turns that into "\"C:\A
    /// B\x.exe\"", so the inner quotes survive into the value sc.exe stores.
    /// </summary>
    private static string QuoteNested(string value)
    {
        return Quote(Quote(value));
    }

    /// <summary>
    /// Doubles single quotes for use inside single-quoted PowerShell strings. For example, O'Brien
    /// becomes O''Brien.
    /// </summary>
    private static string EscapePowerShellLiteral(string value)
    {
        return value.Replace("'", "''");
    }
}
