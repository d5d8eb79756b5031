/*
 * Checks the administrative plans: firewall script text for an .exe, handing that script to
 * PowerShell, and refusals for sharing, unsharing and installing.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace EnlaceLAN.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void FirewallPlansOpenTheAppPortsOrAnyPortForAGame()
        {
            string game = Path.Combine(Host.Temp(), "juego.exe");
            File.WriteAllText(game, "");
            // The rule base name takes 12 uppercase hex digits; with isApp true both TCP and UDP
            // are opened and the port expression chooses between 49371 and 49372.
            string app = AdminPlans.Firewall(game, true);
            Assert.Matches(new Regex(@"\$base='EnlaceLAN-[0-9A-F]{12}'; \$isApp=\$true"), app);
            Assert.Contains("@('TCP','UDP')", app);
            Assert.Contains("{'49371'}else{'49372'}", app);
            Assert.Contains("$isApp=$false", AdminPlans.Firewall(game, false));
            string text = Path.ChangeExtension(game, ".txt");
            File.WriteAllText(text, "");
            // A .txt path is refused with IOException.
            Assert.Throws<IOException>(() => AdminPlans.Firewall(text, true));
        }

        [Fact]
        public void PreparingTheFirewallHandsTheScriptToPowerShell()
        {
            string previous = Directory.GetCurrentDirectory(), log = Path.Combine(Host.Stubs, "powershell.log");
            string game = Path.Combine(Host.Temp(), "juego.exe");
            File.WriteAllText(game, "");
            try
            {
                // As in the README's start command: stubs/ is the working folder, where Admin finds
                // the PowerShell stand-in.
                Directory.SetCurrentDirectory(Host.Stubs);
                SystemActions.Firewall(game, false);
            }
            finally { Directory.SetCurrentDirectory(previous); }
            // The log is awaited until it mentions the game path, then must show it assigned to
            // $program.
            Assert.Contains("$program='" + game + "'", Host.WaitFor(log, game));
        }

        [Fact]
        public void ShareRefusesADriveRootAndAMissingFolder()
        {
            // The messages are checked by substring: a drive root and a missing folder are refused
            // for different reasons.
            Assert.Contains("no el disco", Assert.Throws<IOException>(() => AdminPlans.Share(Path.GetPathRoot(Host.Temp()))).Message);
            Assert.Contains("no existe", Assert.Throws<IOException>(() => AdminPlans.Share(Path.Combine(Host.Temp(), "falta"))).Message);
        }

        [Fact]
        public void UnshareRefusesAStateOfAnotherShare()
        {
            string state = Path.Combine(Host.Temp(), "state.json");
            // The state names the share "Otro", so Unshare refuses to act on it.
            File.WriteAllText(state, "{\"Path\":\"" + Host.Temp() + "\",\"Share\":\"Otro\",\"OriginalDacl\":\"D:\",\"AppliedDacl\":\"D:\"}");
            Assert.Throws<IOException>(() => AdminPlans.Unshare(state));
        }

        [Fact]
        public void InstallRefusesWhenAnotherProgramStandsAtItsTarget()
        {
            string data = Host.Temp(), bin = Path.Combine(data, "EnlaceLAN", "bin");
            Directory.CreateDirectory(bin);
            // Copying the xUnit assembly as EnlaceLAN.exe puts a different program at the install
            // target, which must make --install-user fail.
            File.Copy(typeof(Assert).Assembly.Location, Path.Combine(bin, "EnlaceLAN.exe"));
            string result = Host.Run("--install-user", data);
            Assert.StartsWith("FAIL: ", result);
            Assert.Contains("El destino contiene otro programa", result);
        }
    }
}
