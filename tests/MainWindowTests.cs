/*
 * Drives MainForm and Engine end to end: two program modes through Host.Run, a check that must use
 * a link renewed after the window opened, and UDP discovery that must list only a well-formed
 * announcement from another machine id.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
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
        public void CheckUsesTheLinkAsStoredNowAfterItIsRenewed()
        {
            // Two engines cannot share the fixed ports in one host, so the window's link is to its
            // own engine, which answers CHECK with the key stored for that id.
            var store = new Store(Host.Temp());
            store.Link(store.Data.Id, "Este equipo", Host.Address(), Crypto.RandomHex(32), null);
            string caption = null;
            var ui = new Thread(() =>
            {
                using (var form = new MainForm(store))
                {
                    // Declared null first so the lambda can call itself; it flattens the whole
                    // control tree, nested controls included.
                    Func<Control, Control[]> all = null;
                    all = parent => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(all(c))).ToArray();
                    // A Windows Forms timer ticks on the UI thread, so reading controls from it is
                    // allowed.
                    var poll = new System.Windows.Forms.Timer { Interval = 100 };
                    form.Shown += delegate
                    {
                        // A renewed link has a new key under the same id, name and address.
                        store.Link(store.Data.Id, "Este equipo", Host.Address(), Crypto.RandomHex(32), null);
                        // The link was renewed only after the form was shown, so the check must
                        // read the key stored now rather than one loaded at startup.
                        all(form).OfType<UiButton>().Single(b => b.Text == "Comprobar").PerformClick();
                        poll.Start();
                    };
                    poll.Tick += delegate
                    {
                        caption = all(form).OfType<StatusPill>().Single().Caption;
                        // Closing the form ends Application.Run, letting the thread finish once
                        // the caption leaves "Comprobando...".
                        if (caption != "Comprobando...") form.Close();
                    };
                    Application.Run(form);
                    poll.Dispose();
                }
            });
            // Windows Forms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(30000), "La comprobación no terminó.");
            // The finished check's caption is expected to end in " ms".
            Assert.EndsWith(" ms", caption);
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
                // Of three announcements only the first counts: the second lacks the public-key
                // field and the third carries this store's own id.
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
                // Waits up to 30 × 100 ms for the first candidate, then 300 ms more so any wrongly
                // accepted later datagram would also show and break Single.
                for (int i = 0; i < 30 && engine.Candidates().Count == 0; i++) Thread.Sleep(100);
                Thread.Sleep(300);
                Candidate found = engine.Candidates().Single();
                Assert.Equal(peer, found.Id);
                Assert.Equal("Vecino", found.Name);
                // No address travels in the announcement, so Candidate.Address comes from the
                // datagram's source.
                Assert.Equal(Host.Address(), found.Address);
                Assert.Equal(engine.Identity.PublicKey, found.PublicKey);
            }
        }
    }
}
