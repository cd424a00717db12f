/*
 * Edits one backup job in a dialog and builds the result in Value only after the input passes its
 * checks. The constructor lays out the controls in display order with the base helpers and hides
 * the Firebird-only inputs while the folder kind is selected. It hooks FormClosing so that the
 * save button runs validation first. A failed check shows its message and keeps the dialog open.
 * Callers read Value after an OK result.
 */
namespace CyneRo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

public class JobForm : FieldsForm
{
    public Job Value;
    TextBox name, source, gbak, user, password;
    ComboBox kind;
    PlanPanel plan;
    CheckBox enabled;
    /// <summary>
    /// Kept so that a null job means creating a new one, and an existing job is copied rather than
    /// edited in place.
    /// </summary>
    Job original;
    public JobForm(Job job) : base("Yedekleme görevi", 630, 760)
    {
        original = job;
        job = job ?? new Job();
        name = Field("Görev adı", job.Name, false);
        kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        kind.Items.AddRange(new[] { "Klasör", "Firebird" });
        // A Kind that matches neither item leaves nothing selected, and the folder layout is then
        // shown.
        kind.SelectedItem = job.Kind;
        flow.Controls.Add(kind);
        source = Field("Klasör yolu / Firebird bağlantısı (örn. localhost:C:\\Data\\app.fdb)", job.Source, false);
        FlowLayoutPanel actions = new FlowLayoutPanel { Width = 540, Height = 40 };
        Button all = new Button { Text = "Klasördeki tüm FDB’ler", AutoSize = true };
        all.Click += new EventHandler(BrowseAllDatabases);
        Button browse = new Button { Text = "Klasör seç", AutoSize = true };
        browse.Click += new EventHandler(BrowseSource);
        actions.Controls.Add(browse);
        actions.Controls.Add(all);
        flow.Controls.Add(actions);
        gbak = Field("Firebird için gbak.exe tam yolu", Restore.FindTool(job.Gbak), false);
        Button gb = new Button { Text = "gbak.exe seç", AutoSize = true };
        gb.Click += new EventHandler(BrowseGbak);
        flow.Controls.Add(gb);
        user = Field("Firebird kullanıcısı", job.User, false);
        password = Field("Firebird şifresi", Store.Unprotect(job.Password), true);
        // The Firebird captions are hidden by matching their text prefix, so renaming a label
        // changes whether it is hidden. The source caption does not start with that prefix and
        // stays visible.
        Action updateType = delegate() { bool fb = (string)kind.SelectedItem == "Firebird"; all.Visible = fb; browse.Text = fb ? "Tek veritabanı seç…" : "Klasör seç"; foreach (Control ctl in new Control[] { gbak, gb, user, password }) ctl.Visible = fb; foreach (Control ctl in flow.Controls) { Label caption = ctl as Label; if (caption != null && caption.Text.StartsWith("Firebird")) ctl.Visible = fb; } };
        kind.SelectedIndexChanged += delegate(object s, EventArgs e) { updateType(); };
        // Runs once here so the first layout matches the job's kind before any selection change.
        updateType();
        plan = new PlanPanel(job);
        flow.Controls.Add(plan);
        enabled = new CheckBox { Text = "Otomatik yedekleme etkin", Checked = job.Enabled, AutoSize = true };
        flow.Controls.Add(enabled);
        Finish("Kaydet");
        FormClosing += new FormClosingEventHandler(ValidateOnClosing);
    }

    void BrowseAllDatabases(object s, EventArgs e)
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Bu dizindeki tüm FDB dosyaları ayrı yedeklenir. Alt klasörler taranmaz.", ShowNewFolderButton = false }) if (dialog.ShowDialog(this) == DialogResult.OK) source.Text = dialog.SelectedPath;
    }
    void BrowseSource(object s, EventArgs e)
    {
        // The "localhost:" prefix is 10 characters long. For example, "localhost:C:\Data\app.fdb"
        // becomes C:\Data\app.fdb, and because that file exists the picker opens in C:\Data.
        if ((string)kind.SelectedItem == "Firebird") { using (OpenFileDialog dialog = new OpenFileDialog { Title = "Firebird veritabanı seç", Filter = "Firebird (*.fdb, *.gdb)|*.fdb;*.gdb|Tüm dosyalar|*.*", CheckFileExists = true, RestoreDirectory = true }) { string start = source.Text.Trim(); if (start.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase)) start = start.Substring(10); if (Directory.Exists(start)) dialog.InitialDirectory = start; else if (File.Exists(start)) dialog.InitialDirectory = Path.GetDirectoryName(start); if (dialog.ShowDialog(this) == DialogResult.OK) source.Text = dialog.FileName; } } else { using (FolderBrowserDialog dialog = new FolderBrowserDialog()) if (dialog.ShowDialog(this) == DialogResult.OK) source.Text = dialog.SelectedPath; }
    }
    void BrowseGbak(object s, EventArgs e)
    {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "gbak.exe|gbak.exe" }) if (dialog.ShowDialog() == DialogResult.OK) gbak.Text = dialog.FileName;
    }
    void ValidateOnClosing(object s, FormClosingEventArgs e)
    {
        // Only the save button sets OK. Other ways of closing skip the checks and never assign
        // Value.
        if (DialogResult != DialogResult.OK) return;
        try
        {
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(source.Text)) throw new Exception("Görev adı ve kaynak gereklidir.");
            if ((string)kind.SelectedItem == "Klasör" && !Directory.Exists(source.Text)) throw new Exception("Klasör bulunamadı.");
            // The result is discarded; any exception thrown here is caught below and cancels the
            // close like a failed check.
            if ((string)kind.SelectedItem == "Firebird") Backup.DatabaseSources(source.Text);
            if ((string)kind.SelectedItem == "Firebird" && (!File.Exists(gbak.Text) || string.IsNullOrWhiteSpace(user.Text))) throw new Exception("gbak yolu ve Firebird kullanıcısı gereklidir.");
            // Value is a serialize/deserialize copy of original, so the edits do not go into the
            // object that was passed in.
            Value = original == null ? new Job() : Store.Json.Deserialize<Job>(Store.Json.Serialize(original));
            Value.Name = name.Text.Trim();
            Value.Kind = (string)kind.SelectedItem;
            Value.Source = source.Text.Trim();
            Value.Gbak = gbak.Text.Trim();
            Value.User = user.Text.Trim();
            // The password is stored protected here, and the constructor unprotects it again
            // before showing it.
            Value.Password = Store.Protect(password.Text);
            plan.Apply(Value);
            Value.Enabled = enabled.Checked;
        }
        catch (Exception ex) { e.Cancel = true; MessageBox.Show(ex.Message); }
    }
}
