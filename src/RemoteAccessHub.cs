using System;
using System.Collections.Generic;
using System.IO;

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
