using System.Security.Cryptography;
using System.Text;
using System.Web;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A collective to sign in to, from a profile link:
/// https://controller[:port]/?provider=NAME&amp;fingerprint=CA-SHA256[&amp;group=GROUP&amp;weight=N].
/// The members of a group stand in for each other; weight 0 marks the fallback member.
/// </summary>
public class Profile
{
    public string ExtractedId { get; init; }
    public string Link { get; init; }
    public string Name { get; init; }
    public ControllerUrl ControllerUrl { get; init; }
    public string ProviderName { get; init; }
    public string CaFingerprint { get; init; }
    public ProfileGrouping Grouping { get; init; }

    /// <summary>Known once the controller named the provider's kind; kept with the stored profile.</summary>
    public IdentityProvider IdentityProvider { get; set; }

    /// <summary>Throws FormatException for a link that names no controller, provider or fingerprint.</summary>
    public static Profile FromLink(string link)
    {
        if (!Uri.TryCreate(link?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new FormatException("A profile link is an https URL of the controller.");
        }
        var query = HttpUtility.ParseQueryString(uri.Query);
        var provider = query["provider"];
        var fingerprint = query["fingerprint"];
        if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(fingerprint))
        {
            throw new FormatException("A profile link names the identity provider and the CA fingerprint.");
        }
        var controller = new Uri(uri.GetLeftPart(UriPartial.Authority));
        return new Profile
        {
            ExtractedId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{controller}|{provider}")))[..16],
            Link = uri.ToString(),
            Name = $"{provider}@{controller.Authority}",
            ControllerUrl = new ControllerUrl(controller),
            ProviderName = provider,
            CaFingerprint = fingerprint.ToLowerInvariant(),
            Grouping = string.IsNullOrEmpty(query["group"]) ? null
                : new ProfileGrouping(query["group"], int.TryParse(query["weight"], out var weight) ? weight : 0)
        };
    }

    public string ToLogString() => $"profile '{Name}' ({ExtractedId}{(Grouping == null ? "" : $", group {Grouping.Name}, weight {Grouping.Weight}")})";
}

public record ProfileGrouping(string Name, int Weight);

/// <summary>The collective that pushed a profile configuration: its CA and its controller.</summary>
public class ConfiguringCollectiveIdentifier(string caSha256Lower, string controllerHost)
{
    public string CaSha256Lower { get; } = caSha256Lower;
    public string ControllerHost { get; } = controllerHost;

    public override string ToString() => $"{ControllerHost}#{CaSha256Lower}";
}
