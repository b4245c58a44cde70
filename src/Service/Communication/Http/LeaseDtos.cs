/*
 * Request and response shapes for LeaseService. IssueLeaseRequest carries hwid to the lease
 * endpoint, and the two responses hold the issued lease fields and the public key text.
 */
namespace Spine.Service.Communication.Http;

public class IssueLeaseRequest
{
    public string? hwid { get; set; }
}

public class IssueLeaseResponse
{
    public bool success { get; set; }

    public string? message { get; set; }

    public string? payload { get; set; }

    public string? signature { get; set; }

    public DateTime? lease_exp { get; set; }

    public DateTime? license_exp { get; set; }
}

public class LeasePublicKeyResponse
{
    public string? public_key { get; set; }
}
