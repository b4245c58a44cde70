/*
 * Shapes of the license list and active seat responses from LicenseService. Every field is
 * nullable, so a field missing from the reply stays null instead of failing. LicenseMonitorService
 * uses the permission_code, status and expires_at fields of UserLicense to decide validity.
 */
namespace Spine.Service.Communication.Http;

public class UserLicenseListResponse
{
    public bool success { get; set; }

    public string? message { get; set; }

    public List<UserLicense>? licenses { get; set; }
}

public class UserLicense
{
    public int? license_id { get; set; }

    public string? permission_code { get; set; }

    public string? permission_name { get; set; }

    public int? total_seats { get; set; }

    public int? used_seats { get; set; }

    public int? available_seats { get; set; }

    public DateTime? expires_at { get; set; }

    public int? days_remaining { get; set; }

    public string? status { get; set; }

    public DateTime? assigned_at { get; set; }

    public DateTime? can_change_until { get; set; }

    public bool? can_change { get; set; }
}

public class ActiveSeatResponse
{
    public bool? has_active_seat { get; set; }

    public int? license_id { get; set; }

    public int? seat_id { get; set; }

    public string? permission_code { get; set; }

    public string? permission_name { get; set; }

    public string? status { get; set; }

    public string? message { get; set; }
}
