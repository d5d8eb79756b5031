using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EnlaceLAN
{
    public sealed class MainForm : Form
    {
        private readonly Store store;
        private readonly Engine engine;
        private readonly RemoteAccessHub hub;
        private readonly GradientHeader header = new GradientHeader { Title = "Enlace LAN", Subtitle = "Equipos de su red local", BadgeText = "Iniciando", BadgeActive = false };
        private readonly NotifyIcon tray = new NotifyIcon { Text = "Enlace LAN", Icon = SystemIcons.Application };
        private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 1500 };
        private readonly Label notice = new Label { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(16, 6, 16, 0), Font = Ui.Small, ForeColor = Ui.Muted, Text = "Solo se vinculan equipos que se eligen mutuamente o con una invitación." };
        /// <summary>
        /// The cards that are always shown; the pending card comes and goes.
        /// </summary>
        private readonly List<Card> cards = new List<Card>();
        private readonly Dictionary<string, StatusPill> pills = new Dictionary<string, StatusPill>();
        private readonly FlowLayoutPanel nearbyList = Vertical(), linkList = Vertical(), allowedList = Vertical();
        private string nearbyShown, linksShown, allowedShown;
        private readonly Card pendingCard;
        private readonly CountdownRing ring = new CountdownRing();
        private readonly Spinner pendingSpinner = new Spinner(), requestSpinner = new Spinner();
        private readonly Label pendingText = Note(""), requestText = Note(""), invitationText = Note(""), pairResult = Note(""), routeText = Note("");
        private readonly FlowLayoutPanel requestRow;
        private CancellationTokenSource requestCancel;
        private readonly UiButton generate;
        private readonly TextBox pairAddress = Box(), pairCode = Box(), pairId = Box();
        private readonly ComboBox profileBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 355, FormattingEnabled = true };
        private readonly Dictionary<string, TextBox> profileFields = new Dictionary<string, TextBox>();
        private RemoteProfile draft = new RemoteProfile();

        public MainForm(Store store)
        {
            this.store = store;
            Text = "Enlace LAN";
            ClientSize = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Canvas;
            Font = Ui.Body;
            hub = new RemoteAccessHub(store);
            engine = new Engine(store);

            FlowLayoutPanel first = Column(), second = Column(), third = Column();
            AddCard(first, "Equipos cercanos", 240, nearbyList, requestRow = Row(requestSpinner, requestText, Button("Cancelar", delegate { if (requestCancel != null) requestCancel.Cancel(); })));
            requestRow.Visible = false;
            pendingCard = AddCard(first, "Conexión en espera", 150, Row(ring, pendingSpinner, pendingText), Button("Cancelar", delegate { engine.Consent.Cancel(); RefreshLists(); }));
            pendingCard.Highlight = true;
            pendingText.MaximumSize = new Size(240, 0);
            cards.Remove(pendingCard);
            AddCard(first, "Vínculos", 190, linkList);

            AddCard(second, "Invitación", 300,
                generate = Button("Generar invitación", delegate { engine.NewInvitation(); RefreshLists(); }, true), invitationText,
                Note("Para vincular con otro equipo, escriba su dirección y su código:"),
                Field("Dirección", pairAddress), Field("Código", pairCode), Field("Id (opcional)", pairId),
                Button("Vincular", delegate { Pair(); }), pairResult);
            AddCard(second, "Pueden controlar este equipo", 140, allowedList);
            var tools = new FlowLayoutPanel { Width = 360, Height = 105 };
            tools.Controls.AddRange(new Control[]
            {
                Button("Preparar firewall", delegate { Tool(() => SystemActions.Firewall(Application.ExecutablePath, true)); }),
                Button("Permitir un juego", delegate
                {
                    var game = new OpenFileDialog { Title = "Elija el juego", Filter = "Programas (*.exe)|*.exe" };
                    Pick(game, () => SystemActions.Firewall(game.FileName, false));
                }),
                Button("Compartir carpeta", delegate
                {
                    var folder = new FolderBrowserDialog { Description = "Carpeta que compartirá en la red local" };
                    Pick(folder, () => SystemActions.Share(folder.SelectedPath));
                }),
                Button("Dejar de compartir", delegate
                {
                    var state = new OpenFileDialog { Title = "Elija el state.json de la carpeta compartida", Filter = "state.json|state.json" };
                    Pick(state, () => SystemActions.Admin(AdminPlans.Unshare(state.FileName)));
                }),
                Button("Instalar para mi usuario", delegate { Tool(SystemActions.Install); })
            });
            AddCard(second, "Herramientas", 170, tools);

            var profileControls = new List<Control> { profileBox };
            foreach (string[] field in new[] { new[] { "Name", "Nombre" }, new[] { "Address", "Dirección" }, new[] { "AlternateAddress", "Dirección alternativa" }, new[] { "VpnService", "Servicio VPN" }, new[] { "RdpFile", "Archivo RDP" }, new[] { "RdpUser", "Usuario RDP" }, new[] { "VncViewer", "Visor VNC" }, new[] { "VncSecret", "Clave VNC" } })
                profileControls.Add(Field(field[1], profileFields[field[0]] = Box()));
            profileFields["VncSecret"].UseSystemPasswordChar = true;
            profileControls.Add(Row(Button("Guardar", delegate { SaveProfile(); }), Button("Abrir RDP", delegate { Open("RDP"); }, true), Button("Abrir VNC", delegate { Open("VNC"); }, true)));
            profileControls.Add(routeText);
            AddCard(third, "Acceso remoto", 480, profileControls.ToArray());
            profileBox.Format += (sender, e) => e.Value = ((RemoteProfile)e.ListItem).Name;
            profileBox.DropDown += delegate { FillProfiles(); };
            profileBox.SelectionChangeCommitted += delegate { ShowProfile(); };
            FillProfiles();
            ShowProfile();

            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), AutoScroll = true };
            body.Controls.AddRange(new Control[] { first, second, third });
            Controls.Add(body);
            Controls.Add(notice);
            Controls.Add(header);

            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Items.Add("Abrir", null, delegate { ShowWindow(); });
            tray.ContextMenuStrip.Items.Add("Salir", null, delegate { Close(); });
            tray.DoubleClick += delegate { ShowWindow(); };

            // The engine calls these on worker threads; Confirm and ApproveControl wait there for
            // the person's answer on the UI thread.
            engine.Notice = engine.Consent.Notice = Notify;
            engine.Confirm = text => (bool)Invoke((Func<bool>)(() =>
                MessageBox.Show(text, "Enlace LAN", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes));
            engine.Consent.ApproveControl = request => (bool)Invoke((Func<bool>)(() =>
            {
                using (Form prompt = ApprovalPrompt(request)) return prompt.ShowDialog() == DialogResult.Yes;
            }));
            engine.Start();
            header.BadgeText = "Escuchando";
            header.BadgeActive = true;
            tray.Visible = true;
            FormClosed += delegate
            {
                refresh.Dispose();
                tray.Dispose();
                engine.Dispose();
            };
            refresh.Tick += delegate { RefreshLists(); };
            refresh.Start();
            RefreshLists();
        }

        private static FlowLayoutPanel Vertical()
        {
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0) };
        }

        private static FlowLayoutPanel Column()
        {
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0, 0, 10, 0) };
        }

        private static FlowLayoutPanel Row(params Control[] items)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
            row.Controls.AddRange(items);
            return row;
        }

        private static Label Note(string text)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(355, 0), ForeColor = Ui.Ink, Margin = new Padding(0, 4, 0, 6) };
        }

        private static TextBox Box()
        {
            return new TextBox { Width = 210 };
        }

        private static Control Field(string label, TextBox box)
        {
            return Row(new Label { Text = label, Width = 135, Height = 24, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ui.Muted }, box);
        }

        private static UiButton Button(string text, EventHandler click, bool primary = false)
        {
            var button = new UiButton { Text = text, Primary = primary };
            button.ApplyTone();
            button.Click += click;
            return button;
        }

        private Card AddCard(FlowLayoutPanel column, string title, int height, params Control[] items)
        {
            var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Ui.Surface };
            content.Controls.Add(new Label { Text = title, Font = Ui.Strong, ForeColor = Ui.Ink, AutoSize = true, Margin = new Padding(0, 0, 0, 8) });
            content.Controls.AddRange(items);
            var card = new Card { Width = 408, Height = height, Margin = new Padding(0, 0, 0, 12) };
            card.Controls.Add(content);
            column.Controls.Add(card);
            cards.Add(card);
            return card;
        }

        /// <summary>
        /// An entry of a list: its text over a row of actions.
        /// </summary>
        private static Control Item(string text, params Control[] actions)
        {
            var item = Vertical();
            item.Margin = new Padding(0, 0, 0, 8);
            item.Controls.Add(Note(text));
            item.Controls.Add(Row(actions));
            return item;
        }

        /// <summary>
        /// Rebuilds a list only when what it shows has changed, so a click is never lost to a
        /// refresh.
        /// </summary>
        private static void Fill(FlowLayoutPanel list, ref string shown, string key, IEnumerable<Control> items, string empty)
        {
            if (key == shown) return;
            shown = key;
            list.Controls.Clear();
            list.Controls.AddRange(items.DefaultIfEmpty(Note(empty)).ToArray());
        }

        private void RefreshLists()
        {
            List<Candidate> nearby = engine.Candidates().OrderBy(c => c.Name).ToList();
            Fill(nearbyList, ref nearbyShown, string.Join("|", nearby.Select(c => c.Id + c.Name + c.Address)), nearby.Select(c => Item(c.Name + "   " + c.Address,
                Button("Conectar", delegate { Connect(c); }, true), Button("Control RDP", delegate { RequestControl(c, "RDP"); }), Button("Control VNC", delegate { RequestControl(c, "VNC"); }))),
                "Ningún equipo a la vista. Abra Enlace LAN en el otro equipo.");
            List<LinkedPeer> links = store.All();
            Fill(linkList, ref linksShown, string.Join("|", links.Select(p => p.Id + p.Name + p.Address)), links.Select(LinkItem), "Aún no hay vínculos.");
            List<RemotePermission> allowed = store.Data.Remote;
            Fill(allowedList, ref allowedShown, string.Join("|", allowed.Select(r => r.Id + r.Name)), allowed.Select(r => Item(r.Name,
                Button("Bloquear", delegate { engine.Consent.BlockRemote(r.Id); RefreshLists(); }))), "Ningún equipo tiene permiso.");

            PendingConnect pending = engine.Consent.Pending;
            pendingCard.Visible = pending != null && !pending.Completed && pending.Remaining > 0;
            pendingSpinner.Spin(pendingCard.Visible);
            if (pendingCard.Visible)
            {
                ring.Fraction = pending.Remaining / pending.Lifetime.TotalSeconds;
                ring.Caption = pending.Remaining + " s";
                ring.Invalidate();
                pendingText.Text = "Esperando a que " + pending.Target.Name + " (" + pending.Target.Address + ") elija este equipo." + (pending.Error == null ? "" : "\n" + pending.Error);
            }
            invitationText.Text = engine.InvitationActive ? "Código: " + engine.Invitation + "\nId de este equipo: " + store.Data.Id : "Sin invitación activa.";
        }

        private Control LinkItem(LinkedPeer peer)
        {
            StatusPill pill;
            if (!pills.TryGetValue(peer.Id, out pill)) pills[peer.Id] = pill = new StatusPill { Caption = "Sin comprobar" };
            return Item(peer.Name + "   " + peer.Address, pill,
                Button("Comprobar", delegate
                {
                    Tone(pill, "Comprobando...", Ui.Muted);
                    Work(() => engine.Check(store.Find(peer.Id), peer.Address) + " ms", (text, failed) => Tone(pill, text, failed ? Ui.Danger : Ui.Ok));
                }),
                Button("Olvidar", delegate
                {
                    if (MessageBox.Show("¿Olvidar el vínculo con " + peer.Name + "?", "Enlace LAN", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    store.Forget(peer.Id);
                    RefreshLists();
                }));
        }

        private static void Tone(StatusPill pill, string caption, Color tone)
        {
            pill.Caption = caption;
            pill.Tone = tone;
            pill.Invalidate();
        }

        /// <summary>
        /// Runs a job on a worker thread and hands its text, or the message of what it threw, back
        /// to the UI thread.
        /// </summary>
        private void Work(Func<string> job, Action<string, bool> done)
        {
            Task.Run(() =>
            {
                string text;
                bool failed = false;
                try { text = job(); }
                catch (Exception ex) { text = ex.Message; failed = true; }
                if (!IsDisposed) BeginInvoke(done, text, failed);
            });
        }

        private void Connect(Candidate candidate)
        {
            try { engine.Consent.Begin(candidate); }
            catch (IOException ex) { MessageBox.Show(ex.Message, "Enlace LAN", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            RefreshLists();
        }

        private void RequestControl(Candidate candidate, string mode)
        {
            if (requestCancel != null) return;
            CancellationTokenSource cancel = requestCancel = new CancellationTokenSource();
            RemoteProfile profile = hub.Profile(candidate.Id, candidate.Name, candidate.Address);
            requestText.Text = "Pidiendo control " + mode + " a " + candidate.Name + "...";
            requestRow.Visible = true;
            requestSpinner.Spin(true);
            Work(() =>
            {
                if (!engine.Consent.RequestControl(candidate, mode, cancel.Token)) return candidate.Name + " rechazó el control remoto.";
                return "Sesión " + mode + " abierta. " + Describe(mode == "RDP" ? hub.OpenRdp(profile) : hub.OpenVnc(profile));
            }, (text, failed) =>
            {
                requestCancel = null;
                requestRow.Visible = false;
                requestSpinner.Spin(false);
                MessageBox.Show(cancel.IsCancellationRequested ? "Solicitud cancelada." : text, "Enlace LAN");
            });
        }

        private void Pair()
        {
            string address = pairAddress.Text.Trim(), code = pairCode.Text, id = pairId.Text.Trim();
            pairResult.Text = "Vinculando...";
            pairResult.ForeColor = Ui.Muted;
            Work(() => "Vinculado con " + engine.Pair(address, code, id) + ".", (text, failed) =>
            {
                pairResult.Text = text;
                pairResult.ForeColor = failed ? Ui.Danger : Ui.Ok;
                RefreshLists();
            });
        }

        /// <summary>
        /// Saved profiles, then the nearby PCs' and a new one. The selected profile keeps its
        /// object, so edits not yet saved stay in the fields.
        /// </summary>
        private void FillProfiles()
        {
            var selected = profileBox.SelectedItem as RemoteProfile;
            List<RemoteProfile> profiles = hub.Configuration.Profiles.ToList();
            foreach (Candidate c in engine.Candidates())
                if (profiles.All(p => p.Id != c.Id)) profiles.Add(selected != null && selected.Id == c.Id ? selected : hub.Profile(c.Id, c.Name, c.Address));
            if (!profiles.Contains(draft)) profiles.Add(draft);
            profileBox.Items.Clear();
            profileBox.Items.AddRange(profiles.ToArray());
            profileBox.SelectedItem = profiles.Contains(selected) ? selected : draft;
        }

        private void ShowProfile()
        {
            foreach (KeyValuePair<string, TextBox> field in profileFields)
                field.Value.Text = (string)typeof(RemoteProfile).GetField(field.Key).GetValue(profileBox.SelectedItem);
        }

        private RemoteProfile EditedProfile()
        {
            var profile = (RemoteProfile)profileBox.SelectedItem;
            foreach (KeyValuePair<string, TextBox> field in profileFields)
                typeof(RemoteProfile).GetField(field.Key).SetValue(profile, field.Value.Text);
            return profile;
        }

        private void SaveProfile()
        {
            RemoteProfile profile = EditedProfile();
            try { hub.Save(profile); }
            catch (Exception ex) { routeText.Text = ex.Message; return; }
            if (profile == draft) draft = new RemoteProfile();
            FillProfiles();
            routeText.Text = "Perfil guardado.";
        }

        private void Open(string mode)
        {
            RemoteProfile profile = EditedProfile();
            routeText.Text = "Buscando ruta...";
            routeText.ForeColor = Ui.Muted;
            Work(() => Describe(mode == "RDP" ? hub.OpenRdp(profile) : hub.OpenVnc(profile)), (text, failed) =>
            {
                routeText.Text = text;
                routeText.ForeColor = failed ? Ui.Danger : Ui.Ok;
            });
        }

        private static string Describe(RemoteRoute route)
        {
            return "Ruta: " + route.Address + ", puerto " + route.Port + ", por " + route.Interface + ", vía " + route.Via + ".";
        }

        private void Tool(Func<string> action)
        {
            try { MessageBox.Show(action(), "Enlace LAN"); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Enlace LAN", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Pick(CommonDialog dialog, Func<string> action)
        {
            using (dialog)
                if (dialog.ShowDialog(this) == DialogResult.OK) Tool(action);
        }

        private void Notify(string text)
        {
            if (!IsHandleCreated) return;
            BeginInvoke((Action)delegate
            {
                notice.Text = text;
                if (!Visible) tray.ShowBalloonTip(5000, "Enlace LAN", text, ToolTipIcon.Info);
                RefreshLists();
            });
        }

        private void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Rechazar is both the default and the cancel button, so Enter, Escape and closing all
        /// refuse.
        /// </summary>
        private static Form ApprovalPrompt(ControlRequest request)
        {
            var allow = new UiButton { Text = "Permitir", DialogResult = DialogResult.Yes, Location = new Point(220, 190) };
            var deny = new UiButton { Text = "Rechazar", DialogResult = DialogResult.No, Location = new Point(330, 190) };
            var prompt = new Form
            {
                Text = "Enlace LAN - solicitud de control", ClientSize = new Size(460, 240), FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false, TopMost = true, BackColor = Ui.Canvas,
                Font = Ui.Body, AcceptButton = deny, CancelButton = deny
            };
            prompt.Controls.Add(new Label
            {
                Location = new Point(18, 16), Size = new Size(424, 165), ForeColor = Ui.Ink,
                Text = request.Name + " (" + request.Address + ") pide controlar este equipo por " + request.Mode + ".\n\n" +
                       "Huella de su identidad: " + request.Fingerprint + "\n\n" +
                       "Permita solo si reconoce el equipo y la huella coincide con la que muestra. El permiso se recuerda hasta que lo bloquee."
            });
            prompt.Controls.Add(allow);
            prompt.Controls.Add(deny);
            prompt.ActiveControl = deny;
            return prompt;
        }

        private static void Expect(ref int checks, bool ok, string message)
        {
            checks++;
            if (!ok) throw new Exception(message);
        }

        public string UiSmoke()
        {
            int checks = 0;
            Expect(ref checks, header.BadgeText == "Escuchando" && header.BadgeActive, "La cabecera no indica que el motor escucha.");
            foreach (Card card in cards)
                Expect(ref checks, card.Visible && ClientRectangle.Contains(RectangleToClient(card.RectangleToScreen(card.ClientRectangle))), "Una tarjeta no se ve entera en la ventana.");
            generate.PerformClick();
            Expect(ref checks, Crypto.Hex(engine.Invitation, 32) && engine.InvitationActive && invitationText.Text.Contains(engine.Invitation), "La invitación generada no se muestra.");
            return "PASS: " + checks + " comprobaciones de interfaz.";
        }

        /// <summary>
        /// Shows the approval prompt for a made-up request and answers it with its default button.
        /// </summary>
        public void PermissionUiSmoke(string path)
        {
            try
            {
                string key = engine.Identity.PublicKey;
                var request = new ControlRequest { Id = Crypto.RandomHex(16), Name = "Equipo de prueba", Address = "192.0.2.10", Mode = "VNC", Fingerprint = PeerIdentity.Fingerprint(key) };
                string shown = null, byDefault = null;
                bool approved;
                using (Form prompt = ApprovalPrompt(request))
                {
                    prompt.Shown += delegate
                    {
                        shown = string.Join("\n", prompt.Controls.Cast<Control>().Select(c => c.Text));
                        byDefault = ((Control)prompt.AcceptButton).Text;
                        prompt.AcceptButton.PerformClick();
                    };
                    approved = prompt.ShowDialog(this) == DialogResult.Yes;
                }
                int checks = 0;
                foreach (string part in new[] { request.Name, request.Address, request.Mode, request.Fingerprint })
                    Expect(ref checks, shown != null && shown.Contains(part), "El aviso no muestra " + part + ".");
                Expect(ref checks, byDefault == "Rechazar", "Rechazar no es el botón por omisión.");
                Expect(ref checks, !approved && !store.RemoteAllowed(request.Id, key), "El aviso rechazado dejó un permiso.");
                File.WriteAllText(path, "PASS: " + checks + " comprobaciones del aviso de permiso.");
            }
            catch (Exception ex)
            {
                File.WriteAllText(path, "FAIL: " + ex.Message);
                Environment.ExitCode = 2;
            }
            Close();
        }
    }
}
