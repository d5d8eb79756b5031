/*
 * Covers RemoteAccessHub: picking a reachable address for a profile, writing an .rdp file and
 * starting mstsc, and keeping a profile's VNC secret out of remote.json in plain form.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EnlaceLAN.Tests
{
    public class RemoteAccessTests
    {
        [Fact]
        public void RouteTakesTheAlternateAddressWhenTheFirstDoesNotAnswer()
        {
            var listener = new TcpListener(IPAddress.Parse(Host.Address()), 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var hub = new RemoteAccessHub(new Store(Host.Temp()));
                RemoteRoute route = hub.Route(new RemoteProfile { Address = "127.0.0.1", AlternateAddress = Host.Address() }, port);
                Assert.Equal(Host.Address(), route.Address);
                Assert.Equal(port, route.Port);
                Assert.Contains(Host.Address(), route.Interface);
                Assert.Equal("red local", route.Via);
                // With no alternate, the refusal surfaces as a plain IOException.
                IOException refused = Assert.Throws<IOException>(() => hub.Route(new RemoteProfile { Address = "127.0.0.1" }, port));
                Assert.IsNotType<VpnStoppedException>(refused);
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void OpeningRdpWritesTheRdpFileAndStartsMstsc()
        {
            // A listener on 3389 at the host address gives OpenRdp a reachable RDP port.
            var listener = new TcpListener(IPAddress.Parse(Host.Address()), 3389);
            listener.Start();
            string previous = Directory.GetCurrentDirectory(), folder = Host.Temp();
            try
            {
                // stubs/mstsc.exe, on PATH, logs to its working folder.
                Directory.SetCurrentDirectory(folder);
                var store = new Store(Host.Temp());
                var profile = new RemoteProfile { Address = Host.Address(), RdpUser = "ana" };
                new RemoteAccessHub(store).OpenRdp(profile);
                // The .rdp file is named after the profile id and written in the store's folder.
                string rdp = Path.Combine(store.DirectoryPath, profile.Id + ".rdp");
                string log = Host.WaitFor(Path.Combine(folder, "mstsc.log"), "username");
                Assert.Contains("mstsc.exe " + rdp, log);
                Assert.Contains("full address:s:" + Host.Address() + ":3389", log);
                Assert.Contains("username:s:ana", File.ReadAllText(rdp));
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
                listener.Stop();
            }
        }

        [Fact]
        public void RemoteJsonKeepsTheVncSecretOnlyProtected()
        {
            var store = new Store(Host.Temp());
            var profile = new RemoteProfile { Name = "Sala", VncSecret = "secreto-vnc" };
            new RemoteAccessHub(store).Save(profile);
            Assert.DoesNotContain("secreto-vnc", File.ReadAllText(Path.Combine(store.DirectoryPath, "remote.json")));
            // A fresh hub reading remote.json still recovers the secret.
            Assert.Equal("secreto-vnc", new RemoteAccessHub(store).Profile(profile.Id, "", "").VncSecret);
        }
    }
}
