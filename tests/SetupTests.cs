/*
 * Covers setup code for Google Drive clients and jobs. DesktopJson accepts only an installed
 * client whose id is a single token. Prepare takes client details from the program folder first,
 * then from existing settings, then from the publisher file. PlanPanel carries a job's schedule
 * and keep counts over to another job, and JobPresets.Folder builds a folder job only for an
 * existing path.
 */
using System;
using System.IO;
using Xunit;

namespace CyneRo.Tests
{
    /// <summary>Job and Google client setup: GoogleClient, PlanPanel and JobPresets.</summary>
    public class SetupTests
    {
        /// <summary>
        /// The id is written with a leading space, so the accepted output shows it trimmed.
        /// </summary>
        static string Client(string id) => "{\"installed\":{\"client_id\":\" " + id + ".apps.googleusercontent.com\",\"client_secret\":\"gizli\"}}";

        [Fact]
        public void DesktopJsonKeepsADesktopClientAndRefusesAnother()
        {
            Assert.Equal("{\"installed\":{\"client_id\":\"a.apps.googleusercontent.com\",\"client_secret\":\"gizli\"}}", GoogleClient.DesktopJson(Client("a")));
            const string refusal = "Google Cloud’dan indirilen Masaüstü uygulaması türündeki OAuth JSON dosyasını seçin.";
            Assert.Equal(refusal, Host.Message(() => GoogleClient.DesktopJson("{\"web\":{\"client_id\":\"a.apps.googleusercontent.com\",\"client_secret\":\"gizli\"}}")));
            // An id containing an inner space is refused, since trimming cannot remove it.
            Assert.Equal(refusal, Host.Message(() => GoogleClient.DesktopJson(Client("a b"))));
        }

        [Fact]
        public void PrepareTakesTheProgramsFileThenTheSettingsThenThePublisherFile()
        {
            var program = Host.NewFolder(); var publisher = Path.Combine(Host.NewFolder(), "google-desktop.dat"); var settings = new Settings();
            // With no source present the refusal differs, depending on whether that exe sits in
            // the program folder.
            Assert.StartsWith("Google Drive ayar dosyası bulunamadı.", Host.Message(() => GoogleClient.Prepare(settings, program, publisher)));
            File.WriteAllText(Path.Combine(program, "RestartLisansYonetimi.exe"), "");
            Assert.StartsWith("Önce Lisans Yönetimi", Host.Message(() => GoogleClient.Prepare(settings, program, publisher)));
            // The publisher file is stored through Store.Protect. Prepare copies the id into
            // settings and keeps the secret in protected form.
            File.WriteAllText(publisher, Store.Protect(Client("yayinci")));
            GoogleClient.Prepare(settings, program, publisher);
            Assert.Equal("yayinci.apps.googleusercontent.com", settings.ClientId);
            Assert.Equal("gizli", Store.Unprotect(settings.ClientSecret));
            File.WriteAllText(publisher, Store.Protect(Client("yeni")));
            // A changed publisher file is ignored once settings hold a client. A client file in
            // the program folder takes precedence over both.
            GoogleClient.Prepare(settings, program, publisher);
            Assert.Equal("yayinci.apps.googleusercontent.com", settings.ClientId);
            File.WriteAllText(Path.Combine(program, GoogleClient.FileName), Client("program"));
            GoogleClient.Prepare(settings, program, publisher);
            Assert.Equal("program.apps.googleusercontent.com", settings.ClientId);
        }

        static Job Planned(Job source)
        {
            var job = new Job();
            // A panel built from source and applied to an empty job shows what the panel's
            // controls carry over.
            using (var plan = new PlanPanel(source)) plan.Apply(job);
            return job;
        }

        [Fact]
        public void PlanPanelAppliesMinutesHoursOrDailyTimes()
        {
            var minutes = Planned(new Job { Minutes = 90, KeepLocal = 3, KeepDrive = 5 });
            // A minutes schedule leaves DailyTimes empty and keeps both keep counts.
            Assert.Equal(new object[] { 90, "", 3, 5 }, new object[] { minutes.Minutes, minutes.DailyTimes, minutes.KeepLocal, minutes.KeepDrive });
            Assert.Equal(120, Planned(new Job { Minutes = 120 }).Minutes);
            // Daily times come back sorted and joined with a comma and a space.
            Assert.Equal("08:00, 19:00", Planned(new Job { DailyTimes = "19:00, 08:00" }).DailyTimes);
        }

        [Fact]
        public void PresetFolderJobNeedsARealFolder()
        {
            var folder = Host.NewFolder();
            // The job takes the chosen folder as its Source.
            var job = JobPresets.Folder(JobPresets.Names[1], folder);
            Assert.Equal(new[] { "Restoran · Settings", "Klasör", folder }, new[] { job.Name, job.Kind, job.Source });
            Assert.Equal("Yedeklenecek gerçek klasörü seçin.", Host.Message(() => JobPresets.Folder("Eksik", Path.Combine(folder, "yok"))));
        }
    }
}
