/*
 * Builds the tray settings in three layers. It starts from the defaults, replaces them with
 * sdwan-tray.json in the base directory when that file exists, then applies each "--controller="
 * argument in order, so the last one wins. A blank result is reset to the default controller URL.
 */
using System.Text.Json;
using Sdwan.Shared.Configuration;

namespace Sdwan.Tray;

internal sealed class TrayOptions
{
    public string ControllerBaseUrl { get; set; } = DefaultControllerEndpoint.PublicBaseUrl;

    public static TrayOptions Load(string baseDirectory, string[] args)
    {
        TrayOptions options = new();
        string configPath = Path.Combine(baseDirectory, "sdwan-tray.json");
        if (File.Exists(configPath))
        {
            // Web defaults match camel-case property names without regard to case. A JSON null
            // literal keeps the defaults, and malformed JSON throws.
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
            options.ControllerBaseUrl = DefaultControllerEndpoint.PublicBaseUrl;
        }

        return options;
    }
}
