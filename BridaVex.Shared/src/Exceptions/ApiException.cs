using System.Net;

namespace BridaVex.Shared.Exceptions;

/// <summary>A non-success answer of the local API; Message is the server's own text.</summary>
public sealed class ApiException(HttpStatusCode statusCode, string message, string? responseBody) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public string? ResponseBody { get; } = responseBody;
}
