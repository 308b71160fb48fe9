namespace Sdwan.Shared.RemoteDesktop;

public static class RemoteDesktopOptimizationProfile
{
    /// <summary>
    /// Each setting has the form name:type:value, where i is an integer and s a string, with 16-bit
    /// color, a fixed 1280x720 desktop and autodetection turned off. Line endings come from
    /// Environment.NewLine on the machine running this code, and the text ends with one trailing
    /// newline.
    /// </summary>
    public static string BuildWindowsRdpFileContent(string targetAddress, int port)
    {
        var endpoint = BuildEndpoint(targetAddress, port);
        return string.Join(Environment.NewLine,
        [
            $"full address:s:{endpoint}",
            "compression:i:1",
            "session bpp:i:16",
            "connection type:i:1",
            "networkautodetect:i:0",
            "bandwidthautodetect:i:0",
            "disable wallpaper:i:1",
            "disable full window drag:i:1",
            "disable menu anims:i:1",
            "disable themes:i:1",
            "bitmapcachepersistenable:i:1",
            "audiomode:i:2",
            "videoplaybackmode:i:0",
            "desktopwidth:i:1280",
            "desktopheight:i:720",
            "smart sizing:i:1",
            "use multimon:i:0",
        ]) + Environment.NewLine;
    }

    /// <summary>
    /// The result is a single space-separated string, not an argument array, so the caller must
    /// split or pass it through a shell.
    /// </summary>
    public static string BuildLinuxFreeRdpArguments(string targetAddress, int port)
    {
        var endpoint = BuildEndpoint(targetAddress, port);
        return string.Join(' ',
        [
            $"/v:{endpoint}",
            "/network:modem",
            "/bpp:16",
            "+compression",
            "+bitmap-cache",
            "-wallpaper",
            "-themes",
            "-aero",
            "-fonts",
            "/audio-mode:2",
        ]);
    }

    /// <summary>
    /// The spaces in the setting names are written as %20, while the endpoint is inserted as given
    /// after validation.
    /// </summary>
    public static string BuildMacRdpUrl(string targetAddress, int port)
    {
        var endpoint = BuildEndpoint(targetAddress, port);
        return $"rdp://full%20address=s:{endpoint}&compression=i:1&session%20bpp=i:16&audiomode=i:2";
    }

    private static string BuildEndpoint(string targetAddress, int port)
    {
        // Rejects null, empty and all-whitespace addresses alike.
        if (string.IsNullOrWhiteSpace(targetAddress))
        {
            throw new ArgumentException("Target address cannot be empty.", nameof(targetAddress));
        }

        // Port 0, negative ports and anything above 65535 fail, so 1 and 65535 are the inclusive
        // bounds.
        if (port is <= 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535.");
        }

        return $"{targetAddress.Trim()}:{port}";
    }
}
