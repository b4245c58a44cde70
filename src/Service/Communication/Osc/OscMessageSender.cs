namespace Spine.Service.Communication.Osc;

/// <summary>
/// Forwards messages to the registered OSC manager; before Register every send returns false.
/// </summary>
public class OscMessageSender : IOscMessageSender
{
    private OscManager? _oscManager;

    public void Register(OscManager oscManager) => _oscManager = oscManager;

    public bool SendMessage(ushort messageType, object[] args) => _oscManager?.Send(messageType, args) ?? false;
}
