/*
 * Runs a peer-linking service on the local network. A timer broadcasts UDP announcements, a
 * receive loop gathers announcing peers into a candidate table, and a TCP listener passes each
 * connection to Handle. Handle offers each request line to Consent first, then treats it as a
 * CHECK liveness probe or a PAIR request. Pair and Check are the client sides of those exchanges;
 * in pairing, both sides derive the same session key from the invitation and two nonces before
 * store.Link records the link. Start must run before any traffic flows, and Dispose sets stopped
 * so the loops exit when their sockets close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EnlaceLAN
{
    public sealed class Engine : IDisposable
    {
        private readonly Store store;
        private UdpClient udp;
        private TcpListener listener;
        private System.Threading.Timer timer;
        private volatile bool stopped;
        /// <summary>
        /// gate guards invitation, expires, failed, failedSince and candidates, which the discovery
        /// loop, connection handlers and public callers all touch.
        /// </summary>
        private readonly object gate=new object();
        private readonly Dictionary<string,Candidate> candidates=new Dictionary<string,Candidate>();
        /// <summary>
        /// At most four connections are handled at once; the accept loop takes a slot with Wait(0)
        /// and drops the client if none is free, and the handler task releases it.
        /// </summary>
        private readonly SemaphoreSlim capacity=new SemaphoreSlim(4);
        private string invitation; private DateTime expires;
        /// <summary>
        /// Counts wrong PAIR MACs in the window starting at failedSince; five failures block
        /// pairing until that window is over a minute old.
        /// </summary>
        private int failed;
        private DateTime failedSince=DateTime.UtcNow;
        public string Invitation{get{lock(gate)return invitation;}}
        public bool InvitationActive{get{lock(gate)return invitation!=null&&DateTime.UtcNow<=expires;}}
        public Func<string,bool> Confirm;
        public readonly PeerIdentity Identity;
        public readonly PeerConsent Consent;
        public Action<string> Notice;
        private System.Threading.Timer mutualTimer;

        public Engine(Store s){store=s;Identity=new PeerIdentity(s.DirectoryPath);Consent=new PeerConsent(s,Identity);}
        public string NewInvitation()
        { lock(gate){invitation=Crypto.RandomHex(16);expires=DateTime.UtcNow.AddMinutes(5);return invitation;} }
        public void Start()
        {
            udp=new UdpClient(new IPEndPoint(IPAddress.Any,49371));
            udp.EnableBroadcast=true;
            // A TTL of 1 keeps announcements from crossing a router.
            udp.Ttl=1;
            listener=new TcpListener(IPAddress.Any,49372);
            listener.Start(8);
            Task.Run(()=>ReceiveDiscovery());
            Task.Run(()=>ReceiveConnections());
            // Advertising starts after 100 ms and repeats every 5 s, well inside the 20 s window
            // Candidates uses to treat a peer as present.
            timer=new System.Threading.Timer(delegate{Advertise();},null,100,5000);
            Consent.Notice=delegate(string text){if(Notice!=null)Notice(text);};
            // Consent.Tick runs every 1.2 s; its exceptions are reported through Notice unless the
            // engine is stopping.
            mutualTimer=new System.Threading.Timer(delegate{try{Consent.Tick();}catch(Exception ex){if(!stopped&&Notice!=null)Notice("No se completó la conexión: "+ex.Message);}},null,1000,1200);
        }
        public List<Candidate> Candidates()
        { lock(gate) return candidates.Values.Where(p=>DateTime.UtcNow-p.Seen<TimeSpan.FromSeconds(20)).ToList(); }

        private void Advertise()
        {
            if(stopped||udp==null)return;
            byte[] data=Encoding.ASCII.GetBytes("ENLACELAN|2|"+store.Data.Id+"|"+Lan.Name64()+"|"+Identity.PublicKey);
            foreach(var a in Lan.Addresses())
            {
                try{
                    byte[] ip=a.Address.GetAddressBytes(), mask=a.IPv4Mask.GetAddressBytes();
                    byte[] broadcast=Enumerable.Range(0,4).Select(i=>(byte)(ip[i]|~mask[i])).ToArray();
                    // Cada tarjeta anuncia por su propia interfaz. Con varias tarjetas,
                    // un anuncio por omisión podía salir por la tarjeta incorrecta,
                    // así que no aparecía el equipo contrario.
                    using(var sender=new UdpClient(new IPEndPoint(a.Address,0))){
                        sender.EnableBroadcast=true;
                        sender.Ttl=1;
                        sender.Send(data,data.Length,new IPEndPoint(new IPAddress(broadcast),49371));
                    }
                }catch(SocketException){}
            }
        }
        private void ReceiveDiscovery()
        {
            while(!stopped)
            {
                try{
                    var remote=new IPEndPoint(IPAddress.Any,0);
                    byte[] data=udp.Receive(ref remote);
                    // Oversized or non-local datagrams are dropped before any parsing.
                    if(data.Length>1200||!Lan.Local(remote.Address))continue;
                    string[] f=Encoding.ASCII.GetString(data).Split('|');
                    // Accepts version 1 (four fields, no key) or version 2 (five fields); the id
                    // must be 32 hex characters and differ from our own, so our own broadcasts are
                    // ignored.
                    if((f.Length!=4&&f.Length!=5)||f[0]!="ENLACELAN"||(f[1]!="1"&&f[1]!="2")||!Crypto.Hex(f[2],32)||f[2]==store.Data.Id)continue;
                    if(f[1]=="2"&&(f.Length!=5||f[4].Length>700))continue;
                    string name=Lan.DecodeName(f[3]);
                    lock(gate){
                        foreach(string old in candidates.Where(x=>DateTime.UtcNow-x.Value.Seen>TimeSpan.FromSeconds(30)).Select(x=>x.Key).ToList())candidates.Remove(old);
                        // The table holds at most 128 entries; when full, known peers are still
                        // refreshed but new ones are dropped until stale entries expire.
                        if(candidates.Count<128||candidates.ContainsKey(f[2]))
                            candidates[f[2]]=new Candidate{Id=f[2],Name=name,Address=remote.Address.ToString(),PublicKey=(f.Length==5?f[4]:null),Seen=DateTime.UtcNow};
                    }
                }catch(ObjectDisposedException){break;}catch(SocketException){if(stopped)break;}catch(FormatException){}
            }
        }
        private void ReceiveConnections()
        {
            while(!stopped)
            {
                TcpClient client;
                try{
                    client=listener.AcceptTcpClient();
                    if(!Lan.Local(((IPEndPoint)client.Client.RemoteEndPoint).Address)||!capacity.Wait(0)){client.Close();continue;}
                }
                catch(SocketException){if(stopped)break;continue;}
                catch(ObjectDisposedException){break;}
                // The task owns the client: it always closes it and releases the capacity slot,
                // and IOExceptions such as timeouts are not reported.
                Task.Run(()=>{try{Handle(client);}catch(Exception ex){ if(Notice!=null && !(ex is IOException)) Notice("Solicitud no completada: "+ex.Message); }finally{client.Close();capacity.Release();}});
            }
        }
        private void Handle(TcpClient c)
        {
            // Timeouts of 3.5 s limit how long a silent peer can hold one of the four slots.
            c.ReceiveTimeout=3500;c.SendTimeout=3500;var net=c.GetStream();string[] f=Lan.ReadLine(net).Split('|');
            string address=((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
            // When Consent returns true the request was its own and nothing else runs.
            if(Consent.Handle(c,f))return;
            // CHECK|id|nonce|mac gets ALIVE only if the id is a linked peer and the MAC over the
            // first three fields matches its stored key; echoing the nonce ties the reply to this
            // probe.
            if(f.Length==4&&f[0]=="CHECK"&&Crypto.Hex(f[1],32)&&Crypto.Hex(f[2],32))
            {
                LinkedPeer p=store.Find(f[1]);
                if(p==null){Lan.WriteLine(net,"DENIED");return;}
                string key=Crypto.Unprotect(p.ProtectedKey);
                if(!Crypto.Same(Crypto.Mac(key,"CHECK|"+f[1]+"|"+f[2]),f[3])){Lan.WriteLine(net,"DENIED");return;}
                string reply="ALIVE|"+store.Data.Id+"|"+f[2];
                Lan.WriteLine(net,reply+"|"+Crypto.Mac(key,reply));
                return;
            }
            // Expects PAIR|1|id|name|nonce|mac; any other shape, or our own id, is refused.
            if(f.Length!=6||f[0]!="PAIR"||f[1]!="1"||!Crypto.Hex(f[2],32)||f[2]==store.Data.Id||!Crypto.Hex(f[4],32)){Lan.WriteLine(net,"DENIED");return;}
            string other=Lan.DecodeName(f[3]);
            string inv;
            lock(gate)
            {
                if(DateTime.UtcNow-failedSince>TimeSpan.FromMinutes(1)){failed=0;failedSince=DateTime.UtcNow;}
                if(failed>=5||invitation==null||DateTime.UtcNow>expires){Lan.WriteLine(net,"DENIED");return;}
                inv=invitation;
                // The MAC over the first five fields is keyed with the invitation; clearing it
                // inside the same lock makes a second request racing with the same code fail.
                if(!Crypto.Same(Crypto.Mac(inv,string.Join("|",f.Take(5))),f[5])){failed++;Lan.WriteLine(net,"DENIED");return;}
                invitation=null; // invitación de un solo uso
            }
            // The invitation is already consumed here, so a declined request still uses it up.
            if(Confirm==null || !Confirm(other+" ("+address+") solicita vincularse.\n\n¿Reconoce este equipo y le entregó la invitación?")){Lan.WriteLine(net,"DENIED");return;}
            string nonce=Crypto.RandomHex(16);
            string answer="OK|"+store.Data.Id+"|"+Lan.Name64()+"|"+f[4]+"|"+nonce;
            // Requester id, responder id, requester nonce, responder nonce: Pair builds the same
            // string from its side, so both ends get the same key.
            string sessionKey=Crypto.Mac(inv,"KEY|"+f[2]+"|"+store.Data.Id+"|"+f[4]+"|"+nonce);
            Lan.WriteLine(net,answer+"|"+Crypto.Mac(inv,answer)); // no se guarda todavía
            c.ReceiveTimeout=5000;
            string final=Lan.ReadLine(net);
            if(final!="ACK|"+Crypto.Mac(sessionKey,"ACK|"+f[4]))return; // el solicitante no comprobó esta respuesta
            // Saving waits for the ACK proving the requester derived the same key; SAVED then lets
            // the requester save its side.
            store.Link(f[2],other,address,sessionKey,null);
            Lan.WriteLine(net,"SAVED|"+Crypto.Mac(sessionKey,"SAVED|"+f[4]));
            if(Notice!=null)Notice("Vínculo guardado con "+other+".");
        }
        public string Pair(string ip,string code,string expectedId)
        {
            code=code.Trim().ToLowerInvariant();
            if(!Crypto.Hex(code,32))throw new IOException("La invitación debe tener 32 caracteres. Cópiela del otro equipo.");
            using(var client=Lan.Connect(ip))
            {
                var net=client.GetStream();
                string nonce=Crypto.RandomHex(16);
                string request="PAIR|1|"+store.Data.Id+"|"+Lan.Name64()+"|"+nonce;
                Lan.WriteLine(net,request+"|"+Crypto.Mac(code,request));
                string[] f=Lan.ReadLine(net).Split('|');
                // The reply must echo our nonce and carry a valid MAC under the invitation,
                // showing the responder knew the code.
                if(f.Length!=6||f[0]!="OK"||!Crypto.Hex(f[1],32)||f[3]!=nonce||!Crypto.Hex(f[4],32)||!Crypto.Same(Crypto.Mac(code,string.Join("|",f.Take(5))),f[5]))
                    throw new IOException("Vinculación rechazada o invitación caducada. Genere una nueva.");
                // When expectedId is given, the responder must have that exact id.
                if(f[1]==store.Data.Id||(!string.IsNullOrEmpty(expectedId)&&f[1]!=expectedId))
                    throw new IOException("La identidad no coincide. No se guardó el vínculo.");
                string other=Lan.DecodeName(f[2]);
                string sessionKey=Crypto.Mac(code,"KEY|"+store.Data.Id+"|"+f[1]+"|"+nonce+"|"+f[4]);
                Lan.WriteLine(net,"ACK|"+Crypto.Mac(sessionKey,"ACK|"+nonce));
                string final=Lan.ReadLine(net);
                // The requester saves only after the responder reports it has saved.
                if(!Crypto.Same(final,"SAVED|"+Crypto.Mac(sessionKey,"SAVED|"+nonce)))
                    throw new IOException("No se confirmó el guardado. Genere otra invitación para recuperar el vínculo.");
                store.Link(f[1],other,ip,sessionKey,null);
                return other;
            }
        }
        /// <summary>
        /// Returns the round-trip time in milliseconds of a CHECK exchange, or throws IOException
        /// if the reply is not the expected ALIVE line with a matching MAC.
        /// </summary>
        public long Check(LinkedPeer peer,string address)
        {
            using(var client=Lan.Connect(address))
            {
                client.ReceiveTimeout=4000;
                string key=Crypto.Unprotect(peer.ProtectedKey), nonce=Crypto.RandomHex(16);
                string request="CHECK|"+store.Data.Id+"|"+nonce;
                // Timing starts before sending, so it covers the whole request and reply.
                var clock=Stopwatch.StartNew();
                Lan.WriteLine(client.GetStream(),request+"|"+Crypto.Mac(key,request));
                string reply=Lan.ReadLine(client.GetStream());
                string expected="ALIVE|"+peer.Id+"|"+nonce;
                if(!Crypto.Same(reply,expected+"|"+Crypto.Mac(key,expected)))
                    throw new IOException("La identidad no se ha podido autenticar. Vínculo revocado o equipo distinto.");
                clock.Stop();
                return clock.ElapsedMilliseconds;
            }
        }
        public void Dispose()
        {
            // Setting stopped first lets the loops treat the exceptions from closing their sockets
            // as shutdown.
            stopped=true;
            Consent.Stop();
            if(timer!=null)timer.Dispose();
            if(mutualTimer!=null)mutualTimer.Dispose();
            if(udp!=null)udp.Close();
            if(listener!=null)listener.Stop();
        }
    }
}
