/*
 * Does no I/O itself: Start, Stop and SendMethod only invoke delegates that
 * PanasonicDriver.Initialize assigns, and each is a no-op while its delegate is unset.
 */
using System; 
using System.Net.Sockets; 
using Crestron.SimplSharp; 
using Crestron.SimplSharp.CrestronIO; 
using Crestron.SimplSharp.Reflection; 
using Crestron.SimplSharp.CrestronSockets; 
using Crestron.RAD.Common.ExtensionMethods; 
using Crestron.RAD.Common; 
using Crestron.RAD.Common.Attributes.System; 
using Crestron.RAD.Common.BasicDriver; 
using Crestron.RAD.Common.Enums; 
using Crestron.RAD.Common.Events; 
using Crestron.RAD.Common.Exceptions; 
using Crestron.RAD.Common.Interfaces; 
using Crestron.RAD.Common.Interfaces.Device; 
using Crestron.RAD.Common.Transports; 

namespace ObroTro.PanasonicTv
{
public sealed class PanasonicTransport : ATransportDriver
{
    public PanasonicTransport()
    {
    }
    /// <summary>
    /// Internal, so only code in this assembly can wire them.
    /// </summary>
    internal Action Begin;
    internal Action End;
    internal Action<string> CustomCommand;
    /// <summary>
    /// Only the message text is forwarded; parameters are ignored.
    /// </summary>
    public override void SendMethod(string message, object[] parameters)
    {
        if (CustomCommand != null) CustomCommand(message);
    }

    public override void Start()
    {
        if (Begin != null) { Begin(); }
    }

    public override void Stop()
    {
        if (End != null) { End(); }
    }
}
}
