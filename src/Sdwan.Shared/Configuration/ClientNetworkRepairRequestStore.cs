/*
 * Passes one network repair request and its outcome between processes through two JSON files in a
 * shared directory. WriteRequest clears any old result and writes a new request with a fresh id. A
 * consumer can read that request with ReadRequest and answer it with WriteResult, and RequestId
 * lets the result be matched to its request. Reads return null when a file is missing or cannot be
 * parsed, and deletes ignore errors.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Sdwan.Shared.Configuration;

/// <summary>
/// LocalPort is 0 when the caller supplies none.
/// </summary>
public sealed record ClientNetworkRepairRequest(
    string RequestId,
    ClientNetworkRepairCommand Command,
    string VirtualIp,
    DateTimeOffset RequestedAt,
    int LocalPort = 0);

public sealed record ClientNetworkRepairResult(
    string RequestId,
    bool Success,
    string Message,
    string Detail,
    DateTimeOffset CompletedAt);

public static class ClientNetworkRepairRequestStore
{
    public const string RequestFileName = "sdwan-network-repair.request.json";
    public const string ResultFileName = "sdwan-network-repair.result.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true
    };

    /// <summary>
    /// The old result is deleted before the new request is written, so a result file left over from
    /// an earlier request is not read as the answer to this one.
    /// </summary>
    public static ClientNetworkRepairRequest WriteRequest(string baseDirectory, ClientNetworkRepairCommand command, string virtualIp, int localPort = 0)
    {
        // Format "N" gives 32 hex digits with no hyphens. The IP is trimmed, so a null virtualIp
        // throws here before any directory or file is touched.
        var request = new ClientNetworkRepairRequest(Guid.NewGuid().ToString("N"), command, virtualIp.Trim(), DateTimeOffset.Now, localPort);
        Directory.CreateDirectory(ResolveBaseDirectory(baseDirectory));
        DeleteResult(baseDirectory);
        File.WriteAllText(GetRequestPath(baseDirectory), JsonSerializer.Serialize(request, JsonOptions));
        return request;
    }

    public static ClientNetworkRepairRequest? ReadRequest(string baseDirectory)
    {
        return ReadJson<ClientNetworkRepairRequest>(GetRequestPath(baseDirectory));
    }

    public static void DeleteRequest(string baseDirectory)
    {
        DeleteIfExists(GetRequestPath(baseDirectory));
    }

    public static void WriteResult(string baseDirectory, ClientNetworkRepairResult result)
    {
        Directory.CreateDirectory(ResolveBaseDirectory(baseDirectory));
        File.WriteAllText(GetResultPath(baseDirectory), JsonSerializer.Serialize(result, JsonOptions));
    }

    public static ClientNetworkRepairResult? ReadResult(string baseDirectory)
    {
        return ReadJson<ClientNetworkRepairResult>(GetResultPath(baseDirectory));
    }

    public static void DeleteResult(string baseDirectory)
    {
        DeleteIfExists(GetResultPath(baseDirectory));
    }

    public static string GetRequestPath(string baseDirectory)
    {
        return Path.Combine(ResolveBaseDirectory(baseDirectory), RequestFileName);
    }

    public static string GetResultPath(string baseDirectory)
    {
        return Path.Combine(ResolveBaseDirectory(baseDirectory), ResultFileName);
    }

    /// <summary>
    /// Returns null both when the file is absent and when reading or parsing throws, for example on
    /// a half-written or malformed file, so callers cannot tell these cases apart.
    /// </summary>
    private static T? ReadJson<T>(string path)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Any exception from the check or the delete is swallowed, so the file may still exist after
    /// this returns.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A null, empty or whitespace directory falls back to the application's base directory. Every
    /// public path and write method goes through this, so they all agree on the location.
    /// </summary>
    private static string ResolveBaseDirectory(string baseDirectory)
    {
        return string.IsNullOrWhiteSpace(baseDirectory) ? AppContext.BaseDirectory : baseDirectory;
    }
}
