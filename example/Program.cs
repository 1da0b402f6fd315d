// A Crestron program's part, and no more: pairs with a TV, or loads the driver, connects it and
// calls the driver member named on each line of stdin until "quit".
using System;
using System.Linq;
using System.Net;
using Crestron.RAD.Common.Attributes.Programming;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ObroTro.PanasonicTv;

namespace Example
{
    /// <summary>
    /// Chooses its mode from the arguments: "pair &lt;ip&gt;" runs the two-step PIN exchange and
    /// prints the two values the TV grants. Three or four arguments build a driver on port 55000,
    /// log every state change and every ProgrammableEvent-marked event, connect, and turn stdin
    /// lines into reflective calls on the driver's public methods.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "pair")
            {
                var client = new PanasonicClient(args[1]);
                client.RequestPin();
                Console.Write("PIN shown on the TV: ");
                var pairing = client.AuthorizePin(Console.ReadLine().Trim());
                Console.WriteLine("ApplicationId " + pairing[0] + "\nEncryptionKey " + pairing[1]);
                return;
            }
            if (args.Length < 3)
            {
                Console.WriteLine("usage: pair <ip> | <ip> <ApplicationId> <EncryptionKey> [LicenseKey]");
                return;
            }
            using (var driver = new PanasonicDriver())
            {
                driver.Initialize(IPAddress.Parse(args[0]), 55000);
                driver.SetUserAttribute("ApplicationId", args[1]);
                driver.SetUserAttribute("EncryptionKey", args[2]);
                // The licence key is optional and goes in as an empty string when absent; all
                // three attributes are set before Connect.
                driver.SetUserAttribute("LicenseKey", args.Length > 3 ? args[3] : "");
                // StringEnumConverter makes enum values inside the state objects print as names
                // rather than numbers.
                driver.StateChangedEvent += (state, value) => Console.WriteLine("state " + state + ": " + JsonConvert.SerializeObject(value, new StringEnumConverter()));
                foreach (var programmable in typeof(PanasonicDriver).GetEvents())
                {
                    var attribute = programmable.GetCustomAttributes(typeof(ProgrammableEventAttribute), false).FirstOrDefault() as ProgrammableEventAttribute;
                    // The handler is cast to Action, so each marked event must have that delegate
                    // type, or AddEventHandler throws.
                    if (attribute != null) programmable.AddEventHandler(driver, (Action)(() => Console.WriteLine("event: " + attribute.Name)));
                }
                driver.Connect();
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A line matches a public method by name, ignoring case, and by having one
                    // parameter per following word; the first such method wins, so "setvolume 30"
                    // picks a one-parameter SetVolume.
                    var method = words.Length == 0 ? null : typeof(PanasonicDriver).GetMethods().FirstOrDefault(m =>
                        string.Equals(m.Name, words[0], StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == words.Length - 1);
                    if (method == null) { Console.WriteLine("no such command: " + line); continue; }
                    // Enum parameters are parsed by name, ignoring case; other types go through
                    // Convert.ChangeType, so "30" becomes 30 for a uint parameter.
                    var arguments = method.GetParameters().Select((p, i) => p.ParameterType.IsEnum
                        ? Enum.Parse(p.ParameterType, words[i + 1], true) : Convert.ChangeType(words[i + 1], p.ParameterType)).ToArray();
                    method.Invoke(driver, arguments);
                }
                driver.Disconnect();
            }
        }
    }
}
