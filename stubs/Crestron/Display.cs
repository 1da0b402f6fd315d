// Stand-in for Crestron's RAD driver framework (Crestron.RAD.DeviceTypes.Display): the display
// protocol and driver bases, doing a host's part plainly: the driver's data, the commands a host
// calls, the transport's start and stop, and the protocol's feedback as state change events.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Newtonsoft.Json.Linq;

namespace Crestron.RAD.DeviceTypes.Display
{
    /// <summary>
    /// Supplies a protocol base whose command methods all have empty bodies for a driver to
    /// override, and a driver base that forwards each public command to that protocol.
    /// ConvertJsonFileToDriverData has to run before ConfigureDriver, because ConfigureDriver hands
    /// the parsed input map to the protocol and points the protocol's StateChange at the driver.
    /// Feedback then flows from FireEvent through OnStateChange, which caches the value per state,
    /// updates PowerIsOn, InputSource and ActiveMediaService, and raises StateChangedEvent. The
    /// protocol constructor ignores its transport and id.
    /// </summary>
    public abstract class ADisplayProtocol : IDisposable
    {
        internal Action<DisplayStateObjects, object> StateChange;
        internal Dictionary<string, VideoConnections> InputFeedback = new Dictionary<string, VideoConnections>();

        protected ADisplayProtocol(ISerialTransport transport, byte id) { }

        protected bool IsConnected { get; set; }
        protected bool PowerIsOn { get; set; }
        protected VideoConnections InputIs { get; set; }
        protected bool MuteIsOn { get; set; }
        protected uint UnscaledVolumeIs { get; set; }

        protected void FireEvent(DisplayStateObjects state, object value) { StateChange?.Invoke(state, value); }
        protected void ConnectionChanged(bool connected) { FireEvent(DisplayStateObjects.Connection, connected); }

        protected void DeConstructInput(string response)
        {
            VideoConnections input;
            if (!InputFeedback.TryGetValue(response, out input)) return;
            InputIs = input;
            FireEvent(DisplayStateObjects.VideoInput, new Input { InputIs = input });
        }

        internal void Press(string command) { PressCustomCommand(command); }
        internal void Release(string command) { ReleaseCustomCommand(command); }
        protected virtual void PressCustomCommand(string command) { }
        protected virtual void ReleaseCustomCommand(string command) { }
        public virtual void SetUserAttribute(string id, string value) { }
        public virtual void Dispose() { }

        public virtual void PowerOn() { }
        public virtual void PowerOff() { }
        public virtual void Power() { }
        public virtual void PowerPoll() { }
        public virtual void SetInput(VideoConnections input) { }
        public virtual void SetVideoInput(VideoConnections input) { }
        public virtual void SelectMediaService(string service) { }
        public virtual void Guide() { }
        public virtual void Info() { }
        public virtual void Menu() { }
        public virtual void Home() { }
        public virtual void Exit() { }
        public virtual void Options() { }
        public virtual void Play() { }
        public virtual void Pause() { }
        public virtual void Stop() { }
        public virtual void ForwardScan() { }
        public virtual void ReverseScan() { }
        public virtual void ForwardSkip() { }
        public virtual void ReverseSkip() { }
        public virtual void Record() { }
        public virtual void KeypadNumber(uint number) { }
        public virtual void ColorButton(ColorButtons color) { }
        public virtual void ChannelUp() { }
        public virtual void ChannelDown() { }
        public virtual void PressVolumeUp() { }
        public virtual void PressVolumeDown() { }
        public virtual void ReleaseVolume() { }
        public virtual void SetVolume(uint value) { }
        public virtual void Mute() { }
        public virtual void MuteOn() { }
        public virtual void MuteOff() { }
        public virtual void ArrowKey(ArrowDirections direction) { }
        public virtual void PressArrowKey(ArrowDirections direction) { }
        public virtual void ReleaseArrowKey() { }
        public virtual void Select() { }
        public virtual void Enter() { }
        public virtual void Back() { }
        public virtual void Return() { }
    }

    public abstract class ABasicVideoDisplay : IDisposable
    {
        ADisplayProtocol protocol;
        ATransportDriver transport;
        Dictionary<string, VideoConnections> inputFeedback;
        Dictionary<string, string> customCommands;
        readonly Dictionary<DisplayStateObjects, object> states = new Dictionary<DisplayStateObjects, object>();

        public event Action<DisplayStateObjects, object> StateChangedEvent;

        public byte Id { get; set; }
        protected int Port { get; set; }
        public bool SupportsFeedback { get; private set; }
        public bool SupportsMediaServices { get; private set; }
        public IEnumerable<MediaService> AvailableMediaServices { get; private set; }
        public bool PowerIsOn { get; private set; }
        public Input InputSource { get; private set; }
        public MediaService ActiveMediaService { get; private set; }

        protected void ConvertJsonFileToDriverData(string json)
        {
            var data = JObject.Parse(json);
            SupportsFeedback = (bool)data["SupportsFeedback"];
            SupportsMediaServices = (bool)data["SupportsMediaServices"];
            AvailableMediaServices = data["AvailableMediaServices"].ToObject<List<MediaService>>();
            inputFeedback = data["InputFeedback"].ToObject<Dictionary<string, VideoConnections>>();
            customCommands = data["CustomCommands"].ToObject<Dictionary<string, string>>();
        }

        protected void ConfigureDriver(ADisplayProtocol displayProtocol, ATransportDriver connectionTransport)
        {
            protocol = displayProtocol;
            transport = connectionTransport;
            protocol.InputFeedback = inputFeedback;
            protocol.StateChange = OnStateChange;
        }

        void OnStateChange(DisplayStateObjects state, object value)
        {
            if (state == DisplayStateObjects.PowerState) PowerIsOn = ((Power)value).PowerIsOn;
            if (state == DisplayStateObjects.VideoInput)
            {
                InputSource = (Input)value;
                ActiveMediaService = AvailableMediaServices.FirstOrDefault(s => s.InputType == InputSource.InputIs);
                states[DisplayStateObjects.ActiveMediaService] = ActiveMediaService;
            }
            states[state] = value;
            StateChangedEvent?.Invoke(state, value);
        }

        protected void SendStateChangeEvent(DisplayStateObjects state)
        {
            object value;
            if (states.TryGetValue(state, out value)) StateChangedEvent?.Invoke(state, value);
        }

        public void Connect() { transport.Start(); }
        public void Disconnect() { transport.Stop(); }
        public void Dispose() { protocol?.Dispose(); }
        public void SendCustomCommand(string name) { transport.SendMethod(customCommands[name], null); }
        public void PressCustomCommand(string name) { protocol.Press(name); }
        public void ReleaseCustomCommand(string name) { protocol.Release(name); }
        public void SetUserAttribute(string id, string value) { protocol.SetUserAttribute(id, value); }

        public void PowerOn() { protocol.PowerOn(); }
        public void PowerOff() { protocol.PowerOff(); }
        public void Power() { protocol.Power(); }
        public void PowerPoll() { protocol.PowerPoll(); }
        public void SetInput(VideoConnections input) { protocol.SetInput(input); }
        public void SetVideoInput(VideoConnections input) { protocol.SetVideoInput(input); }
        public void SelectMediaService(string service) { protocol.SelectMediaService(service); }
        public void Guide() { protocol.Guide(); }
        public void Info() { protocol.Info(); }
        public void Menu() { protocol.Menu(); }
        public void Home() { protocol.Home(); }
        public void Exit() { protocol.Exit(); }
        public void Options() { protocol.Options(); }
        public void Play() { protocol.Play(); }
        public void Pause() { protocol.Pause(); }
        public void Stop() { protocol.Stop(); }
        public void ForwardScan() { protocol.ForwardScan(); }
        public void ReverseScan() { protocol.ReverseScan(); }
        public void ForwardSkip() { protocol.ForwardSkip(); }
        public void ReverseSkip() { protocol.ReverseSkip(); }
        public void Record() { protocol.Record(); }
        public void KeypadNumber(uint number) { protocol.KeypadNumber(number); }
        public void ColorButton(ColorButtons color) { protocol.ColorButton(color); }
        public void ChannelUp() { protocol.ChannelUp(); }
        public void ChannelDown() { protocol.ChannelDown(); }
        public void PressVolumeUp() { protocol.PressVolumeUp(); }
        public void PressVolumeDown() { protocol.PressVolumeDown(); }
        public void ReleaseVolume() { protocol.ReleaseVolume(); }
        public void SetVolume(uint value) { protocol.SetVolume(value); }
        public void Mute() { protocol.Mute(); }
        public void MuteOn() { protocol.MuteOn(); }
        public void MuteOff() { protocol.MuteOff(); }
        public void ArrowKey(ArrowDirections direction) { protocol.ArrowKey(direction); }
        public void PressArrowKey(ArrowDirections direction) { protocol.PressArrowKey(direction); }
        public void ReleaseArrowKey() { protocol.ReleaseArrowKey(); }
        public void Select() { protocol.Select(); }
        public void Enter() { protocol.Enter(); }
        public void Back() { protocol.Back(); }
        public void Return() { protocol.Return(); }
    }
}
