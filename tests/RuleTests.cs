using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObroTro.PanasonicTv.Tests
{
    public class RuleTests
    {
        static readonly DateTime Now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void LicencePolicyAllowsOnlyARunningValidActiveOrUnexpiredTrial()
        {
            Assert.True(LicencePolicy.AllowsControl(true, true, "active", null, Now));
            // A trial is allowed only while its end lies strictly after now: one minute later
            // passes, and exactly now is refused.
            Assert.True(LicencePolicy.AllowsControl(true, true, "trial", Now.AddMinutes(1), Now));
            Assert.False(LicencePolicy.AllowsControl(true, true, "trial", Now, Now));
            // Either flag false, or the status expired, refuses control even with no end time
            // given.
            Assert.False(LicencePolicy.AllowsControl(false, true, "active", null, Now));
            Assert.False(LicencePolicy.AllowsControl(true, false, "active", null, Now));
            Assert.False(LicencePolicy.AllowsControl(true, true, "expired", null, Now));
        }

        [Fact]
        public void OfflineLicenceRefusesWhatItCannotVerify()
        {
            var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"version\":1,\"status\":\"active\"}"));
            // envelope wraps a fixed payload in JSON, next to a signature field of the given byte
            // length.
            Func<int, string> envelope = length => "{\"payload\":\"" + payload + "\",\"signature\":\"" + Convert.ToBase64String(new byte[length]) + "\"}";
            // A MAC address with five groups or with a non-hex group is refused, and so is a blank
            // key.
            Assert.False(OfflineLicence.IsValid(envelope(384), "00:11:22:33:44", "KEY"));
            Assert.False(OfflineLicence.IsValid(envelope(384), "00:11:22:33:44:GG", "KEY"));
            Assert.False(OfflineLicence.IsValid(envelope(384), "00:11:22:33:44:55", " "));
            // Text that is not JSON gives false rather than an exception.
            Assert.False(OfflineLicence.IsValid("{not json", "00:11:22:33:44:55", "KEY"));
            // A 256-byte signature is refused where the other cases use 384 bytes.
            Assert.False(OfflineLicence.IsValid(envelope(256), "00:11:22:33:44:55", "KEY"));
            // With a well-formed MAC address, key and signature length, only the signature check
            // is left to decide, and the result must still be false.
            Assert.False(OfflineLicence.IsValid(envelope(384), "00:11:22:33:44:55", "KEY"));
        }

        [Fact]
        public void LicenceWithoutAReachableServerIsUnavailableAndRefused()
        {
            var console = Console.Out;
            var log = new StringWriter();
            // The synchronized writer allows the licence to log from another thread while the test
            // reads the text. The original writer is restored in finally so later tests print
            // normally.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                var licence = new PanasonicLicence();
                licence.SetKey("KEY-1234");
                licence.Start();
                licence.Tick();
                // After Start and one Tick, the loop waits up to 20 seconds, 200 rounds of 100 ms,
                // for the unavailable line.
                for (int i = 0; i < 200 && !log.ToString().Contains("licence: unavailable"); i++) Thread.Sleep(100);
                Assert.Contains("solvaDor Panasonic licence: unavailable", log.ToString());
                Assert.False(licence.Allowed);
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void TunerSelectionTogglesOnlyFromHdmi()
        {
            int sent = 0;
            // On TV nothing is sent and false comes back. From H3 one toggle is sent and true
            // comes back. From APP the call throws and sends nothing, so of these inputs only the
            // HDMI one leads to a toggle.
            Assert.False(TunerSelection.EnsureSelected(() => "TV", () => sent++));
            Assert.Equal(0, sent);
            Assert.True(TunerSelection.EnsureSelected(() => "H3", () => sent++));
            Assert.Equal(1, sent);
            Assert.Throws<InvalidOperationException>(() => TunerSelection.EnsureSelected(() => "APP", () => sent++));
            Assert.Equal(1, sent);
        }

        [Fact]
        public void TunerTransitionAndConfirmationFollowTheInputs()
        {
            var transition = new TunerTransition();
            // In these steps Observe gives true only for a move from an HDMI input to TV. H2 sets
            // Hdmi2Selected, APP clears it, and TV after APP gives false.
            Assert.False(transition.Observe("H1"));
            Assert.True(transition.Observe("TV"));
            transition.Observe("H1");
            Assert.False(transition.Observe("H2"));
            Assert.True(transition.Hdmi2Selected);
            Assert.False(transition.Observe("APP"));
            Assert.False(transition.Hdmi2Selected);
            Assert.False(transition.Observe("TV"));

            var confirmation = new TunerConfirmation();
            // A request is confirmed only by TV seen inside its window. TV seen 9 seconds later
            // counts and TV seen 10 seconds later does not, while an HDMI input seen earlier
            // confirms nothing.
            confirmation.Request(Now);
            Assert.False(confirmation.Observe("H1", Now.AddSeconds(1)));
            Assert.True(confirmation.Observe("TV", Now.AddSeconds(9)));
            confirmation.Request(Now);
            Assert.False(confirmation.Observe("TV", Now.AddSeconds(10)));
        }
    }
}
