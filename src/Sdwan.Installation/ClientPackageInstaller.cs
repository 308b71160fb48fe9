/*
 * Copies every file under a package folder, recursively and with overwrite, into the install
 * directory, keeping each file's relative path. Copying a folder onto itself does nothing.
 */
namespace Sdwan.Installation;

public static class ClientPackageInstaller
{
    public static void CopyToInstallDirectory(string packageDirectory, InstallationOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        ArgumentNullException.ThrowIfNull(options);

        var source = Path.GetFullPath(packageDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var target = options.InstallDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // Source has no trailing separator, so Length + 1 also drops the separator:
            // "C:\pkg\assets\sdwan.ico" under "C:\pkg" becomes "assets\sdwan.ico".
            var destination = Path.Combine(target, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }
}
