using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Xunit;

namespace ObroTro.PanasonicTv.Tests
{
    [Collection("TV")]
    public class DriverTests
    {
        readonly TvFixture fixture;
        /// <summary>
        /// Later values overwrite earlier ones for the same state object, so a test sees only the
        /// most recent state of each kind.
        /// </summary>
        readonly ConcurrentDictionary<DisplayStateObjects, object> states = new ConcurrentDictionary<DisplayStateObjects, object>();

        public DriverTests(TvFixture fixture) { this.fixture = fixture; }

        PanasonicDriver Connect(string address)
        {
            var driver = new PanasonicDriver();
            driver.Initialize(IPAddress.Parse(address), 55000);
            // The handler is attached before Connect so that states sent while connecting are
            // recorded.
            driver.StateChangedEvent += (state, value) => states[state] = value;
            driver.Connect();
            return driver;
        }

        static void Until(Func<bool> condition, Action poll)
        {
            // The loop runs at most 100 rounds of 100 ms, about ten seconds. The final assert
            // fails the test if the condition still does not hold.
            for (int i = 0; i < 100 && !condition(); i++) { poll(); Thread.Sleep(100); }
            Assert.True(condition());
        }

        [Fact]
        public void LoadingReadsTheEmbeddedData()
        {
            using (var driver = new PanasonicDriver())
                Assert.Contains(driver.AvailableMediaServices, service => service.Id == "tvtuner");
        }

        [Fact]
        public void HostReceivesTheTvState()
        {
            var tv = fixture.Tv;
            tv.On = true; tv.Input = "H3"; tv.Volume = 42; tv.Muted = true;
            using (var driver = Connect("127.0.0.1"))
            {
                // The test waits only for Audio and then expects connection, power and input to be
                // recorded already.
                Until(() => states.ContainsKey(DisplayStateObjects.Audio), () => { });
                Assert.True((bool)states[DisplayStateObjects.Connection]);
                Assert.True(((Power)states[DisplayStateObjects.PowerState]).PowerIsOn);
                // The set's H3 input reaches the host as Hdmi3.
                Assert.Equal(VideoConnections.Hdmi3, ((Input)states[DisplayStateObjects.VideoInput]).InputIs);
                Assert.Equal(42u, ((Audio)states[DisplayStateObjects.Audio]).VolumeIs);
                Assert.True(((Audio)states[DisplayStateObjects.Audio]).MuteIsOn);
                tv.On = false;
                // driver.PowerPoll is called on each round so the driver reads the set again and
                // notices that it was turned off.
                Until(() => !driver.PowerIsOn, driver.PowerPoll);
                Assert.False(((Power)states[DisplayStateObjects.PowerState]).PowerIsOn);
                tv.On = true; tv.Input = "TV";
                // The set's input TV corresponds to the tvtuner media service and to TunerTv on
                // the host side.
                Until(() => driver.ActiveMediaService != null, driver.PowerPoll);
                Assert.Equal("tvtuner", driver.ActiveMediaService.Id);
                Assert.Equal(VideoConnections.TunerTv, ((Input)states[DisplayStateObjects.VideoInput]).InputIs);
            }
            states.Clear();
            using (Connect("127.0.0.2"))
                Until(() => states.ContainsKey(DisplayStateObjects.Connection), () => { });
            Assert.False((bool)states[DisplayStateObjects.Connection]);
        }

        [Fact]
        public void RefusedLicenceKeepsCommandsFromTheTv()
        {
            // Pairing first gives working keys, so any refusal below comes from the licence and
            // not from missing pairing.
            var pairing = fixture.Pair();
            fixture.Tv.On = false;
            int commands = fixture.Tv.Commands;
            using (var driver = Connect("127.0.0.1"))
            {
                driver.SetUserAttribute("ApplicationId", pairing[0]);
                driver.SetUserAttribute("EncryptionKey", pairing[1]);
                // The licence test in RuleTests expects this same key to end up unavailable and
                // refused, so every command below must be held back.
                driver.SetUserAttribute("LicenseKey", "KEY-1234");
                Until(() => states.ContainsKey(DisplayStateObjects.PowerState), () => { });
                driver.Menu();
                driver.SendCustomCommand("Netflix");
                driver.PressCustomCommand("Apps");
                driver.PowerOn();
                // The pause gives any command sent in the background time to reach the TV before
                // the counts are checked.
                Thread.Sleep(1000);
            }
            // The set stays off and its counter stays unchanged, so neither the menu key, the
            // custom commands nor power-on got through.
            Assert.False(fixture.Tv.On);
            Assert.Equal(commands, fixture.Tv.Commands);
        }
    }
}
