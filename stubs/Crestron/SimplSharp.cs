// Stand-in for Crestron's SIMPL# SDK (Crestron.SimplSharp): only the members the driver calls,
// doing the real work on this machine: the console log, its MAC address, and RSA.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// Maps the few SIMPL# calls onto .NET: notices go to the console, the MAC address is the first
    /// six-byte physical address found, lower-case and colon-separated, with both arguments
    /// ignored, and RSA checks use PKCS#1 padding.
    /// </summary>
    public static class ErrorLog
    {
        public static void Notice(string message) { Console.WriteLine(message); }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => n.GetPhysicalAddress().GetAddressBytes()).FirstOrDefault(b => b.Length == 6);
            return address == null ? null : string.Join(":", address.Select(b => b.ToString("x2")));
        }
    }
}

namespace Crestron.SimplSharp.Cryptography
{
    public struct RSAParameters
    {
        public byte[] Modulus;
        public byte[] Exponent;
    }

    public sealed class RSACryptoServiceProvider : IDisposable
    {
        readonly System.Security.Cryptography.RSA rsa = System.Security.Cryptography.RSA.Create();

        public void ImportParameters(RSAParameters parameters)
        {
            rsa.ImportParameters(new System.Security.Cryptography.RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent });
        }

        public bool VerifyData(byte[] data, string hashAlgorithm, byte[] signature)
        {
            return rsa.VerifyData(data, signature, new System.Security.Cryptography.HashAlgorithmName(hashAlgorithm),
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }

        public void Dispose() { rsa.Dispose(); }
    }
}

namespace Crestron.SimplSharp.Reflection { }
namespace Crestron.SimplSharp.CrestronSockets { }
namespace Crestron.SimplSharp.CrestronIO { }
