/*
 * The main window lists backup jobs and lets the user add, edit, delete and run them, while a
 * 30-second timer starts due jobs and keeps the licence current, hiding to the tray instead of
 * closing. A single busy flag serializes every long operation: manual runs, timer runs, licence
 * maintenance, Drive connection and update checks. Each of these disables the action bar and calls
 * RefreshView in finally, so the screen always reflects the flag. RefreshView rebuilds the job
 * list, the statistics tiles, the licence banner, the header summary and the recent log from
 * settings and disk. Settings is read once at construction and written back through Store after
 * every change to the job list or Drive connection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyneRo
{
    public class MainForm : Form
    {
        Panel nav;
        /// <summary>
        /// Shown in place of the job list whenever there are no jobs; RefreshView toggles the two.
        /// </summary>
        readonly Label empty;
        Settings settings;
        ListView jobs;
        TextBox log;
        Label summary = new Label();
        NotifyIcon tray;
        Timer timer;
        /// <summary>
        /// busy is the shared guard checked at the start of every long operation; exit lets
        /// FormClosing really close the window instead of hiding it.
        /// </summary>
        bool busy, exit;
        /// <summary>
        /// Set from the constructor: in preview the timer is never started.
        /// </summary>
        readonly bool preview;
        FlowLayoutPanel actions;
        Label licenseBanner;
        readonly TableLayoutPanel stats = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, RowCount = 1, Height = 84, Padding = new Padding(16, 12, 16, 0) };
        readonly Label[] totals = new Label[3];
        /// <summary>
        /// MinValue makes the first MaintainLicense call sync with the server at once; License()
        /// resets it to force the next sync.
        /// </summary>
        DateTime lastSync = DateTime.MinValue;
        /// <summary>
        /// Holds the licence expiry plus today's date, so the expired-licence dialog appears at
        /// most once per day for the same expiry.
        /// </summary>
        string warningKey = "";
        /// <summary>
        /// Set while ShowWindow runs so the Resize handler does not hide the window as it is being
        /// restored.
        /// </summary>
        bool restoring;

        public MainForm(bool background) : this(background, false) { }
        /// <summary>
        /// background hides the window once it is first shown; preview keeps the tray icon
        /// invisible, never starts the timer and skips licence maintenance.
        /// </summary>
        public MainForm(bool background, bool preview)
        {
            this.preview = preview;
            nav = new Panel { Dock=DockStyle.Left, Width=193, BackColor=Theme.Navy };
            empty = new Label { Dock=DockStyle.Fill, BackColor=Color.White, ForeColor=Theme.Muted, TextAlign=ContentAlignment.MiddleCenter,
                Font=new Font("Segoe UI", 12), Text="İlk yedeğinizi planlayın\n\nProgram klasörleri için Hazır yedekler’i seçin.\nDiğer klasörler ve Firebird için Görev ekle’yi kullanın." };
            settings = Store.Read();
            Text = "Restart Yedekleme  •  " + Updates.Label; Width = 1220; Height = 780; MinimumSize = new Size(1000, 700);
            Font = new Font("Segoe UI", 10); BackColor = Color.FromArgb(243,246,250); StartPosition = FormStartPosition.CenterScreen;
            var header = new Panel { Dock = DockStyle.Top, Height = 105, BackColor = Color.FromArgb(20, 35, 58), Padding = new Padding(25, 15, 25, 10) };
            header.Controls.Add(new Label { Text = "Yedekleme merkezi", Font = new Font("Segoe UI", 23, FontStyle.Bold), ForeColor = Color.White, Dock = DockStyle.Top, Height = 45 });
            summary.Dock = DockStyle.Bottom; summary.ForeColor = Color.FromArgb(169, 209, 220); summary.Height = 28;
            header.Controls.Add(summary);
            actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(15, 8, 15, 8), WrapContents = false, AutoScroll = true };
            AddAction("Hazır yedekler", () => Preset());
            AddAction("+ Görev ekle", () => Edit(null));
            AddAction("Düzenle", () => { var j = Selected(); if (j != null) Edit(j); });
            // Only the job entry is removed and saved; backup files already written are left in
            // place.
            AddAction("Sil", () => { var j = Selected(); if (j != null && MessageBox.Show("Görev silinsin mi? Yedek dosyaları korunur.", Text, MessageBoxButtons.YesNo) == DialogResult.Yes) { settings.Jobs.Remove(j); Store.Write(settings); RefreshView(); } });
            AddAction("Şimdi yedekle", async () => { var j = Selected(); if (j != null) await RunOne(j); });
            BuildNavigation();
            // The 1×44 image list exists only to force 44-pixel rows in details view.
            jobs = new ListView { Dock = DockStyle.Fill, HideSelection = false, SmallImageList = new ImageList { ImageSize = new Size(1, 44) }, View = View.Details, FullRowSelect = true, MultiSelect = false, BorderStyle = BorderStyle.None };
            jobs.DoubleClick += (s, e) => { if (!busy && Selected() != null) Edit(Selected()); };
            foreach (var c in new[] { "Görev", "Tür", "Zamanlama", "Etkin", "Son başarı", "Sonuç" }) jobs.Columns.Add(c);
            jobs.Columns[0].Width = 180; jobs.Columns[1].Width = 90; jobs.Columns[2].Width = 165; jobs.Columns[3].Width = 65; jobs.Columns[4].Width = 160; jobs.Columns[5].Width = 320;
            // The fixed columns total 660 pixels, so the last column takes the rest minus a
            // 10-pixel margin: a 1000-pixel client area gives 330. It never goes below 185.
            jobs.Resize += (s, e) => jobs.Columns[5].Width = Math.Max(185, jobs.ClientSize.Width - 670);
            log = new TextBox { Dock = DockStyle.Bottom, Height = 118, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(230, 236, 243), BorderStyle = BorderStyle.None };
            var logTitle = new Label { Dock = DockStyle.Bottom, Height = 35, Text = "     İşlem geçmişi", Font = new Font("Segoe UI", 10, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            var titles = new[] { "Toplam görev", "Otomatik yedekleme", "Hatalı görev" };
            stats.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int i = 0; i < 3; i++)
            {
                stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
                var item = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12, 0, 6, 0), Margin = new Padding(4, 2, 4, 2) };
                totals[i] = new Label { Dock = DockStyle.Left, Width = 63, Font = new Font("Segoe UI", 19, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = i == 0 ? Theme.Navy : Theme.Teal };
                item.Controls.Add(new Label { Text = titles[i], Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft });
                item.Controls.Add(totals[i]);
                stats.Controls.Add(item, i, 0);
            }
            licenseBanner = new Label { Dock = DockStyle.Top, Height = 43, Padding = new Padding(24, 10, 10, 6), Cursor = Cursors.Hand };
            licenseBanner.Click += (s, e) => License();
            Controls.Add(empty);
            // Docking is laid out from the last control added to the first, so nav claims the full
            // left edge, then header, banner, stats and actions stack at the top. The log sits at
            // the bottom, and jobs or empty fill what remains.
            Controls.Add(jobs); Controls.Add(logTitle); Controls.Add(log); Controls.Add(actions); Controls.Add(stats); Controls.Add(licenseBanner); Controls.Add(header); Controls.Add(nav);
            var symbol = BackupIcon.Create(); Icon = symbol;
            tray = new NotifyIcon { Icon = symbol, Text = "Restart Yedekleme", Visible = !preview };
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Aç", null, (s, e) => ShowWindow());
            menu.Items.Add("Çıkış", null, (s, e) => { if (busy) MessageBox.Show("Yedekleme bitince çıkış yapabilirsiniz."); else { exit = true; Close(); } });
            tray.ContextMenuStrip = menu;
            // A user close only hides to the tray; the window really closes when exit is set or
            // when Windows closes it for another reason, such as shutdown.
            FormClosing += (s, e) => { if (!exit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            Resize += (s, e) => { if (!restoring && WindowState == FormWindowState.Minimized) Hide(); };
            // The timer, tray icon, menu and icon are created here and released only here.
            Disposed += (s, e) => { timer.Dispose(); tray.Visible = false; tray.Dispose(); menu.Dispose(); symbol.Dispose(); };
            Shown += async (s, e) => { if (background) Hide(); if (!preview) await MaintainLicense(); };
            // The timer fires every 30 seconds and drives both scheduled backups and licence
            // maintenance through Tick.
            timer = new Timer { Interval = 30000 }; timer.Tick += async (s, e) => await Tick(); if (!preview) timer.Start(); RefreshView();
        }

        void BuildNavigation()
        {
            var menu = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12, 22, 8, 12), AutoScroll = true };
            menu.Controls.Add(new Label { Text = " RESTART", Height = 56, Width = 165, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.White });
            menu.Controls.Add(new Label { Text = "   YEDEKLEME    /    " + Updates.Label, Height = 38, Width = 165, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(109, 218, 201) });
            Action<string, Action> add = (title, action) => { var b = Theme.Button(title, action, false); b.AutoSize = false; b.Size = new Size(158, 46); b.TextAlign = ContentAlignment.MiddleLeft; b.BackColor = title == "Geri yükle" ? Theme.Teal : Color.FromArgb(31, 49, 73); b.ForeColor = Color.White; b.FlatAppearance.MouseOverBackColor = Theme.Teal; b.FlatAppearance.BorderSize = 0; menu.Controls.Add(b); };
            // The timer is stopped while the restore dialog is open so no scheduled backup starts
            // during a restore; outside preview it restarts in finally even if the dialog throws.
            add("Geri yükle", () => { if (busy) return; timer.Stop(); try { using (var f = new RestoreForm(settings)) f.ShowDialog(this); } finally { if (!preview) timer.Start(); RefreshView(); } });
            add("Yerel yedekler", () => { Restore.EnsureLocal(); Process.Start("explorer.exe", Backup.Quote(Restore.Local)); });
            add("Google Drive", async () => await Connect());
            add("Lisans ve ödeme", License);
            add("Windows ile başlat", Startup);
            // Shows a copy of the log box text, which holds only the last 60 lines read by
            // RefreshView.
            add("İşlem geçmişi", () => { using (var f = new Form { Text = "İşlem geçmişi", Width = 850, Height = 550, StartPosition = FormStartPosition.CenterParent })
            { f.Controls.Add(new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = log.Text }); f.ShowDialog(this); } });
            add("Güncellemeler", async () => await CheckUpdates());
            add("Hakkında", () => { using (var f = new AboutForm()) f.ShowDialog(this); });
            nav.Controls.Add(menu);
        }

        async Task CheckUpdates()
        {
            // Takes the busy flag and stops the timer so no backup or licence check runs during
            // the download.
            if (busy) return; timer.Stop(); busy = true; actions.Enabled = false; RefreshView();
            try
            {
                summary.Text = "Yeni sürüm kontrol ediliyor…";
                var release = await Updates.Check();
                // A malformed version string makes Version throw, which lands in the catch below.
                if (new Version(release.version) <= Updates.Current)
                    MessageBox.Show(this, "Güncel sürümü kullanıyorsunuz.  •  " + Updates.Label, "Restart Yedekleme");
                else if (MessageBox.Show(this, "Yeni sürüm " + release.version + "  •  Kurulu sürüm " + Updates.Label + "\n\n" + release.notes + "\n\nGüncelleme yüklendikten sonra program yeniden açılacak. Görevleriniz ve lisansınız korunacak. Devam edilsin mi?",
                    "Restart Yedekleme", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    summary.Text = "Güncelleme indiriliyor ve doğrulanıyor…";
                    // Once the update has started the window closes; because exit is then true,
                    // finally leaves busy set and the timer stopped.
                    await Updates.Start(release); exit = true; Close();
                }
            }
            catch (Exception ex) { MessageBox.Show(this, "Güncelleme tamamlanamadı. " + ex.Message + "\nİnternet bağlantınızı ve uygulama klasörüne yazma izninizi kontrol edin.", "Restart Yedekleme"); }
            finally { if (!exit) { busy = false; actions.Enabled = true; RefreshView(); if (!preview) timer.Start(); } }
        }

        /// <summary>
        /// Brings the window back from the tray or minimized state and gives it focus.
        /// </summary>
        void ShowWindow()
        {
            restoring = true;
            try { Show(); WindowState = FormWindowState.Normal; Activate(); }
            finally { restoring = false; }
        }

        void AddAction(string title, Action action)
        {
            actions.Controls.Add(Theme.Button(title, action, title == "Şimdi yedekle"));
        }
        /// <summary>
        /// Each list item's Tag holds its Job, so the selection maps straight back to the object in
        /// settings.
        /// </summary>
        Job Selected() { return jobs.SelectedItems.Count == 0 ? null : (Job)jobs.SelectedItems[0].Tag; }
        void RefreshView()
        {
            nav.Enabled = !busy;
            // Items are rebuilt from scratch, so the previous selection is restored by matching
            // job Id.
            var selected = Selected();
            empty.Visible = settings.Jobs.Count == 0;
            jobs.Visible = settings.Jobs.Count > 0;
            jobs.BeginUpdate(); jobs.Items.Clear();
            foreach (var job in settings.Jobs)
            {
                // LastSuccess is stored as text; an empty or unparseable value shows as a dash.
                DateTime parsed; string last = DateTime.TryParse(job.LastSuccess, out parsed) ? parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "—";
                var item = new ListViewItem(new[] { job.Name, job.Kind, Backup.Schedule(job), job.Enabled ? "Evet" : "Hayır", last, job.Result }); item.Tag = job;
                // Every job must have a non-null Result, because StartsWith is called on it. Row
                // shading alternates on the count of items already added.
                item.ForeColor = job.Result.StartsWith("Hata") ? Color.Firebrick : Theme.Navy; item.BackColor = jobs.Items.Count % 2 == 0 ? Color.White : Color.FromArgb(244, 248, 251);
                jobs.Items.Add(item); if (selected != null && selected.Id == job.Id) item.Selected = true;
            }
            jobs.EndUpdate();
            string licenseText;
            // Days are rounded up: 29.2 days left shows as 30 and turns the banner amber, which
            // happens at 30 days or fewer.
            try { var info = Licensing.Check(); licenseText = "Lisans: " + info.Customer; int days = (int)Math.Ceiling((Licensing.Expiry(info) - DateTime.UtcNow).TotalDays);
                licenseBanner.Text = "Lisans no: " + (info.LicenseId ?? "Eski sürüm") + "    •    " + days + " gün kaldı    •    Bitiş: " + Licensing.Expiry(info).ToLocalTime().ToString("dd.MM.yyyy") + "    → Yenile"; licenseBanner.BackColor = days <= 30 ? Color.FromArgb(255, 238, 200) : Color.FromArgb(217, 240, 233); }
            catch (Exception ex) { licenseText = "Yedekleme için geçerli lisans gerekli"; licenseBanner.Text = ex.Message + "    → Lisans ve ödeme"; licenseBanner.BackColor = Color.FromArgb(255, 224, 220); }
            // The failure tile counts only results starting with "Hata:" and turns red when any
            // exist.
            int fails = settings.Jobs.Count(j => j.Result.StartsWith("Hata:")); totals[0].Text = settings.Jobs.Count.ToString(); totals[1].Text = settings.Jobs.Count(j => j.Enabled).ToString(); totals[2].Text = fails.ToString(); totals[2].ForeColor = fails > 0 ? Color.Firebrick : Theme.Teal;
            summary.Text = (string.IsNullOrEmpty(settings.RefreshToken) ? "Google Drive bağlı değil" : "Google Drive yetkisi kayıtlı") + "    •    " + licenseText + "    •    " + (busy ? "İşlem sürüyor" : "Hazır");
            // Shows the last 60 lines of events.log and scrolls to the end; if the file is
            // missing, the previous text stays.
            string logPath = Path.Combine(Store.Root, "events.log"); if (File.Exists(logPath)) log.Text = string.Join(Environment.NewLine, File.ReadLines(logPath).Reverse().Take(60).Reverse()); log.SelectionStart = log.Text.Length; log.ScrollToCaret();
        }
        /// <summary>
        /// A null job means a new one is appended; otherwise the edited copy replaces the original
        /// at the same index.
        /// </summary>
        void Edit(Job job) { using (var form = new JobForm(job)) { if (form.ShowDialog(this) == DialogResult.OK) { if (job == null) settings.Jobs.Add(form.Value); else settings.Jobs[settings.Jobs.IndexOf(job)] = form.Value; Store.Write(settings); RefreshView(); } } }
        async Task RunOne(Job job) { if (busy) return; busy = true; actions.Enabled = false; RefreshView();
            try { await Backup.Run(settings, job); } catch (Exception ex) { MessageBox.Show(ex.Message, Text); } finally { busy = false; actions.Enabled = true; RefreshView(); } }

        async Task Tick()
        {
            // Skips the tick while another operation runs or while a dialog owned by this window
            // is open.
            if (busy || OwnedForms.Length > 0) return;
            await MaintainLicense();
            // MaintainLicense clears busy in finally, so busy being set here means a user action
            // started during the await.
            if (busy) return;
            // Without a valid licence, no scheduled job runs this tick.
            try { Licensing.Check(); }
            catch { return; }
            // Iterates over a copy, so the job list can change during the awaited runs without
            // breaking the loop.
            foreach (var job in settings.Jobs.ToArray())
            {
                if (!Backup.Due(job, DateTime.UtcNow)) continue;
                busy = true; actions.Enabled = false; RefreshView();
                try { await Backup.Run(settings, job); }
                catch { tray.ShowBalloonTip(4000, "Yedekleme başarısız", job.Name + ": ayrıntılar işlem günlüğünde.", ToolTipIcon.Warning); }
                finally { busy = false; actions.Enabled = true; RefreshView(); }
            }
        }

        async Task MaintainLicense()
        {
            if (busy) return;
            busy = true; actions.Enabled = false;
            try
            {
                LicenseData installed;
                // Without an installed licence there is nothing to maintain; finally still clears
                // busy.
                try { installed = Licensing.Installed(); }
                catch { return; }
                // Server renewal checks are throttled to once every five minutes, however often
                // the timer fires.
                if (DateTime.UtcNow - lastSync > TimeSpan.FromMinutes(5))
                {
                    lastSync = DateTime.UtcNow;
                    try { if (await Renewal.Sync()) tray.ShowBalloonTip(5000, "Lisans yenilendi", "Ödemeniz onaylandı. Yeni süre etkinleştirildi.", ToolTipIcon.Info); }
                    catch (Exception ex) { Store.Log("Lisans yenileme kontrolü: " + ex.Message); }
                }
                // Re-read, because a successful sync may have installed a new expiry.
                installed = Licensing.Installed();
                var warningDate = installed.ExpiresUtc + DateTime.Today.ToString("yyyyMMdd");
                if (Licensing.Expiry(installed) <= DateTime.UtcNow && warningKey != warningDate)
                {
                    warningKey = warningDate;
                    // The window may be hidden in the tray, so it is shown before the modal
                    // licence dialog.
                    ShowWindow();
                    using (var dialog = new LicenseDialog(true)) dialog.ShowDialog(this);
                }
            }
            catch (Exception ex) { Store.Log("Lisans kontrolü: " + ex.Message); }
            finally { busy = false; actions.Enabled = true; RefreshView(); }
        }

        void Preset()
        {
            using (var form = new PresetForm())
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                // Jobs created by the preset dialog are appended and saved; existing jobs are
                // untouched.
                settings.Jobs.AddRange(form.CreatedJobs);
                Store.Write(settings); RefreshView();
            }
        }

        async Task Connect() { if (busy) return; busy = true; actions.Enabled = false; nav.Enabled = false;
            try { bool connected = !string.IsNullOrEmpty(settings.RefreshToken); using (var form = new FieldsForm("Google Drive", 530, 270))
                { form.Note(connected ? "Google Drive bağlantınız kayıtlı. Hesap değiştirirseniz sonraki yedekler seçtiğiniz hesaba gönderilir." : "Tarayıcıda Google hesabınızı seçin ve yedekleriniz için erişim izni verin. Sonraki yedeklemeler otomatik yapılır.");
                  // Cancelling returns from inside try, so finally still clears busy.
                  form.Finish(connected ? "Hesabı değiştir veya yeniden bağlan" : "Google ile giriş yap"); if (form.ShowDialog(this) != DialogResult.OK) return; }
              // The settings are deep-copied through a JSON round trip, and settings is replaced
              // only after Connect and Write succeed. A failed or cancelled sign-in therefore
              // leaves the current settings unchanged.
              var candidate = Store.Json.Deserialize<Settings>(Store.Json.Serialize(settings));
              GoogleClient.Prepare(candidate, AppDomain.CurrentDomain.BaseDirectory);
              summary.Text = "Tarayıcıda Google girişini tamamlayın…";
              await GoogleDrive.Connect(candidate); Store.Write(candidate); settings = candidate; MessageBox.Show(this, "Google Drive bağlantısı kaydedildi. Yeni yedekler Drive’a da gönderilecek. Hemen bir kopya oluşturmak için görevi seçip Şimdi yedekle’ye basın.", Text); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Google Drive"); }
            finally { busy = false; actions.Enabled = true; RefreshView(); } }

        void License()
        {
            if (busy) return;
            busy = true; actions.Enabled = false;
            // Resetting lastSync makes the next MaintainLicense check with the server at once, for
            // example after a payment made in the dialog.
            try { using (var dialog = new LicenseDialog(false)) dialog.ShowDialog(this); lastSync = DateTime.MinValue; }
            finally { busy = false; actions.Enabled = true; RefreshView(); }
        }

        void Startup()
        {
            // Toggles a per-user Run entry: if the value exists it is removed, otherwise it is
            // created.
            using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (run.GetValue("RestartYedekleme") != null) { run.DeleteValue("RestartYedekleme"); MessageBox.Show("Otomatik başlatma kapatıldı."); }
                else { run.SetValue("RestartYedekleme", "\"" + Application.ExecutablePath + "\" --background"); MessageBox.Show("Windows oturumu açıldığında uygulama başlayacak. Uygulama dosyasını bu konumda tutun."); }
            }
        }
    }
}
