using System.Text.Json;

namespace Sdwan.Tray;

internal sealed class TrayOptions
{
    public string ControllerBaseUrl { get; set; } = "http://203.0.113.10:5088";

    public static TrayOptions Load(string baseDirectory, string[] args)
    {
        TrayOptions options = new();
        string configPath = Path.Combine(baseDirectory, "sdwan-tray.json");
        if (File.Exists(configPath))
        {
            TrayOptions? fromFile = JsonSerializer.Deserialize<TrayOptions>(File.ReadAllText(configPath), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (fromFile is not null)
            {
                options = fromFile;
            }
        }

        foreach (string arg in args)
        {
            if (arg.StartsWith("--controller=", StringComparison.OrdinalIgnoreCase))
            {
                options.ControllerBaseUrl = arg["--controller=".Length..];
            }
        }

        if (string.IsNullOrWhiteSpace(options.ControllerBaseUrl))
        {
            options.ControllerBaseUrl = "http://203.0.113.10:5088";
        }

        return options;
    }
}
