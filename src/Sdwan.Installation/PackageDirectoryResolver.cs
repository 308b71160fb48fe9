/*
 * Resolves the package directory as the folder that holds the executable, or uses the given base
 * directory when there is no path or parent folder.
 */
namespace Sdwan.Installation;

public static class PackageDirectoryResolver
{
    public static string Resolve(string? executablePath, string fallbackBaseDirectory)
    {
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            var executableDirectory = Path.GetDirectoryName(executablePath);
            if (!string.IsNullOrWhiteSpace(executableDirectory))
            {
                return Path.GetFullPath(executableDirectory);
            }
        }

        if (string.IsNullOrWhiteSpace(fallbackBaseDirectory))
        {
            throw new ArgumentException("安装目录不能为空。", nameof(fallbackBaseDirectory));
        }

        // Trailing separators are trimmed first, so a base such as C:\pkg\ yields C:\pkg.
        return Path.GetFullPath(fallbackBaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }
}
