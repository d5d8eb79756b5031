/*
 * Implements two-sided pairing and remote-control consent between LAN peers that are identified by
 * hex IDs and signing public keys. Begin records one pending target. On the peer with the
 * ordinally lower ID, Tick dials out through Attempt. On the other peer, Handle answers that M2
 * message only if this peer has also selected the dialer; both sides then derive the same session
 * key and store the link. RequestControl and the REQ2 branch of Handle carry a signed control
 * request, which the receiver answers from a stored permission or a user prompt. ConsentChecks
 * runs these paths over local TCP with two engines and temporary stores.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Threading;

namespace EnlaceLAN
{
    // Connection is explicit from BOTH sides. The device chosen by the user remains pending until
    // the other independent user chooses the same verified identity. Nothing can discover and bind
    // automatically, including on a protected LAN.
    public sealed class PeerConsent
    {
        /// <summary>
        /// Guards pending, lastRequest, dialogOpen, stopped and policyRevision, which Tick, Handle
        /// and the public methods may touch concurrently; network reads and the approval callback
        /// run outside it.
        /// </summary>
        private readonly object gate = new object();
        private readonly Store store;
        private readonly PeerIdentity identity;
        /// <summary>
        /// The single outstanding connection request. Replacing or clearing it makes any in-flight
        /// exchange that still holds the old object fail the ReferenceEquals check in Active.
        /// </summary>
        private PendingConnect pending;
        /// <summary>
        /// Stopwatch timestamp of the last prompted control request; 0 means no rate limit applies.
        /// </summary>
        private long lastRequest;
        private bool dialogOpen, stopped;
        /// <summary>
        /// Incremented by BlockRemote, so an approval prompt that stayed open across a block is
        /// discarded.
        /// </summary>
        private long policyRevision;
        /// <summary>
        /// Invoked on the handler thread to approve a control request; if it is unset, every
        /// request not already allowed is denied.
        /// </summary>
        public Func<ControlRequest, bool> ApproveControl;
        public Action<string> Notice;

        public PeerConsent(Store store, PeerIdentity identity)
        {
            this.store = store;
            this.identity = identity;
        }

        public PendingConnect Pending
        {
            get { lock (gate) { return pending; } }
        }

        /// <summary>
        /// Refuses a candidate whose key differs from the identity pinned on an existing link. It
        /// replaces any finished, expired or absent request with a field-by-field copy, so later
        /// changes to the caller's object do not alter the target.
        /// </summary>
        public void Begin(Candidate candidate)
        {
            if (candidate == null || !Crypto.Hex(candidate.Id, 32) || candidate.Id == store.Data.Id || !PeerIdentity.Valid(candidate.PublicKey))
                throw new IOException("Ese equipo necesita la versión nueva de Enlace LAN.");
            LinkedPeer existing = store.Find(candidate.Id);
            if (existing != null && !string.IsNullOrEmpty(existing.PublicIdentity) && existing.PublicIdentity != candidate.PublicKey)
                throw new IOException("La identidad de este equipo cambió. No se sustituirá el vínculo automáticamente.");

            lock (gate)
            {
                // A completed or expired request may be replaced; only a live, unfinished one
                // blocks a new Begin.
                if (pending != null && !pending.Completed && pending.Remaining > 0)
                    throw new IOException("Ya hay una conexión en espera. Cancélela primero.");

                pending = new PendingConnect
                {
                    Target = new Candidate
                    {
                        Id = candidate.Id, Name = candidate.Name, Address = candidate.Address,
                        PublicKey = candidate.PublicKey, Seen = candidate.Seen
                    }
                };
            }
        }

        /// <summary>
        /// Clearing the reference is enough: Active compares by reference, so an exchange still
        /// holding the old request stops before it stores a link.
        /// </summary>
        public void Cancel() { lock (gate) pending = null; }

        public void BlockRemote(string id)
        {
            // Revokes the stored permission and bumps the revision so a prompt already open cannot
            // re-grant it. It also clears the rate limit so the peer's next request reaches the
            // user at once.
            lock (gate) { store.RevokeRemote(id); policyRevision++; lastRequest = 0; }
        }

        public void Stop()
        {
            // Once stopped, no pending request can become active again, and unapproved control
            // requests get BUSY.
            lock (gate) { stopped = true; pending = null; }
        }

        private bool Active(PendingConnect p)
        {
            // A request is live only while it is still the current pending object, time remains
            // and the instance is not stopped.
            return !stopped && p != null && ReferenceEquals(p, pending) && p.Remaining > 0;
        }

        private bool Matches(PendingConnect p, string id, string key)
        {
            // Both the peer's ID and its public key must match the chosen target, so a different
            // key under the same ID is not accepted.
            return Active(p) && p.Target.Id == id && p.Target.PublicKey == key;
        }

        private static string Join(string[] fields, int count)
        {
            // Rebuilds the signed text from the first count fields; for a seven-field line,
            // Join(p, 6) yields everything before the trailing signature.
            return string.Join("|", fields.Take(count));
        }

        // Returns true only when this connection belonged to the consent protocol.
        public bool Handle(TcpClient c, string[] p)
        {
            if (p.Length == 0 || (p[0] != "M2" && p[0] != "REQ2")) return false;
            NetworkStream stream = c.GetStream();
            string address = ((System.Net.IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();

            // Both message kinds carry seven fields: kind, sender ID, name, nonce, sender key,
            // payload (the encrypted proof or the mode), and a signature over the first six.
            if (p.Length != 7 || !Crypto.Hex(p[1], 32) || p[1] == store.Data.Id || !Crypto.Hex(p[3], 32))
            {
                Lan.WriteLine(stream, "DENIED");
                return true;
            }

            if (p[0] == "M2")
            {
                PendingConnect selected;
                lock (gate)
                {
                    selected = pending;
                    // Answers WAIT unless we picked this exact peer and the sender has the lower
                    // ID. The higher-ID side never dials, so the roles stay fixed; with IDs
                    // starting "1a" and "9f", only the "1a" side sends M2.
                    if (!Matches(selected, p[1], p[4]) || string.CompareOrdinal(p[1], store.Data.Id) >= 0)
                    {
                        Lan.WriteLine(stream, "WAIT");
                        return true;
                    }
                }
                // The signature check and decryption run outside gate; the request is checked
                // again after the peer's ACK.
                if (!PeerIdentity.Verify(p[4], Join(p, 6), p[6])) { Lan.WriteLine(stream, "DENIED"); return true; }

                // The decrypted value is the dialer's random proof. We add our own proof,
                // encrypted to the dialer's key, so each side contributes one half of the key
                // material.
                string secret = identity.Decrypt(p[5]);
                if (!Crypto.Hex(secret, 64)) { Lan.WriteLine(stream, "DENIED"); return true; }
                string proof = Crypto.RandomHex(32);
                string matchNonce = Crypto.RandomHex(16);
                string intro = "MATCH|" + store.Data.Id + "|" + p[3] + "|" + matchNonce + "|" +
                               PeerIdentity.Encrypt(p[4], proof);
                // The MAC is keyed by the dialer's proof and covers our proof, both IDs and both
                // nonces. Attempt builds the identical string from its side, so both sides compute
                // the same key without sending it.
                string sessionKey = Crypto.Mac(secret, "M2|" + proof + "|" + p[1] + "|" +
                                               store.Data.Id + "|" + p[3] + "|" + matchNonce);
                Lan.WriteLine(stream, intro + "|" + identity.Sign(intro));
                // The ACK proves the dialer decrypted our proof. The match is re-checked under
                // gate because Cancel or Begin may have replaced the request while we waited.
                string ack = Lan.ReadLine(stream);
                lock (gate)
                {
                    if (!Matches(selected, p[1], p[4]) || !Crypto.Same(ack, "ACK|" + Crypto.Mac(sessionKey, intro)))
                    {
                        Lan.WriteLine(stream, "DENIED");
                        return true;
                    }
                    // The link is stored before SAVED is sent, so the dialer stores its side only
                    // after ours exists.
                    store.Link(p[1], Lan.DecodeName(p[2]), address, sessionKey, p[4]);
                    selected.Completed = true;
                    Lan.WriteLine(stream, "SAVED|" + Crypto.Mac(sessionKey, "SAVED|" + intro));
                }
                if (Notice != null) Notice("Conectado con " + selected.Target.Name + ". Vínculo guardado; archivos y control conservan sus permisos.");
                return true;
            }

            // The rest handles REQ2, where field 5 is the requested mode.
            if ((p[5] != "RDP" && p[5] != "VNC") || !PeerIdentity.Verify(p[4], Join(p, 6), p[6]))
            {
                Lan.WriteLine(stream, "DENIED");
                return true;
            }
            string name = Lan.DecodeName(p[2]);
            long revision;
            lock (gate)
            {
                // A stored permission for this ID and key answers ALLOW without prompting and
                // without touching the rate limit.
                if (!stopped && store.RemoteAllowed(p[1], p[4]))
                {
                    SendDecision(stream, p, "ALLOW");
                    return true;
                }
                long now = Stopwatch.GetTimestamp();
                // At most one prompt is open at a time, and at most one starts per 15 seconds.
                // Elapsed time is timestamp ticks divided by Stopwatch.Frequency, so a request 10
                // seconds after the last prompt gets BUSY.
                if (stopped || dialogOpen || (lastRequest != 0 && (now - lastRequest) / (double)Stopwatch.Frequency < 15))
                {
                    Lan.WriteLine(stream, "BUSY");
                    return true;
                }
                lastRequest = now;
                dialogOpen = true;
                // Snapshot of the revision, so a BlockRemote during the prompt can void the
                // answer.
                revision = policyRevision;
            }
            bool approved = false;
            try
            {
                // The callback may block on the user, so it runs without gate; the finally block
                // clears dialogOpen even if it throws.
                approved = ApproveControl != null && ApproveControl(new ControlRequest
                {
                    Id = p[1], Name = name, Address = address, Mode = p[5],
                    Fingerprint = PeerIdentity.Fingerprint(p[4])
                });
            }
            finally
            {
                lock (gate) dialogOpen = false;
            }
            lock (gate)
            {
                // Permission is stored only if the user approved, the instance was not stopped and
                // no block happened meanwhile. The grant is recorded by ID and key, not by mode.
                approved = approved && !stopped && revision == policyRevision;
                if (approved) store.AllowRemote(p[1], name, p[4]);
                SendDecision(stream, p, approved ? "ALLOW" : "DENY");
            }
            return true;
        }

        private void SendDecision(Stream stream, string[] request, string decision)
        {
            // The reply echoes our ID, the requester's nonce, the decision and the mode, signed by
            // our identity, so RequestControl can tie it to its own request.
            string payload = "DECISION|" + store.Data.Id + "|" + request[3] + "|" + decision + "|" + request[5];
            Lan.WriteLine(stream, payload + "|" + identity.Sign(payload));
        }

        /// <summary>
        /// Meant to be called repeatedly. Only the lower-ID side dials, and Busy keeps a slow
        /// attempt from overlapping the next Tick.
        /// </summary>
        public void Tick()
        {
            PendingConnect selected;
            lock (gate)
            {
                selected = pending;
                if (!Active(selected) || selected.Completed || selected.Busy ||
                    string.CompareOrdinal(store.Data.Id, selected.Target.Id) >= 0)
                    return;
                selected.Busy = true;
            }
            try { Attempt(selected); }
            catch (Exception ex)
            {
                // Network and crypto failures become a message on the request, and the next Tick
                // retries. Other exceptions propagate after Busy is cleared.
                if (ex is IOException || ex is SocketException || ex is CryptographicException || ex is FormatException)
                    selected.Error = "Aún no se completó. Compruebe la otra app y su firewall.";
                else throw;
            }
            finally { lock (gate) selected.Busy = false; }
        }

        /// <summary>
        /// One dial attempt: send a signed M2 carrying our proof encrypted to the target. It then
        /// stops on WAIT, or completes the MATCH, ACK and SAVED exchange.
        /// </summary>
        private void Attempt(PendingConnect selected)
        {
            using (TcpClient c = Lan.Connect(selected.Target.Address))
            {
                // Caps each blocking read at 4 seconds, so a silent peer cannot hold the attempt,
                // and its Busy flag, indefinitely.
                c.ReceiveTimeout = 4000;
                string proof = Crypto.RandomHex(32);
                string m2 = "M2|" + store.Data.Id + "|" + Lan.Name64() + "|" + selected.Nonce + "|" +
                            identity.PublicKey + "|" + PeerIdentity.Encrypt(selected.Target.PublicKey, proof);
                NetworkStream stream = c.GetStream();
                Lan.WriteLine(stream, m2 + "|" + identity.Sign(m2));
                string[] answer = Lan.ReadLine(stream).Split('|');
                // WAIT means the peer has not chosen us yet; the request stays pending for the
                // next Tick.
                if (answer.Length == 1 && answer[0] == "WAIT") return;
                // The reply must name our chosen target, echo our nonce and be signed by the key
                // the user selected.
                if (answer.Length != 6 || answer[0] != "MATCH" || answer[1] != selected.Target.Id ||
                    answer[2] != selected.Nonce || !Crypto.Hex(answer[3], 32) ||
                    !PeerIdentity.Verify(selected.Target.PublicKey, Join(answer, 5), answer[5]))
                    throw new IOException("No coincide la identidad seleccionada.");
                string secret = identity.Decrypt(answer[4]);
                if (!Crypto.Hex(secret, 64)) throw new IOException("Respuesta no válida.");

                string intro = Join(answer, 5);
                // Uses the same input that Handle builds: keyed by our proof, over the peer's
                // proof, the dialer ID, the receiver ID, our nonce and the peer's match nonce.
                string sessionKey = Crypto.Mac(proof, "M2|" + secret + "|" + store.Data.Id + "|" +
                                               selected.Target.Id + "|" + selected.Nonce + "|" + answer[3]);
                lock (gate)
                {
                    if (!Active(selected)) return;
                    // Sending the ACK under gate means a request cancelled before this point never
                    // lets the peer store a link.
                    Lan.WriteLine(stream, "ACK|" + Crypto.Mac(sessionKey, intro));
                }
                // Read outside gate so a slow peer does not block Cancel, Stop or other handlers.
                string finalMac = Lan.ReadLine(stream);
                if (!Crypto.Same(finalMac, "SAVED|" + Crypto.Mac(sessionKey, "SAVED|" + intro)))
                    throw new IOException("No se confirmó el vínculo.");
                lock (gate)
                {
                    // The request may have been cancelled, replaced or expired during the read
                    // above, so activity is checked again before saving.
                    if (!Active(selected)) return;
                    // The name and address come from the user's selection, not from the wire.
                    store.Link(selected.Target.Id, selected.Target.Name, selected.Target.Address,
                               sessionKey, selected.Target.PublicKey);
                    selected.Completed = true;
                }
                if (Notice != null) Notice("Conectado con " + selected.Target.Name + ". Vínculo guardado; no se concedieron permisos globales.");
            }
        }

        /// <summary>
        /// Sends a signed REQ2 and waits for the receiver's signed decision. It returns true only
        /// for ALLOW and throws on BUSY or on a reply that fails verification.
        /// </summary>
        public bool RequestControl(Candidate peer, string mode, CancellationToken cancel)
        {
            if ((mode != "RDP" && mode != "VNC") || peer == null || !PeerIdentity.Valid(peer.PublicKey))
                throw new IOException("Abra la versión nueva en el otro equipo para solicitar permiso.");
            LinkedPeer linked = store.Find(peer.Id);
            if (linked != null && !string.IsNullOrEmpty(linked.PublicIdentity) &&
                linked.PublicIdentity != peer.PublicKey)
                throw new IOException("La identidad cambió; no se enviará la solicitud.");

            using (TcpClient c = Lan.Connect(peer.Address))
            using (cancel.Register(c.Close))
            {
                cancel.ThrowIfCancellationRequested();
                // The 65-second read timeout leaves room for the receiver to show its approval
                // prompt before the read gives up.
                c.ReceiveTimeout = 65000;
                string nonce = Crypto.RandomHex(16);
                string request = "REQ2|" + store.Data.Id + "|" + Lan.Name64() + "|" + nonce + "|" +
                                   identity.PublicKey + "|" + mode;
                NetworkStream stream = c.GetStream();
                Lan.WriteLine(stream, request + "|" + identity.Sign(request));
                string[] decision = Lan.ReadLine(stream).Split('|');
                cancel.ThrowIfCancellationRequested();
                if (decision.Length == 1 && decision[0] == "BUSY")
                    throw new IOException("El otro equipo está atendiendo una solicitud. Espere unos segundos.");
                // The decision must be signed by the chosen peer's key and echo our fresh nonce
                // and mode, so a decision given for another request is rejected.
                if (decision.Length != 6 || decision[0] != "DECISION" || decision[1] != peer.Id ||
                    decision[2] != nonce || decision[4] != mode ||
                    !PeerIdentity.Verify(peer.PublicKey, Join(decision, 5), decision[5]))
                    throw new IOException("No se pudo verificar la respuesta.");
                return decision[3] == "ALLOW";
            }
        }
    }

    /// <summary>
    /// Self-test that runs two engines against the first local address with throwaway stores. It
    /// returns a PASS summary or throws at the first failed check.
    /// </summary>
    public static class ConsentChecks
    {
        public static string Run()
        {
            int n = 0;
            // Counts checks and throws with the message of the first one that fails.
            Action<bool, string> ok = delegate(bool v, string message) { n++; if (!v) throw new Exception(message); };
            string dir = Path.Combine(Path.GetTempPath(), "EnlaceLAN-consent-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Engine first = null, second = null;
            try
            {
                Store a = new Store(Path.Combine(dir, "a")), b = new Store(Path.Combine(dir, "b"));
                // Orders the stores by ID so first is always the lower-ID side, the one whose Tick
                // dials.
                Store low = string.CompareOrdinal(a.Data.Id, b.Data.Id) < 0 ? a : b;
                Store high = ReferenceEquals(low, a) ? b : a;
                first = new Engine(low); second = new Engine(high); second.Start();
                string address = Lan.Addresses().First().Address.ToString();
                Candidate peerHigh = new Candidate { Id = high.Data.Id, Name = "Receptor", Address = address, PublicKey = second.Identity.PublicKey };
                Candidate peerLow = new Candidate { Id = low.Data.Id, Name = "Solicitante", Address = address, PublicKey = first.Identity.PublicKey };
                ok(PeerIdentity.Valid(peerHigh.PublicKey), "Clave publica no válida.");
                ok(!PeerIdentity.Valid("garbage"), "Clave no válida aceptada.");
                string signature = first.Identity.Sign("message");
                ok(PeerIdentity.Verify(first.Identity.PublicKey, "message", signature), "Firma no valida.");
                ok(!PeerIdentity.Verify(first.Identity.PublicKey, "altered", signature), "Firma alterada aceptada.");
                ok(!PeerIdentity.Verify(second.Identity.PublicKey, "message", signature), "Otra clave aceptada.");
                ok(new PeerIdentity(low.DirectoryPath).PublicKey == first.Identity.PublicKey, "Identidad no persistida.");
                string plain = Crypto.RandomHex(32);
                ok(second.Identity.Decrypt(PeerIdentity.Encrypt(second.Identity.PublicKey, plain)) == plain,
                    "Cifrado asimétrico no coincide.");
                first.Consent.Tick();
                ok(low.All().Count == 0 && high.All().Count == 0, "Se vinculó sin clic.");

                first.Consent.Begin(peerHigh);
                ok(first.Consent.Pending.Remaining == 180, "Espera no es de 180 segundos.");
                // Only one side has chosen, so the peer answers WAIT and nothing is stored.
                first.Consent.Tick();
                ok(low.All().Count == 0 && high.All().Count == 0, "Se vinculó con clic unilateral.");
                first.Consent.Cancel(); ok(first.Consent.Pending == null, "No canceló.");

                first.Consent.Begin(peerHigh);
                // A zero lifetime makes the request inactive, so Tick skips it even though both
                // sides chose each other.
                first.Consent.Pending.Lifetime = TimeSpan.Zero;
                second.Consent.Begin(peerLow);
                first.Consent.Tick();
                ok(low.All().Count == 0 && high.All().Count == 0, "Aceptó solicitud caducada.");
                first.Consent.Cancel(); second.Consent.Cancel();

                first.Consent.Begin(peerHigh); second.Consent.Begin(peerLow);
                // Both sides chose each other, so one Tick completes the whole exchange on both
                // stores.
                first.Consent.Tick();
                ok(low.All().Count == 1 && high.All().Count == 1, "No coincidieron las dos peticiones.");
                ok(first.Consent.Pending.Completed && second.Consent.Pending.Completed, "No se confirmó en ambos.");
                ok(Crypto.Unprotect(low.All()[0].ProtectedKey) == Crypto.Unprotect(high.All()[0].ProtectedKey),
                    "Claves finales diferentes.");
                ok(first.Check(low.Find(high.Data.Id), address) >= 0, "Vínculo guardado no autentica.");
                ok(new Store(low.DirectoryPath).Find(high.Data.Id).PublicIdentity == second.Identity.PublicKey,
                    "No se fijó la identidad.");
                // The same ID with a different key must be refused by Begin, because the first
                // link pinned the key.
                Candidate impostor = new Candidate { Id = high.Data.Id, Name = "Falso", Address = address, PublicKey = first.Identity.PublicKey };
                bool denied = false; try { first.Consent.Begin(impostor); } catch (IOException) { denied = true; }
                ok(denied, "Cambio de identidad aceptado.");
                low.Forget(high.Data.Id); high.Forget(low.Data.Id);

                int dialogs = 0;
                second.Consent.ApproveControl = delegate(ControlRequest r) { dialogs++; return false; };
                ok(!first.Consent.RequestControl(peerHigh, "RDP", CancellationToken.None), "Se ignoró rechazo del receptor.");
                ok(dialogs == 1, "No se notificó al receptor.");
                denied = false;
                // A second request within 15 seconds of the first prompt must get BUSY, which
                // surfaces as an IOException, without a new prompt.
                try { first.Consent.RequestControl(peerHigh, "RDP", CancellationToken.None); } catch (IOException) { denied = true; }
                ok(denied && dialogs == 1, "No se limitó el spam de solicitudes.");
                second.Dispose();
                // A fresh engine resets the rate limit so the next prompt can be shown.
                second = new Engine(high); second.Start();
                int approvals = 0;
                second.Consent.ApproveControl = delegate(ControlRequest r) { approvals++; return r.Mode == "VNC"; };
                ok(first.Consent.RequestControl(peerHigh, "VNC", CancellationToken.None), "No llegó el permiso del receptor.");
                ok(low.All().Count == 0 && high.All().Count == 0, "Permitir pantalla no debe crear vínculo ni compartir cuentas.");
                ok(approvals == 1, "No se pidió autorización inicial.");
                // A grant given for VNC also answers RDP, since the stored permission is keyed by
                // ID and key only.
                ok(first.Consent.RequestControl(peerHigh, "RDP", CancellationToken.None), "La autorización VNC no cubrió RDP.");
                ok(first.Consent.RequestControl(peerHigh, "VNC", CancellationToken.None), "No se reutilizó la autorización VNC.");
                ok(approvals == 1, "Se volvió a pedir permiso a un equipo autorizado.");
                Store remote = new Store(high.DirectoryPath);
                ok(remote.RemoteAllowed(low.Data.Id, first.Identity.PublicKey), "No se guardó el permiso en disco.");
                ok(!remote.RemoteAllowed(low.Data.Id, second.Identity.PublicKey), "El permiso depende solo del ID, no de la clave.");
                second.Dispose();
                second = new Engine(remote); second.Start();
                second.Consent.ApproveControl = delegate(ControlRequest r) { approvals++; return false; };
                ok(first.Consent.RequestControl(peerHigh, "RDP", CancellationToken.None), "Se perdió el permiso tras reiniciar el receptor.");
                ok(approvals == 1, "El reinicio volvió a mostrar permiso.");
                // After a block the next request prompts again; BlockRemote reset the rate limit,
                // so it is not BUSY.
                second.Consent.BlockRemote(low.Data.Id);
                ok(!new Store(high.DirectoryPath).RemoteAllowed(low.Data.Id, first.Identity.PublicKey), "El bloqueo no persistió.");
                ok(!first.Consent.RequestControl(peerHigh, "VNC", CancellationToken.None), "Un equipo bloqueado siguió entrando.");
                ok(approvals == 2, "Tras bloquear debe volver a consultar al receptor.");
                second.Consent.BlockRemote(low.Data.Id);
                second.Consent.ApproveControl = delegate(ControlRequest r) { approvals++; return true; };
                ok(first.Consent.RequestControl(peerHigh, "RDP", CancellationToken.None), "No se pudo autorizar de nuevo.");
                ok(approvals == 3, "Falta segunda autorización explícita tras bloqueo.");
                second.Consent.BlockRemote(low.Data.Id);
                // Blocking from inside the prompt changes the revision, so the approval returned
                // afterwards must not be stored.
                second.Consent.ApproveControl = delegate(ControlRequest r) {
                    second.Consent.BlockRemote(low.Data.Id);
                    return true;
                };
                ok(!first.Consent.RequestControl(peerHigh, "RDP", CancellationToken.None), "Un permiso pendiente sobrescribió un bloqueo posterior.");
                ok(!new Store(high.DirectoryPath).RemoteAllowed(low.Data.Id, first.Identity.PublicKey), "Se restauró permiso revocado durante el aviso.");
                CancellationTokenSource cancelRequest = new CancellationTokenSource();
                cancelRequest.Cancel();
                denied = false;
                // A token cancelled in advance must abort with OperationCanceledException.
                try { first.Consent.RequestControl(peerHigh, "RDP", cancelRequest.Token); } catch (OperationCanceledException) { denied = true; }
                ok(denied, "No se canceló la solicitud remota.");
                ok(!File.ReadAllText(Path.Combine(low.DirectoryPath, "settings.json")).Contains(plain), "Se persistió secreto en claro.");
                return "PASS: " + n + " comprobaciones de consentimiento, firmas, cifrado, doble clic, cancelación, caducidad inyectada, persistencia, rechazo y permiso por TCP local. No prueba credenciales Windows ni una sesión remota.";
            }
            finally
            {
                // Engines are disposed before the temporary directory is deleted.
                if (first != null) first.Dispose();
                if (second != null) second.Dispose();
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
