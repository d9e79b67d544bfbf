namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>Signs the session out, keeping or removing the stored credentials, and shows the error.</summary>
public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);

/// <summary>Returns true when the session switched back to the selected profile.</summary>
public delegate bool RefreshSelectedProfileDelegate();

public delegate void FinishProfileSwitchDelegate();

public delegate void SuspendOrResumeDelegate();

public delegate void CleanUpStateDelegate();

public delegate void SendCurrentStateDelegate();

public delegate void SendStoredSettingsDelegate(string secureStorageBlob);

public delegate void ShutdownDelegate();

public delegate void ReadyDelegate();

/// <summary>A sign-in link for the browser, for one UI instance or, without one, for the first UI.</summary>
public delegate void SamlLinkDelegate(string url, Guid? instance);

public delegate void WeblinkActivatedDelegate(string url);
