/*
 * Checks whether the process runs as an administrator, and builds a start request that relaunches
 * an executable through the shell's runas verb so Windows asks for elevation. Arguments are joined
 * into one command line. Each argument is quoted only when it is empty or holds whitespace or a
 * double quote, with backslashes and quotes escaped so standard Windows argument parsing gets back
 * the original strings.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text;

namespace Sdwan.Installation;

public static class InstallerElevation
{
    /// <summary>
    /// This is the Win32 cancelled code, which is reported when the user declines the elevation
    /// prompt.
    /// </summary>
    public const int UserCancelledElevationErrorCode = 1223;

    public const string ElevationCancelledMessage = "安装需要管理员权限。刚才的 Windows 管理员授权未被允许，安装未执行；请重新运行安装器，看到管理员授权提示时点击“是”。";

    public static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static ProcessStartInfo BuildElevatedStartInfo(
        string executablePath,
        IReadOnlyList<string> arguments,
        string workingDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);

        // Verb only takes effect when UseShellExecute is true.
        return new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = BuildCommandLineArguments(arguments),
            WorkingDirectory = workingDirectory,
            UseShellExecute = true,
            Verb = "runas"
        };
    }

    public static string BuildCommandLineArguments(IEnumerable<string> arguments)
    {
        return string.Join(" ", arguments.Select(QuoteArgument));
    }

    private static string QuoteArgument(string argument)
    {
        if (argument.Length == 0)
        {
            return "\"\"";
        }

        if (!argument.Any(char.IsWhiteSpace) && !argument.Contains('"'))
        {
            return argument;
        }

        var builder = new StringBuilder();
        builder.Append('"');
        var pendingBackslashes = 0;
        foreach (var character in argument)
        {
            if (character == '\\')
            {
                pendingBackslashes++;
                continue;
            }

            if (character == '"')
            {
                // Backslashes before a quote are doubled, plus one more to escape the quote: one
                // pending backslash becomes three, followed by the quote.
                builder.Append('\\', (pendingBackslashes * 2) + 1);
                builder.Append('"');
                pendingBackslashes = 0;
                continue;
            }

            builder.Append('\\', pendingBackslashes);
            pendingBackslashes = 0;
            builder.Append(character);
        }

        // Trailing backslashes are doubled so they don't escape the closing quote: C:\My Dir\
        // becomes "C:\My Dir\\".
        builder.Append('\\', pendingBackslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }
}
