/*
 * Response shapes for the user-profile API: a success flag and message wrapping the profile
 * record. The snake_case names have no mapping attributes, so the serializer's naming settings
 * decide whether they bind.
 */
namespace Spine.Service.Communication.Http
{
    public class UserProfileResponseWrapper
    {
        public bool success { get; set; }
        public string? message { get; set; }
        public UserProfileResponse? data { get; set; }
    }

    public class UserProfileResponse
    {
        public int user_id { get; set; }
        public string? email { get; set; }
        public string? display_name { get; set; }
        public bool is_email_verified { get; set; }
        public string? org_name { get; set; }
        public string? org_code { get; set; }
        public bool is_org_admin { get; set; }
        public string? status { get; set; }
        /// <summary>
        /// Non-nullable, so a missing value leaves default(DateTime).
        /// </summary>
        public System.DateTime created_at { get; set; }
    }
}
