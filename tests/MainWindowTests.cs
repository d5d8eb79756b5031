using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EnlaceLAN.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void UiSmokeModePasses()
        {
            Assert.StartsWith("PASS: ", Host.Run("--ui-smoke"));
        }

        [Fact]
        public void PermissionUiSmokeModePasses()
        {
            Assert.StartsWith("PASS: ", Host.Run("--permission-ui-smoke"));
        }

        [Fact]
        public void DiscoveryListsAWellFormedAnnouncementOnly()
        {
            var store = new Store(Host.Temp());
            using (var engine = new Engine(store))
            using (var sender = new UdpClient())
            {
                engine.Start();
                string peer = Crypto.RandomHex(16), malformed = Crypto.RandomHex(16);
                string name = Convert.ToBase64String(Encoding.UTF8.GetBytes("Vecino"));
                var target = new IPEndPoint(IPAddress.Parse(Host.Address()), 49371);
                foreach (string announcement in new[]
                {
                    "ENLACELAN|2|" + peer + "|" + name + "|" + engine.Identity.PublicKey,
                    "ENLACELAN|2|" + malformed + "|" + name,
                    "ENLACELAN|2|" + store.Data.Id + "|" + name + "|" + engine.Identity.PublicKey
                })
                {
                    byte[] data = Encoding.ASCII.GetBytes(announcement);
                    sender.Send(data, data.Length, target);
                }
                for (int i = 0; i < 30 && engine.Candidates().Count == 0; i++) Thread.Sleep(100);
                Thread.Sleep(300);
                Candidate found = engine.Candidates().Single();
                Assert.Equal(peer, found.Id);
                Assert.Equal("Vecino", found.Name);
                Assert.Equal(Host.Address(), found.Address);
                Assert.Equal(engine.Identity.PublicKey, found.PublicKey);
            }
        }
    }
}
