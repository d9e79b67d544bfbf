namespace Shared.Base.Exceptions;

public class OperationFailedException : Exception
{
    /// <summary>
    /// inner may be null when there is no cause.
    /// </summary>
    public OperationFailedException(string message, Exception inner = null) : base(message, inner)
    {
    }
}

public class SessionNotFoundException : Exception
{
    public SessionNotFoundException() : base("The session was not found.")
    {
    }
}

public class InvalidDeviceClaimsException(string message, Exception inner) : Exception(message, inner);

/// <summary>A token error from the gateway; TokenId names the token it concerns.</summary>
public abstract class TokenException(string message, Exception inner, string tokenId) : Exception(message, inner)
{
    /// <summary>
    /// The ID of the token the gateway objected to, so handlers can tell which token it concerns.
    /// </summary>
    public string TokenId { get; } = tokenId;
}

public class ClaimsTokenInvalidException(string message, Exception inner, string tokenId)
    : TokenException(message, inner, tokenId);

public class NewClaimsTokenRequiredException(string message, Exception inner, string tokenId)
    : TokenException(message, inner, tokenId);

public class NewEntitlementTokenRequiredException(string message, Exception inner, string tokenId)
    : TokenException(message, inner, tokenId);
