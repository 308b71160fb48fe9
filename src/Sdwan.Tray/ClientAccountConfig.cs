/*
 * Reads and edits the account kept in the SdwanAgent section of sdwan-agent.json in a given base
 * directory. A missing, unreadable or malformed file reads as an empty object, so Load then
 * returns the fallback controller URL and empty credentials. SaveAccount and ClearAccount read the
 * whole file, change only their own keys in that section and write it back indented, so other keys
 * and sections are kept.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sdwan.Tray;

public sealed record ClientAccountSnapshot(string ControllerBaseUrl, string Username, string ApiKey)
{
    /// <summary>
    /// True only when both values contain non-whitespace text; a username alone does not count.
    /// </summary>
    public bool HasSavedCredentials => !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(ApiKey);
}

/// <summary>
/// 读取安装器写入、托盘登录后补充的 sdwan-agent.json 中的账号（SdwanAgent 节）。
/// </summary>
public static class ClientAccountConfigReader
{
    public const string FileName = "sdwan-agent.json";
    public const string SectionName = "SdwanAgent";

    public static ClientAccountSnapshot Load(string baseDirectory, string defaultControllerBaseUrl)
    {
        // A missing section, or a section that is not an object, gives null, which ReadText treats
        // as having no keys.
        JsonObject? agent = ReadFile(baseDirectory)[SectionName] as JsonObject;
        string controllerBaseUrl = ReadText(agent, "ControllerBaseUrl");
        return new ClientAccountSnapshot(
            string.IsNullOrWhiteSpace(controllerBaseUrl) ? defaultControllerBaseUrl : controllerBaseUrl,
            ReadText(agent, "Username"),
            ReadText(agent, "ApiKey"));
    }

    internal static JsonObject ReadFile(string baseDirectory)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(baseDirectory, FileName))) as JsonObject ?? new JsonObject();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new JsonObject();
        }
    }

    private static string ReadText(JsonObject? section, string key)
    {
        // Only JSON strings count: a number or an object under the key gives an empty string.
        return section?[key] is JsonValue value && value.TryGetValue(out string? text) ? text : string.Empty;
    }
}

public static class ClientAccountConfigUpdater
{
    public static void SaveAccount(string baseDirectory, string controllerBaseUrl, string username, string apiKey)
    {
        JsonObject root = ClientAccountConfigReader.ReadFile(baseDirectory);
        // Creates the section when it is absent, and replaces it when it is not an object.
        if (root[ClientAccountConfigReader.SectionName] is not JsonObject agent)
        {
            agent = new JsonObject();
            root[ClientAccountConfigReader.SectionName] = agent;
        }

        agent["ControllerBaseUrl"] = controllerBaseUrl;
        agent["Username"] = username;
        agent["ApiKey"] = apiKey;
        Write(baseDirectory, root);
    }

    public static void ClearAccount(string baseDirectory)
    {
        JsonObject root = ClientAccountConfigReader.ReadFile(baseDirectory);
        // With no section there is nothing to clear, so the file is not rewritten.
        if (root[ClientAccountConfigReader.SectionName] is JsonObject agent)
        {
            agent.Remove("Username");
            agent.Remove("ApiKey");
            Write(baseDirectory, root);
        }
    }

    private static void Write(string baseDirectory, JsonObject root)
    {
        File.WriteAllText(Path.Combine(baseDirectory, ClientAccountConfigReader.FileName), root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
