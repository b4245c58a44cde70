/*
 * Data shapes for the authentication calls: login, token refresh, SSO ticket and heartbeat. Unlike
 * the attributed Atlas models, these write their property names directly in lowercase underscore
 * form.
 */
using System;

namespace Spine.Service.Communication.Http;

public class LoginRequest
{
    public string email { get; set; } = "";
    public string password { get; set; } = "";
    /// <summary>
    /// Sent as APP unless the caller sets another value.
    /// </summary>
    public string client_type { get; set; } = "APP";
}

public class LoginResponse
{
    public bool success { get; set; }
    public string? message { get; set; }
    public string? access_token { get; set; }
    public string? refresh_token { get; set; }
    public string? token_type { get; set; }
    public int? user_id { get; set; }
    public bool? is_org_admin { get; set; }
    public string? org_name { get; set; }
    public DateTime? grace_expires_at { get; set; }
    public double? days_remaining { get; set; }
}

public class RefreshRequest
{
    /// <summary>
    /// TryRefreshTokenAsync in ApiServiceBase serializes this, filled with the stored refresh
    /// token.
    /// </summary>
    public string refresh_token { get; set; } = "";
}

public class RefreshResponse
{
    public bool success { get; set; }
    public string? message { get; set; }
    /// <summary>
    /// TryRefreshTokenAsync accepts a response only if access_token and refresh_token are both
    /// non-blank.
    /// </summary>
    public string? access_token { get; set; }
    public string? refresh_token { get; set; }
    public string? token_type { get; set; }
    public int? user_id { get; set; }
    public bool? is_org_admin { get; set; }
}

public class SSOTicketResponse
{
    public bool success { get; set; }
    public string? message { get; set; }
    public string? ticket { get; set; }
    /// <summary>
    /// Stays 60 unless the payload sets it.
    /// </summary>
    public int expires_in_seconds { get; set; } = 60;
}

public class HeartbeatResponse
{
    public string? status { get; set; }
    public string? message { get; set; }
    public bool? privacy_agreed { get; set; }
}
