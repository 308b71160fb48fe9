/*
 * Checks an agent registration request and gathers every problem into one result instead of
 * stopping at the first. Required text fields are checked for blank values, Capabilities must be
 * present, and there must be at least one link, each of which gets its own numeric range checks. A
 * valid request returns the shared Success instance, and any failure returns the full list of
 * messages.
 */
namespace Sdwan.Shared.Protocol;

public sealed record ProtocolValidationResult(bool IsValid, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// One shared valid result with an empty error array, so passing requests allocate nothing new.
    /// </summary>
    public static ProtocolValidationResult Success { get; } = new(true, Array.Empty<string>());
}

public static class ProtocolGuard
{
    public static ProtocolValidationResult Validate(AgentRegistrationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var errors = new List<string>();
        RequireText(request.NodeName, nameof(request.NodeName), errors);
        RequireText(request.AgentVersion, nameof(request.AgentVersion), errors);
        RequireText(request.PublicKey, nameof(request.PublicKey), errors);
        RequireText(request.ManagementAddress, nameof(request.ManagementAddress), errors);

        if (request.Capabilities is null)
        {
            errors.Add("Capabilities is required.");
        }

        // A null or empty list adds one message and skips the per-link checks entirely.
        if (request.Links is null || request.Links.Count == 0)
        {
            errors.Add("Links must contain at least one underlay link sample.");
        }
        else
        {
            foreach (var link in request.Links)
            {
                ValidateLink(link, errors);
            }
        }

        return errors.Count == 0 ? ProtocolValidationResult.Success : new ProtocolValidationResult(false, errors);
    }

    private static void ValidateLink(UnderlayLinkSample link, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(link.Name))
        {
            errors.Add("Link Name is required.");
        }

        if (link.LatencyMs < 0)
        {
            errors.Add("LatencyMs must be greater than or equal to 0.");
        }

        if (link.JitterMs < 0)
        {
            errors.Add("JitterMs must be greater than or equal to 0.");
        }

        // Both bounds are inclusive: 0 and 100 pass, while -1 or 100.5 fail.
        if (link.PacketLossPercent is < 0 or > 100)
        {
            errors.Add("PacketLossPercent must be between 0 and 100.");
        }

        // This relational pattern only matches a present negative value, so a missing bandwidth
        // passes.
        if (link.BandwidthMbps is < 0)
        {
            errors.Add("BandwidthMbps must be greater than or equal to 0 when provided.");
        }
    }

    private static void RequireText(string value, string name, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            errors.Add($"{name} is required.");
        }
    }
}
