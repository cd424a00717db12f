/*
 * Runs a three-step restore wizard. Step 0 lists backups found in the local backup folders, on
 * Google Drive or in a picked file. Step 1 chooses where the new copy goes and, for Firebird
 * backups, which gbak.exe and login to use. Step 2 shows a summary, and Run then performs the
 * restore. Every press of the next button goes through Advance, which checks input, calls Prepare
 * when leaving step 0 and Run when leaving step 2. The fields current, destination, step, running,
 * finished and secret carry state between steps, and Busy locks the window while async work runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyneRo
{
    // Guided restore opens saved backups without overwriting the live protected files.
    // Firebird creates a new .fdb file and ZIP mode safely extracts to an empty folder.
    public class RestoreForm : Form
    {
        /// <summary>
        /// One list row. Path is a local file path, or for Drive items the remote file name, with
        /// Remote holding the Drive metadata. Job is the settings job matched by the id in the
        /// name, or null.
        /// </summary>
        class Archive
        {
            public string Path, Title, Location;
            public DriveItem Remote;
            public Job Job;
            public DateTime Date;
            public long Size;
            /// <summary>
            /// The .fbk extension alone decides between database and ZIP handling everywhere in the
            /// form. Any other accepted file is treated as a folder archive.
            /// </summary>
            public bool Database { get { return Path.EndsWith(".fbk", StringComparison.OrdinalIgnoreCase); } }
            public string Kind { get { return Database ? "Firebird" : "Klasör"; } }
            public string When { get { return Date.ToString("dd.MM.yyyy  HH:mm:ss"); } }
        }

        readonly Settings settings;
        readonly ListView list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, ShowItemToolTips = true, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill };
        readonly Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 14, 24, 4) };
        readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(24, 0, 24, 0), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseMnemonic = false };
        /// <summary>
        /// Header labels, one per wizard step; ShowStep highlights the one that matches step.
        /// </summary>
        readonly Label[] steps = new Label[3];
        readonly TextBox folder = new TextBox { ReadOnly = true }, name = new TextBox(), tool = new TextBox(), user = new TextBox();
        readonly TextBox password = new TextBox { UseSystemPasswordChar = true };
        readonly CheckBox saved = new CheckBox { AutoSize = true, Text = "Bu görevin kayıtlı Firebird ayarlarını kullan" };
        readonly Panel first = new Panel { Dock = DockStyle.Fill };
        readonly FlowLayoutPanel second = Page(), third = Page();
        readonly FlowLayoutPanel advanced = Page();
        readonly Button next, back, local, drive;
        readonly Label selection, filename, summary, preview;
        readonly ProgressBar progress;
        /// <summary>
        /// current is the backup being restored. Prepare sets it and Populate resets it to null.
        /// </summary>
        Archive current;
        int step;
        /// <summary>
        /// running blocks re-entry while Busy is on. finished turns the buttons into open-folder
        /// and close after a successful restore.
        /// </summary>
        bool running, finished;
        /// <summary>
        /// destination is the target path last computed by NewTarget. secret holds the Firebird
        /// password only from leaving step 1 until the end of Run.
        /// </summary>
        string destination, secret;

        static FlowLayoutPanel Page()
        {
            // Single-column page avoids overlapping TableLayoutPanel cells at every Windows scale.
            return new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        }
        /// <summary>
        /// The fixed 660-pixel width keeps every page the same width. bold selects the 11pt navy
        /// heading style; otherwise the label uses 10pt muted text.
        /// </summary>
        static Label Caption(string text, int height, bool bold = false)
        {
            return new Label { Text = text, Height = height, Width = 660, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = bold ? Theme.Navy : Theme.Muted, Font = new Font("Segoe UI", bold ? 11F : 10F, bold ? FontStyle.Bold : FontStyle.Regular) };
        }
        /// <summary>
        /// Lays controls out side by side in a 48-pixel row. Text boxes get a 12-pixel top margin,
        /// which moves them down within the row.
        /// </summary>
        static FlowLayoutPanel Row(params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { Height = 48, Width = 660, WrapContents = false, Margin = Padding.Empty };
            foreach (Control c in controls) { if (c is TextBox) c.Margin = new Padding(3, 12, 6, 0); row.Controls.Add(c); }
            return row;
        }

        public RestoreForm(Settings s)
        {
            settings = s;
            Theme.Form(this);
            Text = "Restart Yedekleme • Geri yükle";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(720, 510);
            ClientSize = new Size(790, 606);

            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 54, ColumnCount = 3, RowCount = 1, BackColor = Theme.Navy };
            string[] names = { "1   Yedek seç", "2   Konum seç", "3   Kontrol et" };
            for (int i = 0; i < 3; i++)
            {
                // Three equal percentage columns keep the step labels evenly spaced at any window
                // width.
                top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
                steps[i] = new Label { Text = names[i], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(Font, FontStyle.Bold), Margin = Padding.Empty };
                top.Controls.Add(steps[i], i, 0);
            }

            // Right-to-left flow puts next, added first, at the far right with back to its left.
            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(12, 6, 12, 0), BackColor = Color.White, FlowDirection = FlowDirection.RightToLeft };
            next = Theme.Button("Devam →", async delegate { await Advance(); }, true);
            // On step 0, or after a finished restore, back closes the form. Otherwise it goes back
            // one step and keeps the chosen location.
            back = Theme.Button("Geri", delegate { if (finished || step == 0) Close(); else ShowStep(step - 1); }, false);
            footer.Controls.AddRange(new Control[] { next, back });

            // Docking is applied from the last added control back to the first. So top and footer
            // take their edges first, status and the progress bar stack above the footer, and body
            // fills the rest.
            Controls.Add(body);
            Controls.Add(progress = new ProgressBar { Dock = DockStyle.Bottom, Visible = false, Height = 5, Style = ProgressBarStyle.Marquee });
            Controls.Add(status);
            Controls.Add(footer);
            Controls.Add(top);

            body.Controls.AddRange(new Control[] { first, second, third });

            Label header = Caption("Hangi yedeği geri yüklemek istiyorsunuz?", 38, true);
            header.Dock = DockStyle.Top;
            local = Theme.Button("Bu bilgisayar", delegate { Local(); }, false);
            drive = Theme.Button("Google Drive", async delegate { await Cloud(); }, false);
            FlowLayoutPanel sources = Row(local, drive, Theme.Button("Dosya aç…", delegate { OpenFile(); }, false));
            sources.Dock = DockStyle.Top;
            // The same reverse docking order puts header at the very top, sources below it, and
            // lets list fill the remaining space.
            first.Controls.AddRange(new Control[] { list, sources, header });

            list.Columns.Add("Yedek adı", 280); list.Columns.Add("Yedek tarihi", 180);
            list.Columns.Add("Tür", 105); list.Columns.Add("Boyut", 106, HorizontalAlignment.Right);
            // A 1-by-30 image list makes each detail row 30 pixels tall; no images are ever added
            // to it.
            list.SmallImageList = new ImageList { ImageSize = new Size(1, 30) };
            // Column 0 takes the width left by the fixed columns, never less than 150. For
            // example, a client width of 700 gives 700 − 418 = 282.
            list.Resize += delegate { list.Columns[0].Width = Math.Max(150, list.ClientSize.Width - 418); };
            // Ignored while running, so a selection change during a Drive search cannot re-enable
            // next through this path.
            list.SelectedIndexChanged += delegate { if (step == 0 && !running) Selected(); };
            // A double click acts as pressing next, but only while next is enabled on step 0.
            list.DoubleClick += async delegate { if (next.Enabled && step == 0) await Advance(); };

            selection = Caption("", 48, true);
            filename = Caption("", 26);
            preview = Caption("", 56);
            folder.Width = 485; name.Width = 480; tool.Width = 485; user.Width = 280; password.Width = 280;
            second.Controls.AddRange(new Control[]
            {
                selection, Caption("Kopya nereye kaydedilsin?", 28, true),
                Row(folder, Theme.Button("Klasör seç…", delegate { PickFolder(); }, false)), filename, name, preview, saved, advanced
            });

            // The advanced group is sized by hand so it flows inside the scrolling second page
            // instead of filling it.
            advanced.Dock = DockStyle.None; advanced.AutoScroll = false; advanced.Height = 166; advanced.Width = 665;
            Label userLabel = Caption("Firebird kullanıcı adı", 26); userLabel.Width = 283;
            Label passwordLabel = Caption("Firebird parolası", 26); passwordLabel.Width = 280;
            FlowLayoutPanel labels = Row(userLabel, passwordLabel);
            labels.Height = 30;
            advanced.Controls.AddRange(new Control[]
            {
                labels, Row(user, password), Caption("Firebird yedekleme aracı (gbak.exe)", 24),
                Row(tool, Theme.Button("Araç seç…", delegate { PickTool(); }, false))
            });
            // Unchecking saved shows the manual Firebird fields, but only for a database backup.
            // Any typed password is discarded on every toggle.
            saved.CheckedChanged += delegate { advanced.Visible = current != null && current.Database && !saved.Checked; password.Clear(); };
            name.TextChanged += delegate { Preview(); };
            folder.TextChanged += delegate { Preview(); };

            summary = Caption("", 250);
            summary.BackColor = Color.White; summary.Padding = new Padding(16); summary.ForeColor = Theme.Navy;
            third.Controls.AddRange(new Control[] { Caption("Geri yükleme özeti", 46, true), summary });

            // Only a user close is blocked during a restore; closes from other sources still go
            // ahead.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
            // Clears the password from memory and disposes the image list created in the
            // constructor.
            FormClosed += delegate { secret = null; password.Clear(); list.SmallImageList.Dispose(); };
            // The local list loads once the window is visible; the constructor leaves the wizard
            // on step 0.
            Shown += delegate { Local(); };
            ShowStep(0);
        }

        void Info(string message, bool error = false)
        {
            status.ForeColor = error ? Color.Firebrick : Theme.Teal;
            status.Text = message;
        }
        /// <summary>
        /// Shows the page for value, recolours the header and relabels the buttons. next is
        /// re-enabled here, and each branch then narrows it: Selected for step 0, Preview for step
        /// 1.
        /// </summary>
        void ShowStep(int value)
        {
            step = value;
            first.Visible = value == 0; second.Visible = value == 1; third.Visible = value == 2;
            for (int i = 0; i < 3; i++) { steps[i].BackColor = i == step ? Theme.Teal : Theme.Navy; steps[i].ForeColor = i == step ? Color.White : Color.LightGray; }
            back.Text = step == 0 ? "İptal" : "← Geri";
            next.Text = step == 2 ? "Geri yüklemeyi başlat" : "Devam →";
            next.Enabled = true;
            if (step == 0)
            {
                // A password from one backup must never be transferred to another backup.
                secret = null; password.Clear();
                Selected();
            }
            else if (step == 1)
            {
                Preview();
                // Scroll back to the top of the step, not to the optional advanced password group.
                second.AutoScrollPosition = Point.Empty;
            }
            else Info("Yalnızca yeni bir kopya oluşturulur. Mevcut dosyalarınız değiştirilmez.", false);
        }
        /// <summary>
        /// next is enabled only when exactly one row is selected. The status line shows that row's
        /// location, title, date and kind.
        /// </summary>
        void Selected()
        {
            Archive a = list.SelectedItems.Count == 1 ? (Archive)list.SelectedItems[0].Tag : null;
            next.Enabled = a != null;
            Info(a == null ? "Listeden bir yedek seçin." : a.Location + "  •  " + a.Title + "  •  " + a.When + "  •  " + a.Kind, false);
        }
        /// <summary>
        /// Builds an Archive from a local path or a Drive item. ArchiveTitle returns the display
        /// title and an embedded job id; an empty id never matches a job. For a folder job, the job
        /// name replaces the title. Otherwise a title such as A_Stock becomes Stock if the job name
        /// equals Stock ignoring case, or else JobName  /  Stock.
        /// </summary>
        Archive Make(string path, string location, DriveItem remote = null)
        {
            string id;
            string title = Restore.ArchiveTitle(path, out id);
            Job job = settings.Jobs.FirstOrDefault(j => id != "" && j.Id == id);
            if (job != null && job.Kind == "Klasör") title = job.Name;
            else if (job != null && title.Contains("_"))
            {
                string child = title.Substring(title.IndexOf('_') + 1);
                title = String.Equals(job.Name, child, StringComparison.OrdinalIgnoreCase) ? child : job.Name + "  /  " + child;
            }
            DateTime date;
            // Local files use their last write time and Drive items their parsed createdTime. A
            // failed parse leaves DateTime.MinValue. Size is read from disk for local files and
            // taken from the Drive metadata otherwise.
            if (remote == null) date = File.GetLastWriteTime(path); else DateTime.TryParse(remote.createdTime, out date);
            return new Archive { Path = path, Title = title, Location = location, Remote = remote, Date = date.ToLocalTime(), Size = remote == null ? new FileInfo(path).Length : remote.size, Job = job };
        }
        /// <summary>
        /// Refills the list newest first and highlights the source button. A null source, as used
        /// for a picked file, highlights neither button. Resetting current makes the next Prepare
        /// rebuild the defaults.
        /// </summary>
        void Populate(IEnumerable<Archive> items, Button source, string empty)
        {
            foreach (Button b in new[] { local, drive })
            {
                b.BackColor = b == source ? Theme.Teal : Color.White;
                b.ForeColor = b == source ? Color.White : Theme.Navy;
            }
            current = null;
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                foreach (Archive a in items.OrderByDescending(x => x.Date))
                {
                    // Sizes of 1 MB and up use one decimal place, with the separator following the
                    // current culture; for example, 2,621,440 bytes shows as 2.5 MB. Smaller sizes
                    // round up to whole KB, so 1,500 bytes shows as 2 KB and 0 bytes as 0 KB.
                    string size = a.Size >= 1048576 ? (a.Size / 1048576.0).ToString("N1") + " MB" : Math.Ceiling(a.Size / 1024.0) + " KB";
                    ListViewItem row = new ListViewItem(new[] { a.Title, a.When, a.Kind, size }) { Tag = a };
                    row.ToolTipText = a.Path;
                    list.Items.Add(row);
                }
            }
            finally { list.EndUpdate(); }
            // The first row is selected automatically; an empty list disables next and shows the
            // empty message.
            if (list.Items.Count > 0)
            {
                list.Items[0].Selected = true; list.Items[0].Focused = true;
                Selected();
            }
            else { next.Enabled = false; Info(empty, false); }
        }
        /// <summary>
        /// Scans two roots, each root itself plus its Backup.Batches subfolders, keeping the files
        /// Restore.IsBackup accepts. An IO or access error stops only that root, and rows already
        /// gathered are kept.
        /// </summary>
        void Local()
        {
            List<Archive> rows = new List<Archive>();
            bool denied = false;
            foreach (string root in new[] { Restore.Local, Path.Combine(Store.Root, "Backups") })
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    foreach (string directory in new[] { root }.Concat(Backup.Batches(root)))
                        foreach (string path in Directory.GetFiles(directory).Where(Restore.IsBackup))
                            rows.Add(Make(path, "Bu bilgisayar"));
                }
                catch (IOException) { denied = true; }
                catch (UnauthorizedAccessException) { denied = true; }
            }
            Populate(rows, local, "Yerel yedek bulunamadı. Google Drive veya Dosya aç seçeneğini kullanın.");
            // Written after Populate so the warning replaces the status text Populate just set.
            if (denied) Info("Bazı yerel yedekler okunamadı. Klasör izinlerini kontrol edin.", true);
        }
        void OpenFile()
        {
            using (OpenFileDialog picker = new OpenFileDialog { Filter = "Yedekler (*.zip, *.fbk)|*.zip;*.fbk", RestoreDirectory = true })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                if (!Restore.IsBackup(picker.FileName)) throw new IOException("ZIP veya FBK dosyası seçin.");
                // A picked file becomes a one-row list and is selected at once.
                Populate(new[] { Make(picker.FileName, "Dosya") }, null, "");
            }
        }
        /// <summary>
        /// Disables the page and both footer buttons and shows the marquee bar. Clearing it
        /// re-enables next unconditionally, so callers narrow it afterwards.
        /// </summary>
        void Busy(bool value)
        {
            running = value;
            body.Enabled = back.Enabled = next.Enabled = !value;
            progress.Visible = value;
            UseWaitCursor = value;
        }
        async Task Cloud()
        {
            // Empties the list first so an old local selection cannot be continued during the
            // search.
            Populate(new Archive[0], drive, "Google Drive yedekleri aranıyor…");
            Busy(true);
            try
            {
                List<DriveItem> files = await Restore.List(settings);
                Populate(files.Select(delegate(DriveItem f) { return Make(f.name, "Google Drive", f); }), drive, "Drive’da erişilebilir yedek bulunamadı.");
            }
            catch (Exception ex) { Info(ex.Message, true); }
            finally { Busy(false); next.Enabled = list.SelectedItems.Count == 1; }
        }
        void PickFolder()
        {
            using (FolderBrowserDialog picker = new FolderBrowserDialog { Description = "Yeni kopyanın oluşturulacağı klasörü seçin.", SelectedPath = folder.Text })
                if (picker.ShowDialog(this) == DialogResult.OK) folder.Text = picker.SelectedPath;
        }
        void PickTool()
        {
            using (OpenFileDialog picker = new OpenFileDialog { Filter = "Firebird|gbak.exe", RestoreDirectory = true })
                if (picker.ShowDialog(this) == DialogResult.OK) tool.Text = picker.FileName;
        }
        /// <summary>
        /// Runs on every edit of the name or folder, but only on step 1 with a backup chosen. Any
        /// exception from NewTarget clears the preview, disables next and shows its message.
        /// </summary>
        void Preview()
        {
            if (step != 1 || current == null) return;
            try
            {
                destination = Restore.NewTarget(folder.Text, name.Text, current.Database);
                preview.Text = "Oluşturulacak kopya" + Environment.NewLine + destination;
                next.Enabled = true;
                Info(current.Database ? "Yeni .fdb dosyası oluşturulur. Firebird hizmetinin bu klasöre yazabilmesi gerekir." : "Arşiv yeni bir klasöre çıkarılır. Mevcut dosyalar korunur.", false);
            }
            catch (Exception ex)
            {
                preview.Text = ""; next.Enabled = false;
                Info(ex.Message, true);
            }
        }
        void Prepare(Archive item)
        {
            // Returning to step 0 and choosing the same row keeps the edited folder and name.
            // Populate nulls current, so a refreshed list always prepares again.
            if (current == item) return;
            current = item;
            selection.Text = item.Title + "   •   " + item.When;
            filename.Text = item.Database ? "Yeni veritabanı adı (.fdb otomatik eklenir)" : "Yeni klasör adı";
            folder.Text = Directory.Exists(Restore.Local) ? Restore.Local : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string identity; string title = Restore.ArchiveTitle(item.Path, out identity);
            // Keeps only letters, digits, underscore and hyphen, at most 65 characters; for
            // example, My Data (1) becomes MyData1.
            title = new string(title.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').Take(65).ToArray());
            // For a database backup matched to a job, the part up to the first underscore is
            // dropped.
            if (item.Database && item.Job != null && title.Contains("_")) title = title.Substring(title.IndexOf('_') + 1);
            // The timestamp suffix gives each restore a different default name.
            name.Text = title + "_Kurtarilan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            password.Clear(); secret = null;
            Job job = item.Job;
            // Saved settings are offered only for a Firebird job whose gbak.exe still exists and
            // whose stored password is not empty.
            bool hasJob = item.Database && job != null && job.Kind == "Firebird" && File.Exists(job.Gbak) && !String.IsNullOrEmpty(job.Password);
            saved.Visible = hasJob; saved.Checked = hasJob;
            advanced.Visible = item.Database && !hasJob;
            user.Text = hasJob ? job.User : "SYSDBA";
            // Pre-fills the tool path from the job's gbak for database backups; ZIP backups need
            // no tool.
            tool.Text = item.Database ? Restore.FindTool(hasJob ? job.Gbak : "") : "";
        }
        /// <summary>
        /// The single handler behind next and double click. Each step does its work and returns,
        /// and any exception becomes a red status message.
        /// </summary>
        async Task Advance()
        {
            if (running) return;
            try
            {
                if (finished)
                {
                    // After success, Explorer opens the folder that contains the new .fdb file, or
                    // the extracted folder itself.
                    Process.Start("explorer.exe", Backup.Quote(current.Database ? Path.GetDirectoryName(destination) : destination));
                    return;
                }
                if (step == 0)
                {
                    if (list.SelectedItems.Count != 1) return;
                    Prepare((Archive)list.SelectedItems[0].Tag);
                    ShowStep(1);
                    return;
                }
                // Recomputed on steps 1 and 2, so a name that became invalid after the preview is
                // caught before moving on or running.
                destination = Restore.NewTarget(folder.Text, name.Text, current.Database);
                if (step == 1)
                {
                    if (current.Database)
                    {
                        // With saved checked, the job's tool, user and Store.Unprotect output
                        // replace whatever the hidden fields held.
                        if (saved.Checked) { tool.Text = current.Job.Gbak; user.Text = current.Job.User; secret = Store.Unprotect(current.Job.Password); }
                        else secret = password.Text;
                        // Both the file's existence and its exact gbak.exe name are required
                        // before Firebird is used.
                        if (!File.Exists(tool.Text) || !String.Equals(Path.GetFileName(tool.Text), "gbak.exe", StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Araç seç ile Firebird kurulumundaki gbak.exe dosyasını seçin.");
                        if (String.IsNullOrWhiteSpace(user.Text)) throw new IOException("Firebird kullanıcı adını girin.");
                    }
                    // The summary is built only here, so it always reflects the destination that
                    // was just validated.
                    summary.Text = "Seçilen yedek\n" + current.Title + "   •   " + current.Kind + "\n" + current.Location + "   •   " + current.When + "\n\n"
                        + (current.Database ? "Yeni veritabanı" : "Yeni klasör") + "\n" + destination + "\n\n"
                        + (current.Database ? "Çalışan veritabanı değişmez. Programınız mevcut veritabanını kullanmaya devam eder." : "Dosyalar seçtiğiniz konumda ayrı bir klasöre çıkarılır.");
                    ShowStep(2);
                    return;
                }
                await Run();
            }
            catch (Exception ex) { Info(ex.Message, true); }
        }
        /// <summary>
        /// A Drive backup is first downloaded to a uniquely named temp file with the matching
        /// extension. The restore itself runs on the thread pool, and finished is set only after it
        /// succeeds.
        /// </summary>
        async Task Run()
        {
            Busy(true);
            string temp = null;
            string file = current.Path;
            try
            {
                if (current.Remote != null)
                {
                    Info("Google Drive’dan indiriliyor ve doğrulanıyor…", false);
                    temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + (current.Database ? ".fbk" : ".zip"));
                    await Restore.Download(settings, current.Remote, temp);
                    file = temp;
                }
                Info(current.Database ? "Firebird veritabanı oluşturuluyor…" : "Dosyalar yeni klasöre çıkarılıyor…", false);
                // Control values are read here on the UI thread and passed into the background
                // task as locals.
                string gbak = tool.Text, login = user.Text.Trim(), dest = destination;
                await Task.Run(delegate { if (current.Database) Restore.Database(file, dest, gbak, login, secret); else Restore.Extract(file, dest); });
                finished = true;
                next.Text = "Klasörü aç"; back.Text = "Kapat";
                summary.Text = "Geri yükleme tamamlandı.\n\n" + current.Title + "\n\n" + dest;
                Info("Yeni kopyanız hazır. Mevcut dosyalarınız korunuyor.", false);
                // A logging failure only changes the status; the restored copy remains and
                // finished stays true.
                try { Store.Log("Geri yüklendi • " + current.Path + " → " + dest); }
                catch (Exception) { Info("Kopya hazır ancak işlem günlüğüne yazılamadı.", true); }
            }
            catch (Exception ex)
            {
                // On failure the wizard returns to step 1 so the location or credentials can be
                // changed.
                ShowStep(1); Info(ex.Message, true);
            }
            finally
            {
                // The password is cleared after every attempt, so a retry needs it typed again
                // unless saved settings are used.
                Busy(false); password.Clear(); secret = null;
                // After a failure, next stays enabled only if nothing exists yet at the
                // destination path.
                if (!finished && step == 1) next.Enabled = destination != null && !File.Exists(destination) && !Directory.Exists(destination);
                // The temp download is always removed. If deletion fails, its path is shown so it
                // can be removed by hand.
                if (temp != null)
                    try { File.Delete(temp); }
                    catch { MessageBox.Show(this, "Geçici kopya kaldı: " + temp, Text); }
            }
        }
    }
}
