using System.Net;

namespace Security.Tests.Controller;

/// <summary>Plays the user's browser at the stand-in's sign-in page of its SAML provider.</summary>
public static class Browser
{
    public static async Task SignInAsync(string link, string username, string password)
    {
        using var browser = new HttpClient();
        await browser.GetAsync(await RedirectAsync(link, username, password));
    }

    /// <summary>The identity provider's response, read from where the sign-in page sends the browser.</summary>
    public static async Task<string> AssertionAsync(string signInPage, string username, string password)
    {
        var query = (await RedirectAsync($"{signInPage}?relayState={Uri.EscapeDataString("http://127.0.0.1/")}", username, password)).Query;
        return Uri.UnescapeDataString(query[(query.IndexOf("SAMLResponse=") + "SAMLResponse=".Length)..]);
    }

    public static async Task<Uri> RedirectAsync(string link, string username, string password)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var relayState = Uri.UnescapeDataString(link.Split("relayState=")[1]);
        var signIn = await browser.PostAsync(link.Split('?')[0], new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username, ["password"] = password, ["relayState"] = relayState
        }));
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
        return signIn.Headers.Location;
    }
}
