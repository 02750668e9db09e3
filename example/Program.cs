// The library's example: prints what the control server cache and the service browser report.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TALDEZA.LanteTro;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var seconds = 30;
            var peripherals = false;
            var wsDiscovery = false;
            string hardLink = null, reflect = null, user = null, password = null;
            // Each option that takes a value reads it with args[++i], which also skips that value
            // in the loop. A value-taking option given last makes args[++i] throw
            // IndexOutOfRangeException. A non-number after --seconds makes int.Parse throw. Any
            // unknown argument prints the usage line and returns before anything is loaded or
            // started.
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--seconds": seconds = int.Parse(args[++i]); break;
                    case "--peripherals": peripherals = true; break;
                    case "--wsd": wsDiscovery = true; break;
                    case "--hardlink": hardLink = args[++i]; break;
                    case "--reflect": reflect = args[++i]; break;
                    case "--user": user = args[++i]; break;
                    case "--password": password = args[++i]; break;
                    default:
                        Console.Error.WriteLine("Example [--seconds 30] [--peripherals] [--wsd] [--hardlink IP] [--reflect URL --user U --password P]");
                        return;
                }
            }

            // The saved hard links are loaded before discovery starts, as HardLinkList does.
            HardLinkManager.Load();
            if (hardLink != null)
            {
                HardLinkManager.Links.Add(new HardLink { IpAddress = hardLink, IsEnabled = true });
                HardLinkManager.Save();
            }

            if (reflect != null)
            {
                // Wait blocks until sign-in ends, and SignInAsync replaces Token, so the next line
                // reads this attempt's result. A user or password that was not given is passed as
                // null.
                Session.Singleton.SignInAsync(new Uri(reflect), user, password).Wait();
                Console.WriteLine(Session.Singleton.IsActive ? "Signed in to " + reflect : "Sign-in refused: " + Session.Singleton.Token.Error);
            }

            var cache = new ControlServerCache(new ConsoleLogger());
            // Both handlers are attached before cache.Start and the browser calls below, so
            // changes raised as discovery begins are already printed.
            cache.Changed += (s, e) => Console.WriteLine(
                $"Cache {e.Change}: Id={e.Server.Id} PrimaryName={e.Server.PrimaryName} IPString={e.Server.IPString} " +
                $"DesignName={e.Server.DesignName} State={e.Server.State} Path={e.Server.Path}");
            ServiceBrowser.Singleton.ServiceChanged += (s, e) => Console.WriteLine(
                $"Service {e.Change}: {e.Service.Name} DeviceType={e.Service.DeviceType} Ips={string.Join(",", e.Service.Ips)} State={e.Service.State} " +
                string.Join(" ", (e.Service.TextRecord ?? new Dictionary<string, string>()).Select(kv => $"{kv.Key}={kv.Value}")));
            cache.Start();
            if (peripherals)
                ServiceBrowser.Singleton.PeripheralDiscoveryCountIncrement();
            if (wsDiscovery)
                ServiceBrowser.Singleton.StartWSDiscovery();

            // The main thread only waits here while the handlers print changes.
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            cache.Stop();
            ServiceBrowser.Singleton.Stop();
        }
    }
}
