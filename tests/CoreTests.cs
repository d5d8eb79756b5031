/*
 * Exercises core pieces directly: built-in test modes through Host.Run, Lan's line, name and
 * address limits, Store persistence with key protection, and PeerIdentity's handling of bad input.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace EnlaceLAN.Tests
{
    public class CoreTests
    {
        [Fact]
        public void SelfTestModePasses()
        {
            string result = Host.Run("--self-test");
            Assert.StartsWith("PASS: ", result);
        }

        [Fact]
        public void ConsentTestModePasses()
        {
            string result = Host.Run("--consent-test");
            Assert.StartsWith("PASS: ", result);
        }

        [Fact]
        public void LanReadsLinesUpTo2048BytesAndRefusesMore()
        {
            // 2048 ASCII characters are 2048 UTF-8 bytes, the longest line accepted; reading
            // "next" afterwards shows only the newline was consumed.
            string longest = new string('x', 2048);
            using (var s = new MemoryStream(Encoding.UTF8.GetBytes(longest + "\nnext\n")))
            {
                Assert.Equal(longest, Lan.ReadLine(s));
                Assert.Equal("next", Lan.ReadLine(s));
            }
            // Text ending without a newline is refused at any length; Assert.Throws requires
            // exactly IOException, not a subtype.
            using (var s = new MemoryStream(Encoding.UTF8.GetBytes(longest)))
                Assert.Throws<IOException>(() => Lan.ReadLine(s));
            using (var s = new MemoryStream(Encoding.UTF8.GetBytes("sin fin")))
                Assert.Throws<IOException>(() => Lan.ReadLine(s));
        }

        [Fact]
        public void LanNamesAndAddressRanges()
        {
            // Names are limited to 64 characters after base64 decoding; 65 characters or
            // non-base64 text give FormatException.
            Assert.Equal(new string('n', 64), Lan.DecodeName(Convert.ToBase64String(Encoding.UTF8.GetBytes(new string('n', 64)))));
            Assert.Throws<FormatException>(() => Lan.DecodeName(Convert.ToBase64String(Encoding.UTF8.GetBytes(new string('n', 65)))));
            Assert.Throws<FormatException>(() => Lan.DecodeName("no es base64"));
            Assert.True(Lan.Local(IPAddress.Parse("172.31.255.1")));
            Assert.True(Lan.Local(IPAddress.Parse("169.254.10.1")));
            Assert.False(Lan.Local(IPAddress.Parse("172.32.0.1")));
            Assert.False(Lan.Local(IPAddress.Parse("100.64.0.1")));
            Assert.False(Lan.Local(IPAddress.IPv6Loopback));
        }

        [Fact]
        public void ConnectReportsAPeerThatIsNotListeningAsIOException()
        {
            Assert.Throws<IOException>(() => Lan.Connect("127.0.0.1"));
        }

        [Fact]
        public void StoreKeepsPermissionByIdAndKeyAndOneLinkPerPeer()
        {
            string dir = Host.Temp();
            var store = new Store(dir);
            string id = Crypto.RandomHex(16), other = Crypto.RandomHex(16);
            store.AllowRemote(id, "Equipo", "clave");
            store.Link(id, "Equipo", "192.0.2.1", "primera", null);
            // The second Link with the same id replaces the first, so Single finds one link
            // carrying the later key.
            store.Link(id, "Equipo", "192.0.2.2", "segunda", null);
            var reloaded = new Store(dir);
            Assert.Equal(store.Data.Id, reloaded.Data.Id);
            Assert.True(reloaded.RemoteAllowed(id, "clave"));
            // Permission is per id: the same key under another id is not allowed.
            Assert.False(reloaded.RemoteAllowed(other, "clave"));
            Assert.Equal("segunda", Crypto.Unprotect(reloaded.All().Single().ProtectedKey));
            Assert.DoesNotContain("segunda", File.ReadAllText(Path.Combine(dir, "settings.json")));
        }

        [Fact]
        public void IdentityRefusesBadInputWithoutThrowing()
        {
            var identity = new PeerIdentity(Host.Temp());
            // "|" separates announcement fields, so a public key must not contain it and must stay
            // within 700 characters.
            Assert.True(identity.PublicKey.Length <= 700 && !identity.PublicKey.Contains("|"));
            Assert.False(PeerIdentity.Valid(null));
            Assert.False(PeerIdentity.Verify(identity.PublicKey, "texto", "no es una firma"));
            Assert.False(PeerIdentity.Verify("no es una clave", "texto", identity.Sign("texto")));
        }
    }
}
