/*
 * Tests for the shared configuration and remote-desktop helpers. They build RDP connection
 * settings for Windows, FreeRDP and macOS from an address and port, and resolve the ordered list
 * of candidate configuration file paths. They also pass network repair requests and results
 * through a folder. Each repair test uses its own new folder from TempFolder, so files written by
 * one test never reach another. The store is exercised in the order write request, read, write
 * result, read, delete, and reading a file that is missing or malformed gives null.
 */
using Sdwan.Shared.Configuration;
using Sdwan.Shared.RemoteDesktop;

namespace Sdwan.Tests;

public class SharedConfigurationTests
{
    [Fact]
    public void Remote_desktop_settings_carry_the_trimmed_endpoint()
    {
        // The address is passed with spaces around it and must appear trimmed in the file content.
        // Every line, including the last, ends with the platform newline.
        var rdp = RemoteDesktopOptimizationProfile.BuildWindowsRdpFileContent(" 10.66.0.2 ", 3389);
        Assert.StartsWith("full address:s:10.66.0.2:3389" + Environment.NewLine, rdp);
        Assert.EndsWith("use multimon:i:0" + Environment.NewLine, rdp);

        // The FreeRDP arguments start with the /v endpoint and continue with low-bandwidth choices
        // such as the modem network profile and 16-bit color.
        Assert.StartsWith("/v:10.66.0.2:3390 /network:modem /bpp:16", RemoteDesktopOptimizationProfile.BuildLinuxFreeRdpArguments("10.66.0.2", 3390));
        Assert.Equal("rdp://full%20address=s:10.66.0.2:1&compression=i:1&session%20bpp=i:16&audiomode=i:2", RemoteDesktopOptimizationProfile.BuildMacRdpUrl("10.66.0.2", 1));
    }

    [Fact]
    public void Remote_desktop_settings_refuse_a_blank_address_or_bad_port()
    {
        Assert.Throws<ArgumentException>(() => RemoteDesktopOptimizationProfile.BuildMacRdpUrl(" ", 3389));
        // Ports 0 and 65536 lie just outside the 1 to 65535 range. Port 1 in the macOS URL above
        // shows that the lower bound itself is accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => RemoteDesktopOptimizationProfile.BuildWindowsRdpFileContent("10.66.0.2", 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => RemoteDesktopOptimizationProfile.BuildLinuxFreeRdpArguments("10.66.0.2", 65536));
    }

    [Fact]
    public void Configuration_candidates_come_in_order_without_blanks_or_duplicates()
    {
        var root = Path.Combine(Path.GetTempPath(), "sdwan-root");
        var app = Path.Combine(Path.GetTempPath(), "sdwan-app");

        // The blank current directory is dropped. The process path and the app base name the same
        // folder, so that folder appears once and ahead of the content root, which leaves exactly
        // two candidates.
        var paths = ExternalConfigurationFileResolver.GetCandidatePaths(
            "sdwan-agent.json",
            contentRootPath: root,
            currentDirectory: " ",
            processPath: Path.Combine(app, "Sdwan.Agent.exe"),
            appBaseDirectory: app);

        Assert.Equal([Path.Combine(app, "sdwan-agent.json"), Path.Combine(root, "sdwan-agent.json")], paths);
        Assert.Throws<ArgumentException>(() => ExternalConfigurationFileResolver.GetCandidatePaths(""));
    }

    [Fact]
    public void Repair_request_and_result_round_trip_through_the_folder()
    {
        var folder = TempFolder.Create();

        // WriteRequest returns the record it stored, with the virtual IP trimmed. Reading the file
        // back must give an equal record, and the file uses camelCase JSON names such as
        // requestId.
        var request = ClientNetworkRepairRequestStore.WriteRequest(folder, ClientNetworkRepairCommand.BindVirtualIp, " 10.66.0.2 ", 3389);
        Assert.Equal(request, ClientNetworkRepairRequestStore.ReadRequest(folder));
        Assert.Contains("\"requestId\"", File.ReadAllText(ClientNetworkRepairRequestStore.GetRequestPath(folder)));
        Assert.Equal("10.66.0.2", request.VirtualIp);

        var result = new ClientNetworkRepairResult(request.RequestId, true, "done", "", DateTimeOffset.Now);
        ClientNetworkRepairRequestStore.WriteResult(folder, result);
        Assert.Equal(result, ClientNetworkRepairRequestStore.ReadResult(folder));

        // After both files are deleted, the reads return null instead of throwing.
        ClientNetworkRepairRequestStore.DeleteRequest(folder);
        ClientNetworkRepairRequestStore.DeleteResult(folder);
        Assert.Null(ClientNetworkRepairRequestStore.ReadRequest(folder));
        Assert.Null(ClientNetworkRepairRequestStore.ReadResult(folder));
    }

    [Fact]
    public void Repair_store_reads_a_malformed_file_as_null_and_a_new_request_clears_the_old_result()
    {
        var folder = TempFolder.Create();
        File.WriteAllText(ClientNetworkRepairRequestStore.GetResultPath(folder), "{ not json");
        Assert.Null(ClientNetworkRepairRequestStore.ReadResult(folder));

        // Writing a new request removes any earlier result file, so an old answer can't be read as
        // the reply to this request.
        ClientNetworkRepairRequestStore.WriteRequest(folder, ClientNetworkRepairCommand.RepairWireGuard, "");
        Assert.False(File.Exists(ClientNetworkRepairRequestStore.GetResultPath(folder)));
    }
}
