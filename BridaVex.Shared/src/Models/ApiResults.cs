/*
 * Request and reply shapes for login, the health check and plain acknowledgements of the local
 * API.
 */
namespace BridaVex.Shared.Models;

public sealed class LoginRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class LoginResponse
{
    public string Token { get; set; } = "";
    public string Email { get; set; } = "";
}

public sealed class HealthResult
{
    public bool Ok { get; set; }
    /// <summary>
    /// Both database fields are nullable and stay null when the reply omits them.
    /// </summary>
    public string? DatabaseStatus { get; set; }
    public string? DatabaseError { get; set; }
}

/// <summary>Plain acknowledgement of a command.</summary>
public sealed class ApiMessage
{
    public string? Message { get; set; }
}
