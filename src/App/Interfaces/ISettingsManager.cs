/*
 * Contract for stored client settings, plus default logic for the managed app configuration, a
 * JSON object of string keys and values. ProcessManagedAppConfig parses that object, derives the
 * Safari and default-profile settings from its ag_ keys, clears the controller URL and stores the
 * raw text. ManagedAppConfigDeviceClaims later turns the remaining non-ag_ keys into device
 * claims. Confirmed messages of the day are kept as one JSON map from collective to message.
 * Default property bodies return fixed values and ignore writes, so these steps keep data only
 * when an implementation supplies its own properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    /// <summary>
    /// These are key names inside the managed app config; their ag_ prefix also keeps them out of
    /// the device claims.
    /// </summary>
    public static string ManagedAppConfigMainKey = "ag_config";
    public static string ManagedAppConfigControllerUrl = "ag_url";
    public static string ManagedAppConfigUseSafariForAuthentication = "ag_use_safari_for_external_authentication";
    
    [JsonPropertyName("TimeoutSettings")]
    TimeoutSettings TimeoutSettings { get; }
    
    [JsonPropertyName("ControllerUrl")]
    Uri ControllerUrl { get; set; }
    
    [JsonPropertyName("ScriptsPath")]
    string ScriptsPath { get; }
    
    [JsonPropertyName("AutoStart")]
    bool AutoStart { get; set; }
    
    [JsonPropertyName("AutoSaml")]
    bool AutoSaml { get; set; }
    
    
    [JsonPropertyName("HasPendingVersionUpdate")]
    bool HasPendingVersionUpdate { get; set; }
    
    [JsonPropertyName("HasUserApproval")]
    bool HasUserApproval { get; set; }
    
    [JsonPropertyName("Profile")]
    string Profile { get; set; }
    
    void Wipe();
    
    [JsonPropertyName("ProfilesControlledByAdminCollectives")]
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    [JsonPropertyName("IsWeb")]
    public bool IsWeb => false;

    [JsonPropertyName("IsService")]
    public bool IsService => false;


    [JsonPropertyName("DefaultRememberMe")]
    public bool DefaultRememberMe => false;


    [JsonPropertyName("DefaultProfiles")]
    public List<string> DefaultProfiles { get => null; set { } }

    public bool UseSafariForAuthentication { get => false; set { } }
    
    [JsonPropertyName("PinCaching")]
    public bool PinCaching { get => false; set { } }

    public bool AreScriptsDisabled => false;
    public string PreferredAuthenticationCertificateName => null;

    [JsonPropertyName("ManagedAppConfig")]
    public string ManagedAppConfig { get => null; set { } }

    [JsonPropertyName("UiControllerSettings")]
    public UiControllerSettingsContract UiControllerSettings { get => null; set { } }

    public bool NoIntroMessage { get => false; set { } }
    public bool ProtectionProfileMode => false;

    public string ConfirmedMessageOfTheDay { get => null; set { } }

    public Dictionary<string, object> ManagedAppConfigDeviceClaims()
    {
        // Example: a stored config {"ag_url":"x","dept":"sales"} yields {dept: sales}. The prefix
        // test is culture-invariant and case-sensitive, so a key like AG_x is kept. Only
        // FormatException is caught, and a parse failure returns an empty dictionary.
        var deviceClaims = new Dictionary<string, object>();
        var managedAppConfig = ManagedAppConfig;
        if (!string.IsNullOrEmpty(managedAppConfig))
        {
            try
            {
                var claims = Serializer.ToObject<Dictionary<string, string>>(managedAppConfig);

                foreach (var key in claims.Keys.Where(key => !key.StartsWith("ag_", StringComparison.InvariantCulture)))
                {
                    deviceClaims.Add(key, claims[key]);
                }
            }
            catch (FormatException exception)
            {
                Log.Error($"Error while loading managed app config: {exception}");
            }
        }
        return deviceClaims;
    }

    public void ProcessManagedAppConfig(string provisionedConfig, bool enforced = false)
    {
        try
        {
            if (string.IsNullOrEmpty(provisionedConfig))
            {
                Log.Info("No managed app config found.");
                return;
            }
            Log.Info("Found managed app config.");
            // Unless enforced, a config identical to the stored one is skipped. With the default
            // ManagedAppConfig of null, this never matches a non-empty config.
            if (!enforced && provisionedConfig == ManagedAppConfig)
            {
                return;
            }

            var config = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
            Log.Info("App config keys: " + string.Join(", ", config.Keys));

            // True only for a present value equal to "true" in any letter case; a missing key
            // resets it to false.
            UseSafariForAuthentication = config.TryGetValue(ManagedAppConfigUseSafariForAuthentication, out var useSafariForAuthentication) && !string.IsNullOrEmpty(useSafariForAuthentication) && useSafariForAuthentication.Equals("true", StringComparison.OrdinalIgnoreCase);

            if (config.TryGetValue(ManagedAppConfigControllerUrl, out var controllerUrl) && !string.IsNullOrEmpty(controllerUrl))
            {
                // Semicolons separate several profile links, so "a;b" becomes [a, b]. Without this
                // key, DefaultProfiles keeps its earlier value.
                DefaultProfiles = controllerUrl.Split(";").ToList();
                Log.Info("Found managed profile links: " + string.Join(", ", DefaultProfiles.Select(LogPackageHandler.TruncateProfileLink)));
            }

            // The raw config is stored last, so if any step above throws, the old value remains
            // and the same config is processed again on the next call.
            ControllerUrl = null;
            ManagedAppConfig = provisionedConfig;
        }
        catch (Exception ex)
        {
            Log.Error($"Invalid managed app config: {ex}");
        }
    }

    /// <summary>
    /// Parses the JSON map or starts an empty one, sets key to value, and returns the re-serialized
    /// map. Example: {"c1":"hi"} with key c2 and value yo gives {"c1":"hi","c2":"yo"}; an existing
    /// key is overwritten.
    /// </summary>
    public string AddOrUpdateSetting(string currentJson, string key, string value)
    {
        var keyValues = currentJson != null ? Serializer.ToObject<Dictionary<string, string>>(currentJson) : null;
        keyValues ??= new Dictionary<string, string>();

        if (keyValues.ContainsKey(key))
        {
            keyValues[key] = value;
        }
        else
        {
            keyValues.TryAdd(key, value);
        }

        return Serializer.ToJson(keyValues);
    }

    public void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message)
    {
        ConfirmedMessageOfTheDay = AddOrUpdateSetting(ConfirmedMessageOfTheDay, collective, message);
    }

    public bool IsConfirmedMessageOfTheDay(string collective, string message)
    {
        var currentValue = ConfirmedMessageOfTheDay;
        var keyValues = currentValue != null ? Serializer.ToObject<Dictionary<string, string>>(currentValue) : null;
        // Needs both the collective entry and an exact, case-sensitive match of the message; with
        // no stored map the result is false.
        return keyValues?.TryGetValue(collective, out var value) == true && message == value;
    }
}
