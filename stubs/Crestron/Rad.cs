// Stand-in for Crestron's RAD driver framework (Crestron.RAD.Common): the enums, state objects,
// interfaces, attribute and transport base that the driver names, and nothing more.
using System;
using Crestron.RAD.Common.Enums;

namespace Crestron.RAD.Common
{
    public sealed class Power
    {
        public bool PowerIsOn { get; set; }
    }

    public sealed class Input
    {
        public VideoConnections InputIs { get; set; }
        public VideoConnections InputType { get { return InputIs; } }
    }

    public sealed class Audio
    {
        public uint VolumeIs { get; set; }
        public bool MuteIsOn { get; set; }
    }

    public sealed class MediaService
    {
        public string Id { get; set; }
        public VideoConnections InputType { get; set; }
    }
}

namespace Crestron.RAD.Common.Enums
{
    public enum VideoConnections { Hdmi1, Hdmi2, Hdmi3, Hdmi4, TunerTv }
    public enum ColorButtons { Red, Green, Yellow, Blue }
    public enum ArrowDirections { Up, Down, Left, Right }
    public enum DisplayStateObjects { Connection, PowerState, VideoInput, Audio, TunerFreq, ActiveMediaService }
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface ITcp
    {
        int Port { get; }
        void Initialize(System.Net.IPAddress ipAddress, int port);
    }

    public interface ISerial { }
}

namespace Crestron.RAD.Common.Transports
{
    public interface ISerialTransport { }

    public abstract class ATransportDriver : ISerialTransport
    {
        public abstract void SendMethod(string message, object[] parameters);
        public abstract void Start();
        public abstract void Stop();
    }
}

namespace Crestron.RAD.Common.Attributes.Programming
{
    [AttributeUsage(AttributeTargets.Event)]
    public sealed class ProgrammableEventAttribute : Attribute
    {
        public ProgrammableEventAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }
}

namespace Crestron.RAD.Common.ExtensionMethods { }
namespace Crestron.RAD.Common.Attributes.System { }
namespace Crestron.RAD.Common.BasicDriver { }
namespace Crestron.RAD.Common.Events { }
namespace Crestron.RAD.Common.Exceptions { }
namespace Crestron.RAD.Common.Interfaces.Device { }
