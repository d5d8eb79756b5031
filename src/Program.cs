/*
 * Entry point. Several two-argument modes run headless checks or an install step and write their
 * result to the file named by the second argument. They return 0 on success, or 2 with FAIL text
 * on any exception. Otherwise Main opens the form once per user and session, with flags that hide
 * it at start or drive scripted UI smoke tests. SelfTest exercises Crypto, Lan, Store and a real
 * TCP pairing between two Engine instances in a temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EnlaceLAN
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // Each headless mode needs exactly two arguments and returns before any Windows
                // Forms setup, so it takes no single-instance lock and shows no window.
                if (args.Length == 2 && args[0] == "--self-test")
                {
                    int passed = SelfTest();
                    File.WriteAllText(args[1], "PASS: " + passed + " comprobaciones locales. No acredita dos equipos ni juegos.");
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--consent-test")
                {
                    File.WriteAllText(args[1], ConsentChecks.Run());
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--install-user")
                {
                    File.WriteAllText(args[1], SystemActions.Install());
                    return 0;
                }
                AppContext.SetSwitch("Switch.UseLegacyAccessibilityFeatures", false);
                AppContext.SetSwitch("Switch.UseLegacyAccessibilityFeatures.2", false);
                AppContext.SetSwitch("Switch.UseLegacyAccessibilityFeatures.3", false);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The name includes the user's SID under Local\, so each user gets one instance
                // per session while other users can run their own. Mono has no SID and throws, so
                // there the user name stands in for it.
                string user;
                try { user = WindowsIdentity.GetCurrent().User.Value; }
                catch (NotImplementedException) { user = Environment.UserName; }
                using (var mutex = new Mutex(false, "Local\\EnlaceLAN-" + user))
                {
                    bool owned = false;
                    try
                    {
                        // A zero timeout only tests the mutex without waiting: false means another
                        // instance for this user already holds it, and this one exits with 1
                        // without building the form.
                        owned = mutex.WaitOne(0, false);
                        if (!owned)
                        {
                            MessageBox.Show("Enlace LAN ya está abierta. Búsquela junto al reloj.");
                            return 1;
                        }
                        var store = new Store(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EnlaceLAN"));
                        using (var form = new MainForm(store))
                        {
                            // --tray may appear anywhere among the arguments; the form is hidden
                            // right after it is first shown.
                            if (args.Contains("--tray"))
                                form.Shown += (sender, e) => form.Hide();
                            if (args.Length == 2 && args[0] == "--permission-ui-smoke")
                                form.Shown += (sender, e) => form.PermissionUiSmoke(args[1]);
                            // The 500 ms timer starts only once the form is shown, so UiSmoke runs
                            // against a displayed form. It stops at its first tick, so the test
                            // runs once. It writes UiSmoke's result, or FAIL with exit code 2, and
                            // then closes the form, which ends Application.Run.
                            if (args.Length == 2 && args[0] == "--ui-smoke")
                            {
                                var smoke = new System.Windows.Forms.Timer { Interval = 500 };
                                form.Shown += (sender, e) => smoke.Start();
                                smoke.Tick += (sender, e) =>
                                {
                                    smoke.Stop();
                                    try
                                    {
                                        try { File.WriteAllText(args[1], form.UiSmoke()); }
                                        catch (Exception ex)
                                        {
                                            File.WriteAllText(args[1], "FAIL: " + ex.Message);
                                            Environment.ExitCode = 2;
                                        }
                                    }
                                    finally
                                    {
                                        smoke.Dispose();
                                        form.Close();
                                    }
                                };
                            }
                            Application.Run(form);
                        }
                    }
                    finally
                    {
                        // Released only when acquired; releasing a mutex this thread does not own
                        // would throw.
                        if (owned) mutex.ReleaseMutex();
                    }
                }
                // Returns whatever exit code was set while the form ran, such as 2 from a failed
                // UI smoke test; otherwise 0.
                return Environment.ExitCode;
            }
            catch (Exception ex)
            {
                // In headless modes the full exception text, including the stack trace, goes to
                // the result file. Any other failure, including one in the form path, is shown in
                // a message box. Either way the exit code is 2.
                if (args.Length == 2 && (args[0] == "--self-test" || args[0] == "--install-user" || args[0] == "--consent-test"))
                    File.WriteAllText(args[1], "FAIL: " + ex);
                else
                    MessageBox.Show(ex.Message, "Enlace LAN", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
        }

        /// <summary>
        /// Returns the number of checks passed. check counts each call and throws at the first
        /// false result, naming its position, so the exception identifies the failing check.
        /// Pairing runs over real TCP, so an active LAN interface with an address is required.
        /// </summary>
        static int SelfTest()
        {
            int count = 0;
            Action<bool> check = ok =>
            {
                count++;
                if (!ok) throw new Exception("Comprobación " + count + " fallida.");
            };

            string key = Crypto.RandomHex(16);
            check(Crypto.Hex(key, 32));
            check(!Crypto.Hex("not-a-key", 32));
            // Hex must reject 32 copies of 'A' even though each one is a hex digit.
            check(!Crypto.Hex(new string('A', 32), 32));
            check(Crypto.Same("abc", "abc"));
            check(!Crypto.Same("abc", "abd"));
            check(!Crypto.Same("a", "ab"));
            check(Crypto.Same(Crypto.Mac(key, "challenge"), Crypto.Mac(key, "challenge")));
            check(!Crypto.Same(Crypto.Mac(key, "challenge"), Crypto.Mac(key, "other")));
            // The protected form must not contain the key text and must round-trip back to the
            // key.
            string protectedKey = Crypto.Protect(key);
            check(!protectedKey.Contains(key));
            check(Crypto.Unprotect(protectedKey) == key);
            check(Lan.DecodeName(Convert.ToBase64String(Encoding.UTF8.GetBytes("Equipo"))) == "Equipo");

            // A name that decodes to text containing a newline must make DecodeName throw
            // FormatException.
            bool failed = false;
            try { Lan.DecodeName(Convert.ToBase64String(Encoding.UTF8.GetBytes("a\nb"))); }
            catch (FormatException) { failed = true; }
            check(failed);
            check(!Lan.Local(IPAddress.Loopback));
            check(!Lan.Local(IPAddress.Broadcast));
            check(!Lan.Local(IPAddress.Parse("224.0.0.1")));
            using (var line = new MemoryStream(Encoding.UTF8.GetBytes("hello\n")))
                check(Lan.ReadLine(line) == "hello");
            failed = false;
            try
            {
                // 2049 bytes with no newline must make ReadLine throw IOException rather than
                // return a line.
                using (var tooLong = new MemoryStream(new byte[2049])) Lan.ReadLine(tooLong);
            }
            catch (IOException) { failed = true; }
            check(failed);

            // A unique folder per run; the finally deletes it with everything beneath it,
            // including the second store.
            string folder = Path.Combine(Path.GetTempPath(), "EnlaceLAN-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                var store = new Store(folder);
                check(Crypto.Hex(store.Data.Id, 32));
                string peerId = Crypto.RandomHex(16);
                store.Link(peerId, "Equipo", "192.168.0.2", key, null);
                check(store.All().Count == 1);
                // Reopening from the same folder checks that the id and the protected peer key
                // were persisted; a third instance then checks that Forget was saved.
                var reopened = new Store(folder);
                check(reopened.Data.Id == store.Data.Id);
                check(Crypto.Unprotect(reopened.Find(peerId).ProtectedKey) == key);
                reopened.Forget(peerId);
                check(new Store(folder).All().Count == 0);

                var second = new Store(Path.Combine(folder, "second"));
                string address = Lan.Addresses().Select(a => a.Address.ToString()).FirstOrDefault();
                if (address == null)
                    throw new Exception("No hay interfaz LAN activa para verificar el protocolo TCP.");
                using (var host = new Engine(reopened))
                {
                    // Confirm returning true accepts the host's pairing prompt without a user.
                    host.Confirm = text => true;
                    host.Start();
                    var guest = new Engine(second);
                    string invitation = host.NewInvitation();
                    guest.Pair(address, invitation, reopened.Data.Id);
                    check(reopened.All().Count == 1);
                    check(second.All().Count == 1);
                    check(Crypto.Unprotect(reopened.All()[0].ProtectedKey) == Crypto.Unprotect(second.All()[0].ProtectedKey));
                    check(guest.Check(second.All()[0], address) >= 0);

                    failed = false;
                    // Reusing an invitation that has already paired must fail with IOException.
                    try { guest.Pair(address, invitation, reopened.Data.Id); }
                    catch (IOException) { failed = true; }
                    check(failed);

                    string declined = host.NewInvitation();
                    // Confirm now refuses, so pairing with a fresh invitation must also fail.
                    host.Confirm = text => false;
                    failed = false;
                    try { guest.Pair(address, declined, reopened.Data.Id); }
                    catch (IOException) { failed = true; }
                    check(failed);

                    // After the host forgets the guest, the guest's stored link must no longer
                    // pass Check.
                    reopened.Forget(second.Data.Id);
                    failed = false;
                    try { guest.Check(second.All()[0], address); }
                    catch (IOException) { failed = true; }
                    check(failed);
                }
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            return count;
        }
    }
}
