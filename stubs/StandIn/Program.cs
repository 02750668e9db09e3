// Runs a stand-in: a device on the QDP network with its management API, or the cloud service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TALDEZA.LanteTro.StandIn
{
    public static class Program
    {
        private const string Usage = @"StandIn device [--address 10.77.0.2] [--name Core1] [--type core] [--part-number P]
               [--design-code C] [--design-name N] [--state Error] [--http-port 80 (0: none)]
               [--system-name S] [--user admin] [--password admin] [--role admin] [--firmware-file F]
StandIn cloud [--address 127.0.0.1] [--port 8080] [--user U] [--password P]
               [--cores-file F] [--firmware-file F]";

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 1; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            string Option(string name, string value) => options.TryGetValue(name, out var given) ? given : value;
            var mode = args.Length > 0 ? args[0] : "";

            if (mode == "device")
            {
                var address = IPAddress.Parse(Option("address", "10.77.0.2"));
                var name = Option("name", "Core1");
                new QdpDevice
                {
                    Address = address,
                    Name = name,
                    Type = Option("type", "core"),
                    PartNumber = Option("part-number", null),
                    DesignCode = Option("design-code", null),
                    DesignName = Option("design-name", null),
                    State = Option("state", null)
                }.Start();
                var port = int.Parse(Option("http-port", "80"));
                if (port != 0)
                {
                    var firmwareFile = Option("firmware-file", null);
                    new DeviceApi
                    {
                        Name = name,
                        SystemName = Option("system-name", name),
                        PartNumber = Option("part-number", null),
                        User = Option("user", "admin"),
                        Password = Option("password", "admin"),
                        Role = Option("role", "admin"),
                        Firmware = firmwareFile == null ? new JObject() : JObject.Parse(File.ReadAllText(firmwareFile))
                    }.Start($"http://{address}:{port}/");
                }
            }
            else if (mode == "cloud")
            {
                new CloudApi
                {
                    User = Option("user", "admin"),
                    Password = Option("password", "admin"),
                    CoresFile = Option("cores-file", null),
                    FirmwareFile = Option("firmware-file", null)
                }.Start($"http://{Option("address", "127.0.0.1")}:{Option("port", "8080")}/");
            }
            else
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            Console.WriteLine($"StandIn {mode} running; stop it with a signal.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
