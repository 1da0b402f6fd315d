/*
 * Sends SOAP over HTTP to a TV on port 55000. Plain actions read input, volume and mute, while key
 * presses and app launches go through an encrypted channel. Pairing must run in order: RequestPin
 * stores the TV's 16-byte challenge, then AuthorizePin derives keys from it and fills AppId and
 * EncryptionKey, which every encrypted command needs. Encrypted messages are AES-CBC over a
 * nonce-and-length header with zero padding, followed by an HMAC-SHA256 tag, all in base64.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace ObroTro.PanasonicTv
{
public sealed class PanasonicClient
{
    const string Nrc = "urn:panasonic-com:service:p00NetworkControl:1";
    const string Dmr = "urn:schemas-upnp-org:service:RenderingControl:1";
    const string Pac = "urn:panasonic-com:service:p00ProAVControlService:1";
    readonly string host;
    /// <summary>
    /// Set by RequestPin; AuthorizePin needs it and clears it on success, so each PIN needs a fresh
    /// request.
    /// </summary>
    byte[] challenge;

    /// <summary>
    /// Write-only from outside; filled by AuthorizePin or by the caller, and both must be non-blank
    /// before any encrypted command.
    /// </summary>
    public string AppId { private get; set; }
    public string EncryptionKey { private get; set; }
    /// <summary>
    /// Time of the last toggle actually sent; Power ignores calls for 10 seconds after it.
    /// </summary>
    DateTime lastPowerCommand = DateTime.MinValue;

    public PanasonicClient(string host)
    {
        IPAddress address;
        // Only IP literals pass; host names throw here.
        if (!IPAddress.TryParse(host, out address))
            throw new ArgumentException("Invalid TV address");
        this.host = host;
    }

    static string Escape(string s)
    {
        return System.Security.SecurityElement.Escape(s);
    }

    public static string Field(XElement root, string name)
    {
        // Matches on local name only, ignoring namespaces, and returns the first hit in document
        // order including the root itself, or null.
        return root.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
    }

    /// <summary>
    /// The urn and action go in raw and parameters is raw XML, so callers must escape any text they
    /// embed.
    /// </summary>
    XElement Soap(string path, string urn, string action, string parameters)
    {
        var body = Encoding.UTF8.GetBytes(
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
            "<u:" + action + " xmlns:u=\"" + urn + "\">" + parameters + "</u:" + action + ">" +
            "</s:Body></s:Envelope>");
        var request = (HttpWebRequest)WebRequest.Create("http://" + host + ":55000/" + path);
        request.Proxy = null;
        request.Method = "POST";
        request.ContentType = "text/xml; charset=utf-8";
        request.Headers["SOAPAction"] = "\"" + urn + "#" + action + "\"";
        // Four-second timeouts and no keep-alive: each call opens a fresh connection.
        request.Timeout = 4000;
        request.ReadWriteTimeout = 4000;
        request.KeepAlive = false;
        request.ContentLength = body.Length;
        using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        // A non-success HTTP status makes GetResponse throw WebException, which PowerState reads
        // to detect a 400.
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var reader = XmlReader.Create(stream,
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 262144 }))
        {
            var result = XElement.Load(reader);
            // A reply that parses but holds an errorCode element anywhere counts as failure.
            if (Field(result, "errorCode") != null) throw new InvalidOperationException("TV rejected request");
            return result;
        }
    }

    public string Input()
    {
        var value = Field(Soap("pac/control_0", Pac, "X_SendInquiryCmd",
            "<X_InquiryCmdType>PAC_QMI</X_InquiryCmdType>"), "X_InquiryCmdResult");
        if (value == null || !value.StartsWith("QMI:")) throw new InvalidOperationException("Invalid input feedback");
        // Strips the prefix, so "QMI:XYZ" returns "XYZ".
        return value.Substring(4);
    }

    /// <summary>
    /// True if the input query answers, false only on HTTP 400, null for any other failure,
    /// including timeouts and rejected replies.
    /// </summary>
    public bool? PowerState()
    {
        try
        {
            Input();
            return true;
        }
        catch (WebException ex)
        {
            // A null Response, as on a timeout, falls through to unknown.
            using (var response = ex.Response as HttpWebResponse)
            {
                if (response != null && response.StatusCode == HttpStatusCode.BadRequest)
                    return false;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public uint Volume()
    {
        uint volume;
        // A missing CurrentVolume fails TryParse, and values above 100 are rejected, so callers
        // only see 0 to 100.
        if (!uint.TryParse(Field(Soap("dmr/control_0", Dmr, "GetVolume",
            "<InstanceID>0</InstanceID><Channel>Master</Channel>"), "CurrentVolume"), out volume) || volume > 100)
            throw new InvalidOperationException("Invalid volume");
        return volume;
    }

    public bool Muted()
    {
        string value = Field(Soap("dmr/control_0", Dmr, "GetMute",
            "<InstanceID>0</InstanceID><Channel>Master</Channel>"), "CurrentMute");
        // Anything other than "0" or "1", including a missing field, throws.
        if (value != "0" && value != "1") throw new InvalidOperationException("Invalid mute state");
        return value == "1";
    }

    public void SetMute(bool value)
    {
        Soap("dmr/control_0", Dmr, "SetMute",
            "<InstanceID>0</InstanceID><Channel>Master</Channel><DesiredMute>" + (value ? "1" : "0") + "</DesiredMute>");
    }

    public void SetVolume(uint value)
    {
        if (value > 100) throw new ArgumentOutOfRangeException("value");
        Soap("dmr/control_0", Dmr, "SetVolume",
            "<InstanceID>0</InstanceID><Channel>Master</Channel><DesiredVolume>" + value.ToString() + "</DesiredVolume>");
    }

    public static byte[] SessionKey(byte[] iv)
    {
        if (iv.Length != 16) throw new ArgumentException("Invalid key length");
        var key = new byte[16];
        // Swaps the byte pairs in every 4-byte group: IV bytes A,B,C,D become key bytes C,D,A,B.
        for (int i = 0; i < 16; i += 4) { key[i] = iv[i + 2]; key[i + 1] = iv[i + 3]; key[i + 2] = iv[i]; key[i + 3] = iv[i + 1]; }
        return key;
    }

    public static string Encrypt(string text, byte[] key, byte[] iv, byte[] macKey)
    {
        var body = Encoding.GetEncoding(28591).GetBytes(text);
        int total = 16 + body.Length;
        // Always adds 1 to 16 zero bytes: a 20-byte body gives total 36 and 48 bytes, while a
        // 16-byte body gives total 32 and still 48, a whole extra block.
        var padded = new byte[total + (16 - total % 16)];
        using (var rng = RandomNumberGenerator.Create())
        {
            var nonce = new byte[12];
            rng.GetBytes(nonce);
            Buffer.BlockCopy(nonce, 0, padded, 0, 12);
        }
        // Bytes 12 to 15 hold the body length big-endian; a 20-byte body writes 00 00 00 14.
        padded[12] = (byte)(body.Length >> 24); padded[13] = (byte)(body.Length >> 16);
        padded[14] = (byte)(body.Length >> 8); padded[15] = (byte)body.Length;
        Buffer.BlockCopy(body, 0, padded, 16, body.Length);
        byte[] encrypted;
        using (var aes = Aes.Create())
        {
            aes.Key = key; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.None;
            using (var encryptor = aes.CreateEncryptor()) encrypted = encryptor.TransformFinalBlock(padded, 0, padded.Length);
        }
        byte[] signature;
        // The tag covers the ciphertext only and is appended after it.
        using (var mac = new HMACSHA256(macKey)) signature = mac.ComputeHash(encrypted);
        return Convert.ToBase64String(encrypted.Concat(signature).ToArray());
    }

    public static XElement Decrypt(string text, byte[] key, byte[] iv, byte[] macKey)
    {
        var bytes = Convert.FromBase64String(text);
        // At least 32 bytes of ciphertext plus the 32-byte tag, with ciphertext in whole AES
        // blocks.
        if (bytes.Length < 64 || (bytes.Length - 32) % 16 != 0) throw new InvalidOperationException("Invalid encrypted response");
        int cipherLength = bytes.Length - 32;
        byte[] expected;
        using (var mac = new HMACSHA256(macKey)) expected = mac.ComputeHash(bytes, 0, cipherLength);
        int diff = 0;
        // Every byte is compared regardless of earlier mismatches, so timing does not show where
        // the tag differs.
        for (int i = 0; i < 32; i++) diff |= expected[i] ^ bytes[cipherLength + i];
        if (diff != 0) throw new InvalidOperationException("Response authentication failed");
        byte[] plain;
        using (var aes = Aes.Create())
        {
            aes.Key = key; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.None;
            using (var decryptor = aes.CreateDecryptor()) plain = decryptor.TransformFinalBlock(bytes, 0, cipherLength);
        }
        // Skips the 16-byte nonce-and-length header and trims trailing zero padding; the length
        // field is not used.
        string xml = Encoding.GetEncoding(28591).GetString(plain, 16, plain.Length - 16).TrimEnd('\0');
        // The wrapper lets a reply with several top-level elements load as one tree for Field.
        using (var reader = XmlReader.Create(new StringReader("<result>" + xml + "</result>"),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) return XElement.Load(reader);
    }

    public void Key(string command)
    {
        EncryptedNrc("X_SendKey", "<X_KeyEvent>" + Escape(command) + "</X_KeyEvent>");
    }

    public void LaunchNetflix()
    {
        EncryptedNrc("X_LaunchApp", "<X_AppType>vc_app</X_AppType><X_LaunchKeyword>product_id=0010000200000001</X_LaunchKeyword>");
    }

    /// <summary>
    /// Each command costs two round trips: one for a session id, one carrying the encrypted command
    /// with fixed sequence number 2.
    /// </summary>
    void EncryptedNrc(string action, string arguments)
    {
        if (string.IsNullOrWhiteSpace(AppId) || string.IsNullOrWhiteSpace(EncryptionKey))
            throw new InvalidOperationException("Pairing required");
        // The stored keyword is the CBC IV; the AES key is its pair-swapped form and the HMAC key
        // is the IV repeated to 32 bytes.
        var iv = Convert.FromBase64String(EncryptionKey);
        var key = SessionKey(iv);
        var macKey = iv.Concat(iv).ToArray();
        var initialArguments = "<X_ApplicationId>" + Escape(AppId) + "</X_ApplicationId>";
        var session = Soap("nrc/control_0", Nrc, "X_GetEncryptSessionId",
            initialArguments + "<X_EncInfo>" + Encrypt(initialArguments, key, iv, macKey) + "</X_EncInfo>");
        string sessionId = Field(Decrypt(Field(session, "X_EncResult"), key, iv, macKey), "X_SessionId");
        if (string.IsNullOrEmpty(sessionId)) throw new InvalidOperationException("Session not accepted");
        var command = "<X_SessionId>" + Escape(sessionId) + "</X_SessionId><X_SequenceNumber>00000002</X_SequenceNumber><X_OriginalCommand><u:" +
            action + " xmlns:u=\"" + Nrc + "\">" + arguments + "</u:" + action + "></X_OriginalCommand>";
        session = Soap("nrc/control_0", Nrc, "X_EncryptedCommand",
            initialArguments + "<X_EncInfo>" + Encrypt(command, key, iv, macKey) + "</X_EncInfo>");
        XElement result = Decrypt(Field(session, "X_EncResult"), key, iv, macKey);
        // Errors inside the encrypted reply show only after decryption, so they are checked here
        // as well as by Soap.
        if (Field(result, "errorCode") != null) throw new InvalidOperationException("Command rejected");
    }

    public void Power(bool on)
    {
        // A request for on at t=0 toggles, one for off at t=5 is dropped, and one at t=12 queries
        // the TV again.
        if ((DateTime.UtcNow - lastPowerCommand).TotalSeconds < 10) return;
        bool? state = PowerState();
        // Only a toggle key exists, so a press with unknown state could switch the wrong way;
        // throwing avoids that.
        if (state == null) throw new InvalidOperationException("Power unknown; toggle suppressed");
        if (state.Value != on)
        {
            Key("NRC_POWER-ONOFF");
            lastPowerCommand = DateTime.UtcNow;
        }
    }

    public void RequestPin()
    {
        challenge = Convert.FromBase64String(Field(Soap("nrc/control_0", Nrc, "X_DisplayPinCode",
            "<X_DeviceName>obroTro</X_DeviceName>"), "X_ChallengeKey"));
        if (challenge.Length != 16) throw new InvalidOperationException("Invalid pairing challenge");
    }

    public string[] AuthorizePin(string pin)
    {
        if (challenge == null || pin.Length != 4 || pin.Any(c => c < '0' || c > '9'))
            throw new ArgumentException("Request a new PIN and enter its four digits");
        var key = new byte[16];
        // AES key: each 4-byte group of the challenge reversed and bit-inverted, so 01 02 03 04
        // becomes FB FC FD FE.
        for (int i = 0; i < 16; i += 4)
            for (int j = 0; j < 4; j++) key[i + j] = (byte)~challenge[i + 3 - j];
        var macKeyMask = new byte[] { 0x09, 0xC4, 0x2B, 0xED, 0x8C, 0x95, 0xF1, 0xBD, 0x5E, 0x56, 0xB5, 0x9B, 0x2A, 0x20, 0xAC, 0x55,
            0xED, 0x3A, 0xBB, 0xFB, 0x91, 0xC7, 0x7F, 0xA1, 0xC0, 0xF9, 0x83, 0xEC, 0x2A, 0x41, 0x58, 0x50 };
        var macKey = new byte[32];
        int[] map = { 2, 3, 0, 1 };
        // HMAC key: the 32-byte mask XORed with the challenge read in SessionKey's pair-swapped
        // order; & 15 wraps indices so the challenge is used twice.
        for (int i = 0; i < 32; i++) macKey[i] = (byte)(macKeyMask[i] ^ challenge[(i / 4 * 4 + map[i % 4]) & 15]);
        var request = Encrypt("<X_PinCode>" + pin + "</X_PinCode>", key, challenge, macKey);
        var response = Soap("nrc/control_0", Nrc, "X_RequestAuth", "<X_AuthInfo>" + request + "</X_AuthInfo>");
        var result = Decrypt(Field(response, "X_AuthResult"), key, challenge, macKey);
        string appId = Field(result, "X_ApplicationId");
        string keyword = Field(result, "X_Keyword");
        // The keyword must decode to 16 bytes because EncryptedNrc later uses it as the IV.
        if (string.IsNullOrEmpty(appId) || Convert.FromBase64String(keyword).Length != 16)
            throw new InvalidOperationException("Pairing response incomplete");
        AppId = appId;
        EncryptionKey = keyword;
        challenge = null;
        return new[] { appId, keyword };
    }
}
}
