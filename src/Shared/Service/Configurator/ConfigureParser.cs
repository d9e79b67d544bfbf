/*
 * Splits one configurator command line into at most three words, matches the words against list
 * patterns, and applies the command through the configurator manager and setup. The answer is
 * text: "ok", "ok" followed by the certificate store's reply, or "error" with a reason. Format,
 * I/O, cryptography and URI failures become error answers; other exceptions reach the caller.
 */
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;

namespace Shared.Service.Configurator;

/// <summary>
/// A configurator's commands, one per line, answered with `ok` or `error REASON`:
/// `profile LINK`, `credentials USER PASSWORD`, `certificate FILE PASSWORD` (a PKCS#12 file),
/// `certificate-name NAME`, `remove profile|credentials|certificate-name|admin-profiles`,
/// `remove ca HOST`, and `reload`. A command that fails changes nothing.
/// </summary>
public class ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
{
    public string Parse(string line)
    {
        // The limit of three keeps the rest of the line in the last word, so "credentials user
        // pass word" gives the password "pass word". Extra spaces between the first words are
        // dropped.
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words)
            {
                case ["profile", var link]:
                    var profile = Profile.FromLink(link);
                    // If Profile.FromLink throws, nothing has been stored yet; the profile is
                    // stored before the controller URL is set and the configuration reloaded.
                    setup.StoreProfile(profile);
                    configuratorManager.ControllerUrl = new Uri(profile.Link);
                    configuratorManager.ReloadConfiguration();
                    return "ok";
                case ["credentials", var username, var password]:
                    configuratorManager.StoreCredentials(new Credentials(username, password));
                    return "ok";
                case ["certificate", var file, var password]:
                    return "ok " + configuratorManager.StoreAuthenticationCert(file, password);
                case ["certificate-name", var name]:
                    configuratorManager.PreferredAuthenticationCertificateName = name;
                    return "ok";
                // Without a stored controller URL this case does not match, and the command falls
                // through to "error unknown command".
                case ["remove", "profile"] when configuratorManager.ControllerUrl is { } url:
                    setup.RemoveProfile(Profile.FromLink(url.ToString()));
                    configuratorManager.RemoveControllerUrl();
                    configuratorManager.ReloadConfiguration();
                    return "ok";
                case ["remove", "credentials"]:
                    configuratorManager.RemoveCredentials();
                    return "ok";
                case ["remove", "certificate-name"]:
                    configuratorManager.RemoveAuthenticationCertificateName();
                    return "ok";
                case ["remove", "admin-profiles"]:
                    configuratorManager.RemoveProfilesControlledByAdminCollectives();
                    return "ok";
                case ["remove", "ca", var host]:
                    configuratorManager.RemoveCaCert(host);
                    return "ok";
                case ["reload"]:
                    configuratorManager.ReloadConfiguration();
                    return "ok";
                default:
                    return "error unknown command";
            }
        }
        catch (Exception e) when (e is FormatException or IOException or CryptographicException or UriFormatException)
        {
            // The exception's own message becomes the reason after "error ", so the configurator
            // sees why parsing or storing failed.
            return "error " + e.Message;
        }
    }
}
