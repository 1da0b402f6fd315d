/*
 * Adapts the TV to a Crestron video-display driver. Construction loads the driver's embedded JSON
 * description. Initialize creates a transport and protocol, links the transport's start, stop and
 * send calls to the protocol, and passes it callbacks into this class. Those callbacks raise the
 * two programmable events, re-announce tuner state or return a one-line state description.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Crestron.SimplSharp;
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
using Crestron.RAD.DeviceTypes.Display;

using Crestron.RAD.Common.Attributes.Programming;

namespace ObroTro.PanasonicTv
{
public sealed class PanasonicDriver : ABasicVideoDisplay, ITcp, ISerial, IDisposable
{
    [ProgrammableEvent("TV tuner selected")]
    public event System.Action TvTunerSelected;

    [ProgrammableEvent("HDMI 2 selected")]
    public event System.Action Hdmi2Selected;

    /// <summary>
    /// The handler is copied before the null check so a concurrent unsubscribe cannot cause a null
    /// invoke; a throwing subscriber is logged and swallowed so the protocol's call still returns.
    /// </summary>
    void RaiseHdmi2Selected()
    {
        var handler = Hdmi2Selected;
        if (handler != null)
        {
            try { handler(); }
            catch (Exception) { ErrorLog.Notice("solvaDor Panasonic: HDMI 2 selected subscriber failed"); }
        }
    }

    void RaiseTunerSelected()
    {
        var handler = TvTunerSelected;
        if (handler != null)
        {
            try { handler(); }
            catch (Exception) { ErrorLog.Notice("solvaDor Panasonic: TV tuner selected subscriber failed"); }
        }
    }

    public PanasonicDriver()
    {
        // The resource name must match the embedded file exactly; a missing resource leaves stream
        // null and construction throws.
        using (Stream stream = typeof(PanasonicDriver).Assembly.GetManifestResourceStream("ObroTro.PanasonicTv.PanasonicDriver.json"))
        using (var reader = new StreamReader(stream))
            ConvertJsonFileToDriverData(reader.ReadToEnd());
        ErrorLog.Notice("solvaDor Panasonic 0.2.8: SDK feedback enabled=" + SupportsFeedback +
            "; native media support=" + SupportsMediaServices + ", service count=" +
            AvailableMediaServices.Count().ToString());
    }

    public void Initialize(IPAddress ipAddress, int port)
    {
        Port = port;
        var transport = new PanasonicTransport();
        var protocol = new PanasonicProtocol(transport, Id, ipAddress.ToString());
        // Transport start and stop drive protocol start and polling stop, and SendMethod messages
        // go to the protocol's custom-command dispatcher.
        transport.Begin = protocol.Start;
        transport.End = protocol.StopPolling;
        transport.CustomCommand = protocol.DispatchCustomCommand;
        protocol.TunerSelected = RaiseTunerSelected;
        protocol.Hdmi2Selected = RaiseHdmi2Selected;
        protocol.TunerConfirmed = RefreshTunerConfirmation;
        protocol.NativeSnapshot = DescribeState;
        ConfigureDriver(protocol, transport);
    }

    int ITcp.Port { get { return Port; } }

    string DescribeState() { return "power=" + PowerIsOn + "; input=" + (InputSource == null ? "<null>" : InputSource.InputType.ToString()) + "; active=" + (ActiveMediaService == null ? "<none>" : ActiveMediaService.Id); }

    void RefreshTunerConfirmation()
    {
        // Re-sends the active media service state only when on with the tuner service active;
        // otherwise nothing happens.
        if (PowerIsOn && ActiveMediaService != null && ActiveMediaService.Id == "tvtuner")
        {
            SendStateChangeEvent(DisplayStateObjects.ActiveMediaService);
            ErrorLog.Notice("solvaDor Panasonic 0.2.8: refreshed measured tuner confirmation");
        }
    }

}
}
