namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>Signs the session out, keeping or removing the stored credentials, and shows the error.</summary>
public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);

/// <summary>Returns true when the session switched back to the selected profile.</summary>
public delegate bool RefreshSelectedProfileDelegate();
