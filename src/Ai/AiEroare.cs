using System.Net;
using System.Net.Http;
using Anthropic.Exceptions;

namespace SelraRel.Ai;

/// <summary>Ce i se spune omului când asistentul nu poate răspunde.</summary>
public static class AiEroare
{
    /// <summary>
    /// A short message for the person. The hint is added only where the request was too large, the
    /// one case where asking differently helps.
    /// </summary>
    public static string Mesaj(Exception ex, string? hint)
    {
        switch (ex)
        {
            case AnthropicApiException api when api.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                return "Releul AI a refuzat cererea. Anunță administratorul.";
            case AnthropicApiException api when api.StatusCode == HttpStatusCode.RequestEntityTooLarge
                                             || (api.StatusCode == HttpStatusCode.BadRequest && api.Message.Contains("too long", StringComparison.OrdinalIgnoreCase)):
                return "Cererea e prea mare pentru Claude." + (hint is null ? "" : " " + hint);
            case AnthropicApiException api when api.StatusCode == HttpStatusCode.TooManyRequests || (int)api.StatusCode is 529 or 503:
                return "Claude e supraîncărcat acum. Mai încearcă peste câteva minute.";
            case TimeoutException or TaskCanceledException:
                return "Răspunsul a întârziat prea mult. Mai încearcă.";
            case AnthropicIOException or HttpRequestException:
                return "Nu am legătură cu releul AI. Verifică rețeaua.";
            default:
                return ex.Message;
        }
    }
}
