// Stand-in for a Panasonic Viera TV, a device that is not rebuilt: it answers the driver's SOAP
// calls on 127.0.0.1:55000 from a state it keeps (power, input, volume, mute, paired applications).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using ObroTro.PanasonicTv;

namespace VieraTv
{
    public sealed class Television
    {
        static readonly byte[] MacKeyMask = { 0x09, 0xC4, 0x2B, 0xED, 0x8C, 0x95, 0xF1, 0xBD, 0x5E, 0x56, 0xB5, 0x9B, 0x2A, 0x20, 0xAC, 0x55,
            0xED, 0x3A, 0xBB, 0xFB, 0x91, 0xC7, 0x7F, 0xA1, 0xC0, 0xF9, 0x83, 0xEC, 0x2A, 0x41, 0x58, 0x50 };
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, byte[]> applications = new Dictionary<string, byte[]>();
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        byte[] challenge;

        public bool On { get; set; } = true;
        public string Input { get; set; } = "H1";
        public uint Volume { get; set; } = 20;
        public bool Muted { get; set; }
        public string Pin { get; private set; }
        public int Commands { get; private set; }

        public void Start()
        {
            listener.Prefixes.Add("http://127.0.0.1:55000/");
            listener.Start();
            new Thread(() => { while (true) Answer(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext context)
        {
            string body;
            try
            {
                var call = XElement.Load(context.Request.InputStream).Descendants().First(e => e.Parent.Name.LocalName == "Body");
                var result = Act(call);
                if (result == null) context.Response.StatusCode = 400;
                body = "<u:" + call.Name.LocalName + "Response xmlns:u=\"" + call.Name.NamespaceName + "\">" + result + "</u:" + call.Name.LocalName + "Response>";
            }
            catch (Exception ex)
            {
                Console.WriteLine("Viera TV: refused, " + ex.Message);
                context.Response.StatusCode = 500;
                body = "<s:Fault><detail><UPnPError><errorCode>401</errorCode><errorDescription>" + ex.Message + "</errorDescription></UPnPError></detail></s:Fault>";
            }
            var bytes = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + body + "</s:Body></s:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        string Act(XElement call)
        {
            Func<string, string> argument = name => PanasonicClient.Field(call, name);
            switch (call.Name.LocalName)
            {
                case "X_SendInquiryCmd": return On ? "<X_InquiryCmdResult>QMI:" + Input + "</X_InquiryCmdResult>" : null;
                case "GetVolume": return "<CurrentVolume>" + Volume + "</CurrentVolume>";
                case "GetMute": return "<CurrentMute>" + (Muted ? "1" : "0") + "</CurrentMute>";
                case "SetMute": Muted = argument("DesiredMute") == "1"; return "";
                case "SetVolume":
                    var volume = uint.Parse(argument("DesiredVolume"));
                    if (volume > 100) throw new ArgumentOutOfRangeException("DesiredVolume");
                    Volume = volume;
                    return "";
                case "X_DisplayPinCode":
                    // Each call replaces any earlier challenge and PIN with a fresh 16-byte
                    // challenge and a four-digit PIN. The PIN goes to the console and to the Pin
                    // property, where the tests read it, instead of onto the screen as on a real
                    // set.
                    challenge = RandomNumberGenerator.GetBytes(16);
                    Pin = RandomNumberGenerator.GetInt32(10000).ToString("D4");
                    Console.WriteLine("Viera TV: PIN " + Pin);
                    return "<X_ChallengeKey>" + Convert.ToBase64String(challenge) + "</X_ChallengeKey>";
                case "X_RequestAuth": return Authorize(argument("X_AuthInfo"));
                case "X_GetEncryptSessionId":
                    return Encrypted(call, request => "<X_SessionId>" + (sessions[argument("X_ApplicationId")] = Guid.NewGuid().ToString("N")) + "</X_SessionId>");
                case "X_EncryptedCommand":
                    return Encrypted(call, request =>
                    {
                        string session;
                        if (!sessions.TryGetValue(argument("X_ApplicationId"), out session) || PanasonicClient.Field(request, "X_SessionId") != session)
                            throw new InvalidOperationException("Unknown session");
                        Commands++;
                        var command = request.Descendants().First(e => e.Parent.Name.LocalName == "X_OriginalCommand");
                        if (command.Name.LocalName == "X_SendKey") Press(PanasonicClient.Field(command, "X_KeyEvent"));
                        else Console.WriteLine("Viera TV: " + command.Name.LocalName + " " + PanasonicClient.Field(command, "X_LaunchKeyword"));
                        return "<X_OriginalResult/>";
                    });
                default: throw new InvalidOperationException("Unknown action");
            }
        }

        string Authorize(string info)
        {
            if (challenge == null) throw new InvalidOperationException("No PIN requested");
            var key = new byte[16];
            for (int i = 0; i < 16; i += 4)
                for (int j = 0; j < 4; j++) key[i + j] = (byte)~challenge[i + 3 - j];
            var macKey = new byte[32];
            int[] map = { 2, 3, 0, 1 };
            for (int i = 0; i < 32; i++) macKey[i] = (byte)(MacKeyMask[i] ^ challenge[(i / 4 * 4 + map[i % 4]) & 15]);
            if (PanasonicClient.Field(PanasonicClient.Decrypt(info, key, challenge, macKey), "X_PinCode") != Pin)
                throw new InvalidOperationException("Wrong PIN");
            var id = Guid.NewGuid().ToString("N");
            applications[id] = RandomNumberGenerator.GetBytes(16);
            var answer = PanasonicClient.Encrypt("<X_ApplicationId>" + id + "</X_ApplicationId><X_Keyword>" +
                Convert.ToBase64String(applications[id]) + "</X_Keyword>", key, challenge, macKey);
            challenge = null;
            return "<X_AuthResult>" + answer + "</X_AuthResult>";
        }

        string Encrypted(XElement call, Func<XElement, string> act)
        {
            byte[] iv;
            if (!applications.TryGetValue(PanasonicClient.Field(call, "X_ApplicationId"), out iv))
                throw new InvalidOperationException("Unknown application");
            var key = PanasonicClient.SessionKey(iv);
            var macKey = iv.Concat(iv).ToArray();
            var result = act(PanasonicClient.Decrypt(PanasonicClient.Field(call, "X_EncInfo"), key, iv, macKey));
            return "<X_EncResult>" + PanasonicClient.Encrypt(result, key, iv, macKey) + "</X_EncResult>";
        }

        void Press(string key)
        {
            var hdmi = Regex.Match(key, "^NRC_HDMI([1-4])-ONOFF$");
            if (hdmi.Success) Input = "H" + hdmi.Groups[1].Value;
            else if (key == "NRC_TV-ONOFF") Input = "TV";
            else if (key == "NRC_POWER-ONOFF") On = !On;
            else if (key == "NRC_VOLUP-ONOFF") Volume = Math.Min(100, Volume + 1);
            else if (key == "NRC_VOLDOWN-ONOFF") Volume = Volume == 0 ? 0 : Volume - 1;
            else if (key == "NRC_MUTE-ONOFF") Muted = !Muted;
            else Console.WriteLine("Viera TV: key " + key);
        }
    }
}
