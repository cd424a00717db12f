/*
 * Two Windows Forms dialogs are defined here. LicenseDialog shows the machine code, a box for a
 * pasted licence, a term picker and action buttons; activation, file load, purchase and payment
 * checks go through Licensing and Renewal, and each then refreshes the text through UpdateStatus.
 * The buttons panel's Enabled flag doubles as a shared busy flag: the 30-second timer skips while
 * it is false, and closing is cancelled while it is false. PresetForm builds one checkbox and
 * folder row per preset, applies one shared schedule to every selected job and hands them back
 * through CreatedJobs with DialogResult OK.
 */
using System;
using System.IO;
using System.Windows.Forms;
namespace CyneRo
{
    public class LicenseDialog : Form
    {
        Label status = new Label();
        TextBox code;
        FlowLayoutPanel buttons;
        ComboBox term;
        Panel header;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so its handler can touch controls
        /// directly; it is disposed when the form closes.
        /// </summary>
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        public LicenseDialog(bool expired)
        {
            // TopMost keeps an expired-licence window in front; UpdateStatus clears it once a
            // valid licence is found, and the purchase button clears it before awaiting the
            // purchase.
            Text = "Lisans ve yenileme"; Width = 780; Height = 670; MinimumSize = new System.Drawing.Size(700, 560); Theme.Form(this); TopMost = expired;
            // Seven rows match the seven controls added below in order: status, label, machine
            // code, label, code box, term, buttons; only the code box row stretches.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 7 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            status.Dock = DockStyle.Fill; status.ForeColor = expired ? System.Drawing.Color.Firebrick : Theme.Navy; layout.Controls.Add(status);
            layout.Controls.Add(new Label { Text = "Bilgisayar kodunuz — lisans sağlayıcınıza iletin", AutoSize = true });
            layout.Controls.Add(new TextBox { Text = Licensing.Machine, ReadOnly = true, Dock = DockStyle.Fill });
            layout.Controls.Add(new Label { Text = "Lisans kodunu buraya yapıştırın veya dosya yükleyin", AutoSize = true });
            code = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical }; layout.Controls.Add(code);
            term = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
            // Item order must match the {3,6,12} array used at purchase; index 2 makes 12 months
            // the default.
            term.Items.AddRange(new object[] { "3 Aylık", "6 Aylık", "12 Aylık" }); term.SelectedIndex = 2; layout.Controls.Add(term);
            buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            buttons.AutoScroll = true;
            buttons.Controls.Add(Theme.Button("Bilgisayar kodunu kopyala", () => { Clipboard.SetText(Licensing.Machine); MessageBox.Show("64 karakterlik bilgisayar kodu kopyalandı."); }));
            buttons.Controls.Add(Theme.Button("Kodu etkinleştir", () => { Licensing.Install(code.Text); UpdateStatus(); MessageBox.Show("Lisans etkinleştirildi."); Close(); }));
            buttons.Controls.Add(Theme.Button("Dosya yükle", () => { using (OpenFileDialog d=new OpenFileDialog{Filter="Lisans|*.json;*.txt"}) if(d.ShowDialog()==DialogResult.OK){Licensing.Install(File.ReadAllText(d.FileName));UpdateStatus();Close();} }));
            buttons.Controls.Add(Theme.Button("Hemen satın al", async () => {
                // Disabling the panel marks the dialog busy for the timer tick and FormClosing
                // checks.
                buttons.Enabled=false;
                try{TopMost=false;await Renewal.Purchase(new[] {3,6,12}[term.SelectedIndex]);}
                catch(Exception ex){MessageBox.Show(ex.Message);}
                finally{buttons.Enabled=true;}
            }, true));
            buttons.Controls.Add(Theme.Button("Ödemeyi kontrol et", async () => {
                buttons.Enabled=false;
                try{
                    bool renewed=await Renewal.Sync();UpdateStatus();
                    // Enabled is restored before Close because FormClosing cancels while the
                    // buttons are disabled.
                    if(renewed){buttons.Enabled=true;Close();return;}
                    MessageBox.Show(renewed?"Yeni süre etkinleştirildi.":"Yeni bir lisans güncellemesi bulunamadı.");
                }
                catch(Exception ex){MessageBox.Show(ex.Message);}
                finally{buttons.Enabled=true;}
            }));
            layout.Controls.Add(buttons); Controls.Add(layout);
            header = Theme.Header(expired ? "Yedekleme durduruldu" : "Lisans ve yenileme", expired ? "Yedekleme lisans süreniz dolmuştur. Otomatik yedekleme çalışmıyor." : "3, 6 veya 12 aylık koruma • Bilgisayarınıza özel lisans"); Controls.Add(header);
            // Must run after header is assigned, since UpdateStatus writes into header's Title and
            // Subtitle controls.
            UpdateStatus();
            timer.Interval=30000;
            timer.Tick+=async (_,__) =>
            {
                // A manual purchase or check is in progress, so this tick skips rather than run a
                // second Sync alongside it.
                if (!buttons.Enabled) return;
                buttons.Enabled=false; bool renewed=false;
                // Errors are swallowed so background polling never shows a message box every 30
                // seconds.
                try{renewed=await Renewal.Sync(); if(renewed) UpdateStatus();}
                catch{}
                finally{buttons.Enabled=true;}
                // Close comes after finally so the buttons are enabled again and FormClosing lets
                // it through.
                if(renewed) Close();
            };
            timer.Start();
            FormClosing+=(s,e)=>{if(!buttons.Enabled)e.Cancel=true;};
            FormClosed+=(s,e)=>timer.Dispose();
        }
        /// <summary>
        /// Any exception while reading the installed licence falls to the catch text. Expiry is
        /// compared in UTC and shown in local time; with 2.3 days left, Math.Ceiling shows 3 days.
        /// </summary>
        void UpdateStatus()
        {
            try
            { var d=Licensing.Installed(); bool ok=Licensing.Expiry(d)>DateTime.UtcNow; status.Text=d.Customer+"\nLisans: "+(d.LicenseId??"Eski sürüm")+"    Bitiş: "+Licensing.Expiry(d).ToLocalTime().ToString("dd.MM.yyyy HH:mm")+"\n"+(ok?"AKTİF — "+Math.Ceiling((Licensing.Expiry(d)-DateTime.UtcNow).TotalDays)+" gün kaldı.":"SÜRESİ DOLDU — otomatik yedekleme çalışmıyor.");
                // Only a valid licence changes header, colour and TopMost; an expired one keeps
                // the form as built.
                if(ok){header.Controls["Title"].Text="Lisansınız aktif"; header.Controls["Subtitle"].Text="Lisansınız bu bilgisayarda geçerli. Aşağıdan yenileme dönemini seçebilirsiniz."; status.ForeColor=Theme.Teal; TopMost=false;}
            }
            catch { status.Text="Henüz geçerli bir lisans yüklenmedi. Bilgisayar koduyla lisans isteyin."; }
        }
    }
    public class PresetForm : Form
    {
        /// <summary>
        /// Stays empty unless the add button finishes with DialogResult OK.
        /// </summary>
        public System.Collections.Generic.List<Job> CreatedJobs = new System.Collections.Generic.List<Job>();
        public PresetForm()
        {
            Text="Program yedekleri"; Width=820; Height=720; MinimumSize=new System.Drawing.Size(800,700);
            Theme.Form(this);
            var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(22),AutoScroll=true};
            panel.Controls.Add(new Label{Text="Yedeklemek istediğiniz satırları seçin ve gerçek klasörlerini gösterin.\nBekleme Listesi veritabanındaysa bu seçenek yerine Firebird görevi ekleyin.",Width=740,Height=62});
            var checks=new System.Collections.Generic.List<CheckBox>(); var paths=new System.Collections.Generic.List<TextBox>();
            // Starts at 1, so Names[0] gets no row; checks and paths stay index-aligned for the
            // add button.
            for(int i=1;i<JobPresets.Names.Length;i++)
            {
                var check=new CheckBox{Text=JobPresets.Names[i],AutoSize=true}; var path=new TextBox{Width=595};
                checks.Add(check); paths.Add(path); panel.Controls.Add(check);
                var row=new FlowLayoutPanel{Width=745,Height=46};
                // check and path are declared inside the loop, so each Seç button fills its own
                // row; picking a folder also ticks that row.
                row.Controls.Add(path); row.Controls.Add(Theme.Button("Seç",()=>{using(FolderBrowserDialog d=new FolderBrowserDialog()) if(d.ShowDialog()==DialogResult.OK){path.Text=d.SelectedPath;check.Checked=true;}}));
                panel.Controls.Add(row);
            }
            // One PlanPanel holds the schedule that Apply puts on every created job.
            var plan=new PlanPanel(new Job()); panel.Controls.Add(plan);
            // With nothing ticked the throw leaves the form open and CreatedJobs unchanged; paths
            // are only trimmed, not checked, here.
            panel.Controls.Add(Theme.Button("Seçilen görevleri ekle",()=>{var created=new System.Collections.Generic.List<Job>();for(int i=0;i<checks.Count;i++)if(checks[i].Checked){Job j=JobPresets.Folder(checks[i].Text,paths[i].Text.Trim());plan.Apply(j);created.Add(j);}if(created.Count==0)throw new Exception("En az bir yedek seçin.");CreatedJobs=created;DialogResult=DialogResult.OK;Close();},true));
            Controls.Add(panel);
            Controls.Add(Theme.Header("Program yedekleri","Restoran • Hızlı Satış • ERP"));
        }
    }
}
