/*
 * Turns an HTTP error status into an exception that carries the status and the raw body.
 * FromStatusCode picks a dedicated subclass for eight statuses so that callers can catch by type.
 * Any other status becomes a plain HttpException, with the code kept in StatusCode.
 */
namespace Shared.Http.Exceptions;

/// <summary>An HTTP answer with an error status; Body is the raw response body.</summary>
public class HttpException : Exception
{
    public int StatusCode { get; }
    public string Body { get; }

    public HttpException(int statusCode, string message, string body = null, Exception inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
        Body = body;
    }

    /// <summary>The exception type for a status code.</summary>
    public static HttpException FromStatusCode(int statusCode, string message, string body) => statusCode switch
    {
        303 => new HttpSeeOtherException(message, body),
        401 => new HttpUnauthorizedException(message, body),
        402 => new HttpLicenseException(message, body),
        404 => new HttpNotFoundException(message, body),
        405 => new HttpNotAllowedException(message, body),
        406 => new HttpNotAcceptableException(message, body),
        412 => new HttpPreconditionFailedException(message, body),
        500 => new HttpInternalServerError(message, body),
        _ => new HttpException(statusCode, message, body)
    };
}

/// <summary>
/// Each subclass fixes its own status code, so its constructor takes only the message and an
/// optional body. For example, FromStatusCode(404, message, body) returns an HttpNotFoundException
/// whose StatusCode is 404.
/// </summary>
public class HttpSeeOtherException(string message, string body = null) : HttpException(303, message, body);

public class HttpUnauthorizedException(string message, string body = null) : HttpException(401, message, body);

public class HttpLicenseException(string message, string body = null) : HttpException(402, message, body);

public class HttpNotFoundException(string message, string body = null) : HttpException(404, message, body);

public class HttpNotAllowedException(string message, string body = null) : HttpException(405, message, body);

public class HttpNotAcceptableException(string message, string body = null) : HttpException(406, message, body);

public class HttpPreconditionFailedException(string message, string body = null) : HttpException(412, message, body);

/// <summary>
/// Only 500 maps here; other server statuses, such as 503, fall through to the base HttpException.
/// </summary>
public class HttpInternalServerError(string message, string body = null) : HttpException(500, message, body);
