// Stand-in for Crestron's SIMPL# SDK (Crestron.SimplSharp.Net.Https): the HTTPS client the licence
// check calls, making the real request through .NET's HTTP client.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.Net.Https
{
    public enum RequestType { Post }
    public enum ContentSource { ContentString }
    public enum HTTPS_CALLBACK_ERROR { COMPLETED, FAILED }

    public sealed class UrlParser
    {
        string url;
        public void Parse(string value) { url = value; }
        public override string ToString() { return url; }
    }

    public sealed class HttpsHeaders : Dictionary<string, string>
    {
        public void SetHeaderValue(string name, string value) { this[name] = value; }
    }

    public sealed class HttpsClientRequest
    {
        public UrlParser Url { get; } = new UrlParser();
        public RequestType RequestType { get; set; }
        public HttpsHeaders Header { get; } = new HttpsHeaders();
        public ContentSource ContentSource { get; set; }
        public string ContentString { get; set; }
    }

    public sealed class HttpsClientResponse
    {
        public int Code { get; set; }
        public string ContentString { get; set; }
    }

    public sealed class HttpsClient
    {
        public enum DISPATCHASYNC_ERROR { PENDING }

        public bool TimeoutEnabled { get; set; }
        public int Timeout { get; set; }
        public bool PeerVerification { get; set; }
        public bool HostVerification { get; set; }
        public bool AllowAutoRedirect { get; set; }

        public DISPATCHASYNC_ERROR DispatchAsync(HttpsClientRequest request, Action<HttpsClientResponse, HTTPS_CALLBACK_ERROR> callback)
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = AllowAutoRedirect,
                ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => errors == SslPolicyErrors.None ||
                    !PeerVerification || !HostVerification && errors == SslPolicyErrors.RemoteCertificateNameMismatch
            };
            var client = new HttpClient(handler) { Timeout = TimeoutEnabled ? TimeSpan.FromSeconds(Timeout) : System.Threading.Timeout.InfiniteTimeSpan };
            var outgoing = new HttpRequestMessage(new HttpMethod(request.RequestType.ToString().ToUpperInvariant()), request.Url.ToString())
            {
                Content = new StringContent(request.ContentString ?? "")
            };
            foreach (var header in request.Header)
                if (!outgoing.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    outgoing.Content.Headers.Remove(header.Key);
                    outgoing.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            Task.Run(async () =>
            {
                HttpsClientResponse response = null;
                try
                {
                    using (client)
                    using (var reply = await client.SendAsync(outgoing))
                        response = new HttpsClientResponse { Code = (int)reply.StatusCode, ContentString = await reply.Content.ReadAsStringAsync() };
                }
                catch (Exception) { }
                callback(response, response == null ? HTTPS_CALLBACK_ERROR.FAILED : HTTPS_CALLBACK_ERROR.COMPLETED);
            });
            return DISPATCHASYNC_ERROR.PENDING;
        }
    }
}
