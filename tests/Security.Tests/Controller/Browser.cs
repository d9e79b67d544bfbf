using System.Net;

namespace Security.Tests.Controller;

/// <summary>Plays the user's browser at the stand-in's sign-in page of its SAML provider.</summary>
public static class Browser
{
    public static async Task SignInAsync(string link, string username, string password)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var relayState = Uri.UnescapeDataString(link.Split("relayState=")[1]);
        var signIn = await browser.PostAsync(link.Split('?')[0], new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username, ["password"] = password, ["relayState"] = relayState
        }));
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
        await browser.GetAsync(signIn.Headers.Location);
    }
}
