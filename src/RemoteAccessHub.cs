using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Web.Script.Serialization;

namespace EnlaceLAN
{
    public sealed class RemoteProfile
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "Otro equipo";
        public string Address = "";
        public string AlternateAddress = "";
        public string VpnService = "";
        public string RdpFile = "";
        public string RdpUser = "";
        public string VncSecret = "";
        public string VncViewer = "";
    }
    public sealed class RemoteConfiguration { public List<RemoteProfile> Profiles = new List<RemoteProfile>(); }

    public sealed class RemoteRoute
    {
        public string Address;
        public string Interface;
        public string Via;
        public int Port;
    }

    /// <summary>
    /// Keeps the remote access profiles in remote.json beside settings.json and opens RDP or VNC
    /// sessions. In memory VncSecret is plain; the file holds it only as Crypto.Protect text.
    /// </summary>
    public sealed class RemoteAccessHub
    {
        private readonly string directory, file;
        public readonly RemoteConfiguration Configuration;

        public RemoteAccessHub(Store store)
        {
            directory = store.DirectoryPath;
            file = Path.Combine(directory, "remote.json");
            Configuration = File.Exists(file) ? new JavaScriptSerializer().Deserialize<RemoteConfiguration>(File.ReadAllText(file)) : new RemoteConfiguration();
            foreach (RemoteProfile p in Configuration.Profiles)
                if (!string.IsNullOrEmpty(p.VncSecret)) p.VncSecret = Crypto.Unprotect(p.VncSecret);
        }

        /// <summary>
        /// The saved profile with this id, or a new unsaved one made from the peer.
        /// </summary>
        public RemoteProfile Profile(string id, string name, string address)
        {
            return Configuration.Profiles.FirstOrDefault(p => p.Id == id) ?? new RemoteProfile { Id = id, Name = name, Address = address };
        }

        public void Save(RemoteProfile profile)
        {
            if (!Configuration.Profiles.Contains(profile)) Configuration.Profiles.Add(profile);
            var serializer = new JavaScriptSerializer();
            // A copy is protected, so the profiles in use keep their secret readable.
            RemoteConfiguration copy = serializer.Deserialize<RemoteConfiguration>(serializer.Serialize(Configuration));
            foreach (RemoteProfile p in copy.Profiles)
                if (!string.IsNullOrEmpty(p.VncSecret)) p.VncSecret = Crypto.Protect(p.VncSecret);
            File.WriteAllText(file, serializer.Serialize(copy));
        }

        /// <summary>
        /// Tries Address, then AlternateAddress, each with a short TCP connect to the port.
        /// </summary>
        public RemoteRoute Route(RemoteProfile profile, int port)
        {
            foreach (string address in new[] { profile.Address, profile.AlternateAddress }.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()))
            {
                using (var client = new TcpClient())
                {
                    try
                    {
                        if (!client.ConnectAsync(address, port).Wait(1500)) continue;
                    }
                    catch (AggregateException) { continue; }
                    var local = (IPEndPoint)client.Client.LocalEndPoint;
                    var remote = (IPEndPoint)client.Client.RemoteEndPoint;
                    NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                        .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(local.Address)));
                    return new RemoteRoute { Address = address, Port = port, Interface = (nic == null ? "" : nic.Name + " ") + local.Address, Via = Via(nic, local.Address, remote.Address) };
                }
            }
            if (!string.IsNullOrWhiteSpace(profile.VpnService) && Stopped(profile.VpnService.Trim())) throw new VpnStoppedException();
            throw new IOException("El equipo no responde en " + profile.Address + (string.IsNullOrWhiteSpace(profile.AlternateAddress) ? "" : " ni en " + profile.AlternateAddress) + " (puerto " + port + ").");
        }

        /// <summary>
        /// A target inside the interface's own subnet is reached directly, anything else through
        /// the interface's gateway.
        /// </summary>
        private static string Via(NetworkInterface nic, IPAddress local, IPAddress remote)
        {
            if (nic == null) return "ruta del sistema";
            UnicastIPAddressInformation own = nic.GetIPProperties().UnicastAddresses.First(a => a.Address.Equals(local));
            if (own.IPv4Mask != null && remote.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] l = local.GetAddressBytes(), r = remote.GetAddressBytes(), m = own.IPv4Mask.GetAddressBytes();
                if (Enumerable.Range(0, 4).All(i => (l[i] & m[i]) == (r[i] & m[i]))) return "red local";
            }
            GatewayIPAddressInformation gateway = nic.GetIPProperties().GatewayAddresses.FirstOrDefault();
            return gateway == null ? "ruta del sistema" : "puerta de enlace " + gateway.Address;
        }

        /// <summary>
        /// False where the status cannot be read: an unknown service, or no service control at all
        /// (Mono), so only a service known to be stopped is blamed.
        /// </summary>
        private static bool Stopped(string service)
        {
            try
            {
                using (var controller = new ServiceController(service)) return controller.Status == ServiceControllerStatus.Stopped;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Without RdpFile, an .rdp file named after the profile is written with the route found.
        /// </summary>
        public RemoteRoute OpenRdp(RemoteProfile profile)
        {
            RemoteRoute route = Route(profile, 3389);
            string rdp = profile.RdpFile;
            if (string.IsNullOrWhiteSpace(rdp))
            {
                rdp = Path.Combine(directory, profile.Id + ".rdp");
                File.WriteAllText(rdp, "full address:s:" + route.Address + ":" + route.Port + "\r\nusername:s:" + profile.RdpUser + "\r\n");
            }
            Process.Start("mstsc.exe", "\"" + rdp + "\"");
            return route;
        }

        public RemoteRoute OpenVnc(RemoteProfile profile)
        {
            RemoteRoute route = Route(profile, 5900);
            string arguments = route.Address + "::" + route.Port;
            if (!string.IsNullOrEmpty(profile.VncSecret)) arguments += " \"-password=" + profile.VncSecret + "\"";
            Process.Start(profile.VncViewer, arguments);
            return route;
        }
    }

    /// <summary>
    /// Derives from IOException, so handlers that catch IOException also catch it.
    /// </summary>
    public sealed class VpnStoppedException : IOException
    {
        public VpnStoppedException()
            : base("El equipo no responde y su VPN configurada está detenida. Puede activarla y volver a intentar.")
        {
        }
    }
}
