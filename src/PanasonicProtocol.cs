/*
 * Drives a TV as a Crestron display device over a network client. Control calls become remote-key
 * codes or direct client calls and run on the thread pool, while a 10-second timer polls power,
 * input, volume and mute and reports them as display events. Queued commands and polls serialize
 * on one lock, and a poll that finds the lock held is skipped rather than waiting. Queued commands
 * and the tuner callbacks are gated by a licence object that checks an offline cache file or an
 * online activation service, at most once a minute. Helper classes track input changes so that
 * entering the tuner, moving onto HDMI 2, or a confirmed tuner request can raise callbacks. Start
 * must run before queued commands or timer polls do anything, and StopPolling or Dispose halts
 * them again.
 */
using System;
using System.Threading;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.Display;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Https;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObroTro.PanasonicTv
{
    public sealed class PanasonicProtocol : ADisplayProtocol
    {
        private readonly PanasonicClient client;
        private readonly PanasonicLicence licence = new PanasonicLicence();
        private readonly object gate = new object();
        private Timer timer;
        private volatile bool running;
        /// <summary>
        /// Count of work items accepted by Queue but not yet finished, capped at 12.
        /// </summary>
        private int queued;
        /// <summary>
        /// Nullable so that the first successful poll always logs the power state.
        /// </summary>
        private bool? lastReportedPower;
        private string lastReportedInput;
        private readonly TunerTransition tunerTransition = new TunerTransition();
        private readonly TunerConfirmation tunerConfirmation = new TunerConfirmation();
        /// <summary>
        /// These hooks are invoked from Refresh while the lock is held, on the timer or thread-pool
        /// thread that ran the poll.
        /// </summary>
        internal Action TunerSelected;
        internal Action Hdmi2Selected;
        internal Action TunerConfirmed;
        /// <summary>
        /// Optional; when it is null the log lines show "&lt;unavailable&gt;" instead of a
        /// snapshot.
        /// </summary>
        internal Func<string> NativeSnapshot;

        public PanasonicProtocol(ISerialTransport transport, byte id, string host)
            : base(transport, id)
        {
            client = new PanasonicClient(host);
        }

        /// <summary>
        /// Ids are matched exactly and case-sensitively, and unknown ids are ignored. Taking the
        /// lock keeps a queued command from seeing credentials half-updated.
        /// </summary>
        public override void SetUserAttribute(string id, string value)
        {
            lock (gate)
            {
                if (id == "LicenseKey") { licence.SetKey(value); return; }
                if (id == "ApplicationId") client.AppId = value;
                else if (id == "EncryptionKey") client.EncryptionKey = value;
            }
        }

        public void Start()
        {
            tunerTransition.Reset();
            tunerConfirmation.Reset();
            // Licence Start bumps its generation, so a licence check already in flight discards
            // its result.
            licence.Start();
            running = true;
            timer?.Dispose();
            // Due time 0 fires the first poll at once; the old timer is disposed first so a second
            // Start doesn't leave two timers polling.
            timer = new Timer(_ => PollNow(), null, 0, 10000);
        }

        public void StopPolling()
        {
            licence.Stop();
            // Clearing running makes already queued items return at their re-check inside the
            // lock.
            running = false;
            timer?.Dispose();
            timer = null;
        }

        public override void Dispose()
        {
            StopPolling();
            base.Dispose();
        }

        private void Queue(Action action)
        {
            // Checked here to drop work early and again inside the lock, because running or the
            // licence may change while the item waits for the lock.
            if (!running || !licence.Allowed) return;
            // With 12 items pending, a 13th raises the count to 13, is undone back to 12 and is
            // silently dropped.
            if (Interlocked.Increment(ref queued) > 12)
            {
                Interlocked.Decrement(ref queued);
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    lock (gate)
                    {
                        if (!running || !licence.Allowed) return;
                        try {
                            action();
                            // Refreshing right after the action reports the state the command
                            // produced instead of waiting for the next poll.
                            Refresh();
                        } catch {
                            tunerTransition.Reset();
                            tunerConfirmation.Reset();
                            IsConnected = false;
                            ConnectionChanged(false);
                        }
                    }
                }
                finally
                {
                    // In the finally block the count drops even when the item returns early or
                    // throws.
                    Interlocked.Decrement(ref queued);
                }
            });
        }

        private void PollNow()
        {
            // Tick runs outside the lock, so licence checks continue while a command holds it;
            // Tick throttles itself.
            licence.Tick();
            // TryEnter doesn't block: if a command is running the poll is skipped, and that
            // command's own Refresh reports state instead.
            if (!running || !Monitor.TryEnter(gate)) return;
            try { Refresh(); } catch { tunerTransition.Reset(); tunerConfirmation.Reset(); IsConnected = false; ConnectionChanged(false); } finally { Monitor.Exit(gate); }
        }

        private void Refresh()
        {
            bool? powered = client.PowerState();
            // A null power reading counts as disconnected and clears the tuner trackers.
            if (!powered.HasValue) { tunerTransition.Reset(); tunerConfirmation.Reset(); IsConnected = false; ConnectionChanged(false); return; }
            IsConnected = true;
            ConnectionChanged(true);
            PowerIsOn = powered.Value;
            // Power is fired on every successful poll; only the log line below is limited to
            // changes.
            FireEvent(DisplayStateObjects.PowerState, new Power { PowerIsOn = powered.Value });
            if (lastReportedPower != powered)
            {
                lastReportedPower = powered;
                ErrorLog.Notice("solvaDor Panasonic 0.2.8: measured TV power=" + (powered.Value ? "On" : "Standby") + "; native after event=" + (NativeSnapshot == null ? "<unavailable>" : NativeSnapshot()));
            }
            if (!powered.Value)
            {
                tunerTransition.Reset();
                tunerConfirmation.Reset();
            }
            else
            {
                string input = client.Input();
                bool inputChanged = input != lastReportedInput;
                if (inputChanged)
                {
                    lastReportedInput = input;
                    ErrorLog.Notice("solvaDor Panasonic 0.2.8: measured input=" + (input ?? "<null>") + "; SDK previous=" + InputIs);
                }
                // These three codes are treated as tuner inputs throughout the file.
                bool tunerInput = input == "TV" || input == "BS2" || input == "TVD";
                // Tuner inputs are reported as "TV" through DeConstructInput; any other input
                // clears the tuner frequency with an empty string.
                if (tunerInput) DeConstructInput("TV"); else FireEvent(DisplayStateObjects.TunerFreq, string.Empty);
                // The -1 value is never assigned, because the check below admits only the four
                // HDMI codes.
                VideoConnections source = input == "H1" ? VideoConnections.Hdmi1 : input == "H2" ? VideoConnections.Hdmi2 : input == "H3" ? VideoConnections.Hdmi3 : input == "H4" ? VideoConnections.Hdmi4 : (VideoConnections)(-1);
                if (!tunerInput && (input == "H1" || input == "H2" || input == "H3" || input == "H4"))
                {
                    InputIs = source;
                    FireEvent(DisplayStateObjects.VideoInput, new Input { InputIs = source });
                }
                if (inputChanged) ErrorLog.Notice("solvaDor Panasonic 0.2.8: native after input event=" + (NativeSnapshot == null ? "<unavailable>" : NativeSnapshot()));
                // Observe runs before the licence check, so both trackers update their state even
                // when callbacks are blocked by the licence.
                if (tunerConfirmation.Observe(input, DateTime.UtcNow) && licence.Allowed) TunerConfirmed?.Invoke();
                if (tunerTransition.Observe(input) && licence.Allowed) { ErrorLog.Notice("solvaDor Panasonic: TV tuner selected event"); TunerSelected?.Invoke(); }
                if (tunerTransition.Hdmi2Selected && licence.Allowed) { ErrorLog.Notice("solvaDor Panasonic: HDMI 2 selected event"); Hdmi2Selected?.Invoke(); }
                // Volume and mute are read only while the TV reports power on.
                uint volume = client.Volume();
                bool muted = client.Muted();
                MuteIsOn = muted;
                UnscaledVolumeIs = volume;
                FireEvent(DisplayStateObjects.Audio, new Audio { VolumeIs = volume, MuteIsOn = muted });
            }
        }

        /// <summary>
        /// For example "HDMI1" is sent as "NRC_HDMI1-ONOFF".
        /// </summary>
        private void Key(string code) { Queue(() => client.Key("NRC_" + code + "-ONOFF")); }
        /// <summary>
        /// Discrete power on and off use the client's power call, while Power below toggles through
        /// the remote key.
        /// </summary>
        public override void PowerOn() { Queue(() => client.Power(true)); }
        public override void PowerOff() { Queue(() => client.Power(false)); }
        public override void Power() { Key("POWER"); }
        /// <summary>
        /// Runs synchronously on the caller's thread and is skipped like any poll when the lock is
        /// held.
        /// </summary>
        public override void PowerPoll() { PollNow(); }
        /// <summary>
        /// Inputs other than the four HDMI ports and the tuner are ignored.
        /// </summary>
        public override void SetInput(VideoConnections input)
        {
            switch (input)
            {
                case VideoConnections.Hdmi1: Key("HDMI1"); break;
                case VideoConnections.Hdmi2: Key("HDMI2"); break;
                case VideoConnections.Hdmi3: Key("HDMI3"); break;
                case VideoConnections.Hdmi4: Key("HDMI4"); break;
                case VideoConnections.TunerTv: SelectTuner(); break;
            }
        }
        public override void SetVideoInput(VideoConnections input) { SetInput(input); }
        private void SelectTuner()
        {
            Queue(() =>
            {
                // The confirmation window is armed before the input is read, so a tuner input seen
                // by any poll within 10 seconds fires TunerConfirmed.
                tunerConfirmation.Request(DateTime.UtcNow);
                // The TV key is sent only from an HDMI input; on a tuner input nothing is sent,
                // and any other reading throws, which Queue handles as a lost connection.
                bool selected = TunerSelection.EnsureSelected(() => client.Input(), () => client.Key("NRC_TV-ONOFF"));
                ErrorLog.Notice("solvaDor Panasonic: tuner route " + (selected ? "selected from HDMI" : "preserved current tuner"));
            });
        }
        public override void SelectMediaService(string service) { if (service == "tvtuner") SelectTuner(); }
        public override void Guide() { Key("EPG"); }
        public override void Info() { Key("INFO"); }
        public override void Menu() { Key("MENU"); }
        public override void Home() { Key("HOME"); }
        public override void Exit() { Key("CANCEL"); }
        public override void Options() { Key("SUBMENU"); }
        public override void Play() { Key("PLAY"); }
        public override void Pause() { Key("PAUSE"); }
        public override void Stop() { Key("STOP"); }
        public override void ForwardScan() { Key("FF"); }
        public override void ReverseScan() { Key("REW"); }
        public override void ForwardSkip() { Key("SKIP_NEXT"); }
        public override void ReverseSkip() { Key("SKIP_PREV"); }
        public override void Record() { Key("REC"); }
        /// <summary>
        /// Only digits 0 to 9 are sent, as "D0" to "D9"; larger numbers are ignored.
        /// </summary>
        public override void KeypadNumber(uint number) { if (number <= 9) Key("D" + number); }
        public override void ColorButton(ColorButtons color)
        {
            switch (color)
            {
                case ColorButtons.Red: Key("RED"); break;
                case ColorButtons.Green: Key("GREEN"); break;
                case ColorButtons.Yellow: Key("YELLOW"); break;
                case ColorButtons.Blue: Key("BLUE"); break;
            }
        }
        protected override void PressCustomCommand(string command) { DispatchCustomCommand(command); }
        /// <summary>
        /// The optional "Panasonic." prefix (10 characters) is removed after trimming, so "
        /// Panasonic.Apps " becomes "Apps" and sends the APPS key. Unrecognised commands and null
        /// are ignored.
        /// </summary>
        public void DispatchCustomCommand(string command)
        {
            if (command == null) return;
            command = command.Trim();
            if (command.StartsWith("Panasonic.", StringComparison.Ordinal)) command = command.Substring(10);
            switch (command)
            {
                case "TV": case "NRC_TV-ONOFF": ErrorLog.Notice("solvaDor Panasonic: custom TV dispatched"); Key("TV"); break;
                case "Apps": case "NRC_APPS-ONOFF": ErrorLog.Notice("solvaDor Panasonic: custom Apps dispatched"); Key("APPS"); break;
                case "Subtitles": case "NRC_STTL-ONOFF": ErrorLog.Notice("solvaDor Panasonic: custom Subtitles dispatched"); Key("STTL"); break;
                // App launch goes straight through Queue rather than a remote key.
                case "Netflix": case "LaunchNetflix": ErrorLog.Notice("solvaDor Panasonic: custom Netflix dispatched"); Queue(() => client.LaunchNetflix()); break;
            }
        }
        protected override void ReleaseCustomCommand(string command) { }
        public override void ChannelUp() { Key("CH_UP"); }
        public override void ChannelDown() { Key("CH_DOWN"); }
        public override void PressVolumeUp() { Key("VOLUP"); }
        public override void PressVolumeDown() { Key("VOLDOWN"); }
        public override void ReleaseVolume() { }
        public override void SetVolume(uint value) { Queue(() => client.SetVolume(value)); }
        public override void Mute() { Key("MUTE"); }
        public override void MuteOn() { Queue(() => client.SetMute(true)); }
        public override void MuteOff() { Queue(() => client.SetMute(false)); }
        public override void ArrowKey(ArrowDirections direction)
        {
            // Directions are matched by lower-cased enum name, so any other member is ignored.
            switch (direction.ToString().ToLowerInvariant())
            {
                case "up": Key("UP"); break;
                case "down": Key("DOWN"); break;
                case "left": Key("LEFT"); break;
                case "right": Key("RIGHT"); break;
            }
        }
        public override void PressArrowKey(ArrowDirections direction) { ArrowKey(direction); }
        public override void ReleaseArrowKey() { }
        public override void Select() { Key("ENTER"); }
        public override void Enter() { Key("ENTER"); }
        public override void Back() { Key("RETURN"); }
        public override void Return() { Key("RETURN"); }
    }

    /// <summary>
    /// Tracks whether control is licensed: a background check per Tick, results accepted only if
    /// the key, generation and running state still match when they arrive.
    /// </summary>
    internal sealed class PanasonicLicence
    {
        private readonly object gate = new object();
        /// <summary>
        /// Redirects are refused, so only a direct response from the requested URL is parsed.
        /// </summary>
        private readonly HttpsClient http = new HttpsClient
        {
            TimeoutEnabled = true, Timeout = 15, PeerVerification = true, HostVerification = true,
            AllowAutoRedirect = false
        };
        /// <summary>
        /// Status starts as "Checking" and the key is empty until SetKey supplies one.
        /// </summary>
        private string key = "", status = "Checking", lastReport;
        private DateTime retry = DateTime.MinValue;
        private bool running, busy, valid;
        /// <summary>
        /// Bumped by SetKey, Start and Stop; each check captures it and Finish drops the result if
        /// it has changed.
        /// </summary>
        private int generation;
        private DateTime? expiry;

        public void SetKey(string value)
        {
            lock (gate)
            {
                // Null counts as empty, and a key equal to the current one after trimming changes
                // nothing, so repeated attribute sets don't restart the check.
                var normalized = (value ?? "").Trim();
                if (normalized == key) return;
                key = normalized;
                generation++;
                valid = false;
                expiry = null;
                retry = DateTime.MinValue;
                Report("Checking");
            }
        }

        public void Start() { lock (gate) { running = true; generation++; retry = DateTime.MinValue; } }
        public void Stop() { lock (gate) { running = false; generation++; valid = false; } }
        /// <summary>
        /// Evaluated fresh on each read with the current UTC time, so a trial can lapse between
        /// polls.
        /// </summary>
        public bool Allowed { get { lock (gate) return LicencePolicy.AllowsControl(running, valid, status, expiry, DateTime.UtcNow); } }

        /// <summary>
        /// Callers hold the lock; the log line is written only when the status text changes, and
        /// trial status appends the expiry in round-trip "o" format.
        /// </summary>
        private void Report(string value)
        {
            status = value;
            if (lastReport != value)
            {
                lastReport = value;
                ErrorLog.Notice("solvaDor Panasonic licence: " + value
                    + (value == "trial" && expiry.HasValue ? "; expires UTC=" + expiry.Value.ToString("o") : ""));
            }
        }

        private static string Mac()
        {
            // Adapter 0's MAC with colon, dash and dot separators removed and upper-cased, giving
            // the form CachePath accepts.
            return (CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? "")
                .Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
        }

        private static string CachePath(string macAddress)
        {
            // The MAC must be exactly 12 hex digits, which also keeps the file name to those
            // characters; the exception is caught by Tick's outer catch and reported as
            // unavailable.
            if (macAddress.Length != 12) throw new InvalidOperationException();
            foreach (char character in macAddress) if (!Uri.IsHexDigit(character)) throw new InvalidOperationException();
            return "/user/solvador-panasonic-licences/" + macAddress + ".json";
        }

        public void Tick()
        {
            string checkedKey;
            int epoch;
            lock (gate)
            {
                // Checked on every Tick even while valid; a trial with no expiry is treated as
                // already expired.
                if (valid && status == "trial" && (!expiry.HasValue || DateTime.UtcNow >= expiry.Value))
                {
                    valid = false;
                    Report("expired");
                }
                // At most one check is in flight, a valid licence is not checked again, and retry
                // limits attempts to one a minute.
                if (!running || busy || valid || DateTime.UtcNow < retry) return;
                busy = true;
                epoch = generation;
                checkedKey = key;
                // Retry is set before any work so a failure that throws can't cause back-to-back
                // attempts.
                retry = DateTime.UtcNow.AddMinutes(1);
            }
            try
            {
                string mac = Mac();
                string cachePath = CachePath(mac);
                string cached = null;
                // An unreadable cache is not fatal; the online check still runs.
                try { if (System.IO.File.Exists(cachePath)) cached = System.IO.File.ReadAllText(cachePath); }
                catch { ErrorLog.Notice("solvaDor Panasonic licence: offline cache could not be read; trying online activation."); }
                // A cache file that validates for this MAC and key activates the licence without
                // any network request.
                if (OfflineLicence.IsValid(cached, mac, checkedKey))
                {
                    Finish(epoch, checkedKey, true, "active", null, null, mac);
                    return;
                }
                var request = new HttpsClientRequest();
                request.Url.Parse("https://licensing.example/shop/license.php");
                request.RequestType = RequestType.Post;
                request.Header.SetHeaderValue("Content-Type", "application/json");
                request.ContentSource = ContentSource.ContentString;
                // The body is compact JSON carrying the product name, the MAC and the key.
                request.ContentString = new JObject { ["product"] = "panasonic-viera", ["mac"] = mac, ["key"] = checkedKey }.ToString(Formatting.None);
                var start = http.DispatchAsync(request, (response, error) =>
                {
                    bool ok = false; string state = "unavailable"; string envelope = null; DateTime? until = null;
                    try
                    {
                        // A 403 is parsed too so the service's stated status is reported, but only
                        // a 200 with ok true can succeed.
                        if (error == HTTPS_CALLBACK_ERROR.COMPLETED && response != null && (response.Code == 200 || response.Code == 403))
                        {
                            var payload = JObject.Parse(response.ContentString);
                            state = (string)payload["status"] ?? "invalid";
                            // A trial must carry a parsable expires_at; otherwise the throw lands
                            // in the catch below and the status becomes unavailable.
                            if (state == "trial")
                            {
                                DateTime parsed;
                                if (!DateTime.TryParse((string)payload["expires_at"],
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                                    out parsed)) throw new InvalidOperationException();
                                until = parsed;
                            }
                            ok = response.Code == 200 && (bool?)payload["ok"] == true
                                && LicencePolicy.AllowsControl(true, true, state, until, DateTime.UtcNow);
                            // An active status also needs an offline envelope that validates for
                            // this MAC and key; otherwise it is downgraded to unavailable.
                            if (ok && state == "active")
                            {
                                var cache = payload["offline_license"] as JObject;
                                envelope = cache == null ? null : cache.ToString(Formatting.None);
                                if (!OfflineLicence.IsValid(envelope, mac, checkedKey))
                                {
                                    ok = false;
                                    state = "unavailable";
                                    envelope = null;
                                }
                            }
                        }
                    }
                    catch { ok = false; state = "unavailable"; }
                    Finish(epoch, checkedKey, ok, state, until, envelope, mac);
                });
                // Any dispatch result other than PENDING is handled here as a failed check.
                if (start != HttpsClient.DISPATCHASYNC_ERROR.PENDING) Finish(epoch, checkedKey, false, "unavailable", null, null, mac);
            }
            catch { Finish(epoch, checkedKey, false, "unavailable", null, null, null); }
        }

        /// <summary>
        /// Busy is cleared first, even for a stale result, so the next Tick can start another
        /// check.
        /// </summary>
        private void Finish(int epoch, string checkedKey, bool ok, string state, DateTime? until, string envelope, string mac)
        {
            lock (gate)
            {
                busy = false;
                // Results from an older generation, a changed key or a stopped licence are
                // discarded.
                if (!running || epoch != generation || checkedKey != key) return;
                if (ok && state == "active" && envelope != null)
                {
                    try
                    {
                        string cachePath = CachePath(mac);
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cachePath));
                        System.IO.File.WriteAllText(cachePath, envelope);
                        // The written file is read back and validated; a save failure is only
                        // logged and doesn't revoke the licence, since valid is set from ok below.
                        if (!OfflineLicence.IsValid(System.IO.File.ReadAllText(cachePath), mac, key)) throw new InvalidOperationException();
                    }
                    catch { ErrorLog.Notice("solvaDor Panasonic licence: paid activation valid; offline cache could not be saved."); }
                }
                valid = ok;
                // An expiry is kept only for a trial; an active licence carries none.
                expiry = ok && state == "trial" ? until : null;
                retry = DateTime.UtcNow.AddMinutes(1);
                Report(state);
            }
        }
    }

    /// <summary>
    /// Holds a 10-second window after a tuner request, during which a tuner input counts as
    /// confirmation.
    /// </summary>
    internal sealed class TunerConfirmation
    {
        private DateTime? deadline;
        internal void Request(DateTime now) { deadline = now.AddSeconds(10); }
        internal void Reset() { deadline = null; }
        internal bool Observe(string input, DateTime now)
        {
            if (!deadline.HasValue) return false;
            // Once the deadline passes the window closes without confirming.
            if (now >= deadline.Value) { Reset(); return false; }
            bool tuner = input == "TV" || input == "BS2" || input == "TVD";
            if (tuner) { Reset(); return true; }
            // An HDMI input keeps the window open while the switch may still be pending; any other
            // value, including null, closes it.
            if (input != "H1" && input != "H2" && input != "H3" && input != "H4") Reset();
            return false;
        }
    }

    internal static class TunerSelection
    {
        /// <summary>
        /// Returns true only when the tuner key was sent, false when a tuner input was already
        /// active.
        /// </summary>
        internal static bool EnsureSelected(Func<string> readInput, Action selectTuner)
        {
            string input = readInput();
            if (input == "TV" || input == "BS2" || input == "TVD") return false;
            if (input != "H1" && input != "H2" && input != "H3" && input != "H4")
                throw new InvalidOperationException("Cannot confirm TV input; tuner toggle not sent.");
            selectTuner();
            return true;
        }
    }

    /// <summary>
    /// Watches successive polled inputs to detect moving into the tuner and moving onto HDMI 2.
    /// </summary>
    internal sealed class TunerTransition
    {
        private bool? wasTuner;
        private string previousInput;
        internal bool Hdmi2Selected { get; private set; }
        internal void Reset() { wasTuner = null; previousInput = null; Hdmi2Selected = false; }
        internal bool Observe(string input)
        {
            bool tuner = input == "TV" || input == "BS2" || input == "TVD";
            bool hdmi = input == "H1" || input == "H2" || input == "H3" || input == "H4";
            // An unknown or null input resets everything, so H1, then unknown, then TV doesn't
            // count as a transition.
            if (!(tuner || hdmi)) { Reset(); return false; }
            // True only on the poll where the input changes to H2 from another known input; the
            // first reading after a reset never sets it.
            Hdmi2Selected = previousInput != null && previousInput != "H2" && input == "H2";
            previousInput = input;
            // Requires a known non-tuner reading first: H1 then TV returns true, TV then TV
            // returns false, and the first reading after a reset returns false.
            bool selected = wasTuner == false && tuner;
            wasTuner = tuner;
            return selected;
        }
    }
}
