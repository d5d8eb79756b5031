using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace EnlaceLAN
{
    public static class Lan
    {
        /// <summary>
        /// IPv4 private and link-local ranges only: 10/8, 172.16/12, 192.168/16 and 169.254/16.
        /// </summary>
        public static bool Local(IPAddress a)
        {
            if (a == null || a.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = a.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        public static IEnumerable<UnicastIPAddressInformation> Addresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => Local(a.Address) && a.IPv4Mask != null)
                .ToList();
        }

        /// <summary>
        /// Reads one byte at a time so nothing after the newline is taken from the stream.
        /// </summary>
        public static string ReadLine(Stream s)
        {
            var line = new MemoryStream();
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) throw new IOException("La conexión se cerró antes de terminar la respuesta.");
                if (b == '\n') return Encoding.UTF8.GetString(line.ToArray());
                if (line.Length == 2048) throw new IOException("Respuesta demasiado larga.");
                line.WriteByte((byte)b);
            }
        }

        public static void WriteLine(Stream s, string line)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\n");
            s.Write(data, 0, data.Length);
        }

        public static string Name64()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName));
        }

        public static string DecodeName(string b64)
        {
            string name = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            if (name.Length > 64 || name.Any(char.IsControl)) throw new FormatException("Nombre de equipo no válido.");
            return name;
        }

        /// <summary>
        /// Connects to the Engine's TCP port. Every failure is an IOException, which the callers
        /// report to the person.
        /// </summary>
        public static TcpClient Connect(string address)
        {
            var client = new TcpClient();
            try
            {
                IAsyncResult pending = client.BeginConnect(address, 49372, null, null);
                if (!pending.AsyncWaitHandle.WaitOne(3000)) throw new IOException("El equipo " + address + " no respondió.");
                client.EndConnect(pending);
                return client;
            }
            catch (SocketException ex)
            {
                client.Close();
                throw new IOException("No se pudo conectar con " + address + ": " + ex.Message, ex);
            }
            catch
            {
                client.Close();
                throw;
            }
        }
    }
}
