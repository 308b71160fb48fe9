/*
 * Creates a new, uniquely named folder under the system temp path so that tests never share files.
 */
namespace Sdwan.Tests;

internal static class TempFolder
{
    public static string Create()
    {
        var path = Path.Combine(Path.GetTempPath(), "sdwan-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
