/*
 * Starts the tray app, or finishes an update. A two-argument --apply-update run only calls
 * Updates.Apply and exits. Otherwise one copy per user runs: it writes the startup Run entry,
 * prepares local data, and shows MainForm.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CyneRo
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (args.Length == 2 && args[0] == "--apply-update") {
                try { Updates.Apply(args[1]); } catch (Exception ex) { MessageBox.Show("Güncelleme tamamlanamadı. " + ex.Message, "Restart Yedekleme"); }
                return;
            }
            bool created;
            // The name includes the user name, so each user may run one copy, and the mutex is
            // held until Application.Run returns.
            using (Mutex mutex = new Mutex(true, @"Local\RestartYedekleme_" + Environment.UserName, out created))
            {
                if (!created) { MessageBox.Show("Restart Yedekleme zaten çalışıyor. Saat yanındaki simgeden açın."); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try {
                    Settings settings=Store.Read();
                    // The entry is written when startup was never configured or the entry already
                    // exists, so an existing entry is refreshed to the current executable path.
                    if(!settings.StartupConfigured||Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run","RestartYedekleme",null)!=null)
                    {
                        using(RegistryKey run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                            run.SetValue("RestartYedekleme","\""+Application.ExecutablePath+"\" --background");
                        settings.StartupConfigured=true;Store.Write(settings);
                    }
                    // Only IOException is logged and startup continues; other errors reach the
                    // outer catch.
                    try{Restore.EnsureLocal();}catch(IOException ex){Store.Log(ex.Message);}
                    MainForm form=new MainForm(args.Contains("--background"));
                    // Cleanup runs once the form is first shown.
                    if(args.Length==2&&args[0]=="--updated")form.Shown+=async(s,e)=>await Updates.Clean(args[1]);
                    Application.Run(form);
                }
                catch(Exception ex){MessageBox.Show(ex.Message,"Restart Yedekleme");}
            }
        }
    }
}
