using Anthropic;

namespace SelraRel.Ai;

/// <summary>
/// Claude se atinge doar prin releul AI al firmei: releul pune cheia, aplicația nu ține niciuna.
/// </summary>
public static class AiRelay
{
    /// <summary>The company's relay; the setting SELRAREL_AI_RELAY overrides it.</summary>
    private const string DefaultRelay = "https://ai-relay.welvavik.example";

    public static string Address
    {
        get
        {
            var fromEnv = Environment.GetEnvironmentVariable("SELRAREL_AI_RELAY");
            return string.IsNullOrWhiteSpace(fromEnv) ? DefaultRelay : fromEnv.Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// A client on the relay. The relay adds the key, so the client sends none of the company's
    /// and never looks for one on this machine.
    /// </summary>
    public static AnthropicClient Create() => new(new Anthropic.Core.ClientOptions
    {
        BaseUrl = Address,
        ApiKey = "releu",
        MaxRetries = 1,
    });
}
