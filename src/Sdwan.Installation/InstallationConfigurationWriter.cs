/*
 * Writes two indented JSON files into the install directory and creates the directory if it is
 * missing. The agent file nests the controller URL and connection mode under SdwanAgent. The tray
 * file holds only a lower-camel controllerBaseUrl.
 */
using System.Text.Json;

namespace Sdwan.Installation;

public static class InstallationConfigurationWriter
{
    public const string AgentConfigFileName = "sdwan-agent.json";

    public const string TrayConfigFileName = "sdwan-tray.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static void WriteClient(InstallationOptions options, InstallationConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(configuration);

        Directory.CreateDirectory(options.InstallDirectory);
        // The property name ControllerBaseUrl comes from the member access, and the mode is
        // written as its enum name, such as "RelayOnly".
        var agent = new { SdwanAgent = new { configuration.ControllerBaseUrl, ConnectionMode = configuration.ConnectionMode.ToString() } };
        var tray = new { controllerBaseUrl = configuration.ControllerBaseUrl };
        File.WriteAllText(Path.Combine(options.InstallDirectory, AgentConfigFileName), JsonSerializer.Serialize(agent, JsonOptions));
        File.WriteAllText(Path.Combine(options.InstallDirectory, TrayConfigFileName), JsonSerializer.Serialize(tray, JsonOptions));
    }
}
