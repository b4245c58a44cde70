namespace Spine.Service.HandSDK;

/// <summary>Per-update outputs: <c>Valid</c> is true when the native update returned 0.</summary>
public readonly struct UpdateStatus
{
    /// <summary>
    /// Valid means the native update returned 0; IkLoss may be NaN.
    /// </summary>
    public UpdateStatus(bool valid, float ikLoss)
    {
        Valid = valid;
        IkLoss = ikLoss;
    }

    public bool Valid { get; }
    public float IkLoss { get; }
}
