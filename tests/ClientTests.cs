using System;
using Xunit;

namespace ObroTro.PanasonicTv.Tests
{
    [Collection("TV")]
    public class ClientTests
    {
        readonly TvFixture fixture;

        public ClientTests(TvFixture fixture) { this.fixture = fixture; fixture.Tv.On = true; }

        [Fact]
        public void PairingGivesKeysThatCommandsAreAcceptedWith()
        {
            var client = new PanasonicClient("127.0.0.1");
            client.RequestPin();
            var pairing = client.AuthorizePin(fixture.Tv.Pin);
            int commands = fixture.Tv.Commands;
            // A second client built only from the returned application id and key shows that the
            // pairing result alone is enough to send an encrypted command. The counter rising by
            // exactly one confirms that the TV accepted it.
            new PanasonicClient("127.0.0.1") { AppId = pairing[0], EncryptionKey = pairing[1] }.Key("NRC_MENU-ONOFF");
            Assert.Equal(commands + 1, fixture.Tv.Commands);
        }

        [Fact]
        public void RemoteKeySwitchesTheInput()
        {
            var client = fixture.Paired();
            client.Key("NRC_HDMI2-ONOFF");
            Assert.Equal("H2", client.Input());
        }

        [Fact]
        public void VolumeAndMuteReadBackAsSet()
        {
            var client = fixture.Paired();
            client.SetVolume(37);
            Assert.Equal(37u, client.Volume());
            client.SetMute(true);
            Assert.True(client.Muted());
            client.SetMute(false);
            Assert.False(client.Muted());
        }

        [Fact]
        public void PowerFeedbackAndGuardedToggle()
        {
            var client = fixture.Paired();
            Assert.True(client.PowerState());
            fixture.Tv.On = false;
            Assert.False(client.PowerState());
            // An address with no TV behind it must give null, which is kept apart from the false
            // that an answering TV reports when it is off.
            Assert.Null(new PanasonicClient("127.0.0.2").PowerState());
            int commands = fixture.Tv.Commands;
            // The set is off here, so Power(true) must send exactly one command, the toggle that
            // turns it on.
            client.Power(true);
            Assert.True(fixture.Tv.On);
            Assert.Equal(commands + 1, fixture.Tv.Commands);
            // The test requires this call to send no command and to leave the set on.
            client.Power(false);
            Assert.True(fixture.Tv.On);
            Assert.Equal(commands + 1, fixture.Tv.Commands);
        }

        [Fact]
        public void NetflixLaunchIsAccepted()
        {
            var client = fixture.Paired();
            int commands = fixture.Tv.Commands;
            client.LaunchNetflix();
            Assert.Equal(commands + 1, fixture.Tv.Commands);
        }

        [Fact]
        public void ClientRefusesBadInputAndTamperedResponses()
        {
            // A host name rather than an address is refused when the client is constructed.
            Assert.Throws<ArgumentException>(() => new PanasonicClient("tv.local"));
            var client = new PanasonicClient("127.0.0.1");
            // AuthorizePin is refused before any RequestPin, and after it a PIN containing a
            // non-digit is refused. Both cases throw ArgumentException.
            Assert.Throws<ArgumentException>(() => client.AuthorizePin("1234"));
            client.RequestPin();
            Assert.Throws<ArgumentException>(() => client.AuthorizePin("12a4"));
            // This client was never paired, so an encrypted key press is refused with exactly this
            // message.
            Assert.Equal("Pairing required", Assert.Throws<InvalidOperationException>(() => client.Key("NRC_MENU-ONOFF")).Message);
            Assert.Throws<ArgumentOutOfRangeException>(() => client.SetVolume(101));
            var iv = new byte[16];
            var sealedText = Convert.FromBase64String(PanasonicClient.Encrypt("<X_SessionId>1</X_SessionId>", PanasonicClient.SessionKey(iv), iv, new byte[32]));
            // Flipping the lowest bit of the first sealed byte must make Decrypt fail its
            // authentication check. This holds even though the same key, IV and MAC key that
            // sealed the text are used to open it.
            sealedText[0] ^= 1;
            Assert.Equal("Response authentication failed", Assert.Throws<InvalidOperationException>(
                () => PanasonicClient.Decrypt(Convert.ToBase64String(sealedText), PanasonicClient.SessionKey(iv), iv, new byte[32])).Message);
        }
    }
}
