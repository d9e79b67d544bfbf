namespace Shared.Http;

public static class HttpResponseCode
{
    /// <summary>True for the statuses that mean the user's input (a code, a password) was refused.</summary>
    public static bool IsHttpErrorInvalidInput(int statusCode) => statusCode is 400 or 401 or 403;
}
