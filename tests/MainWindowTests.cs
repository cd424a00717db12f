using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneRo.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void PreviewListsTheJobsOfTheStoredSettings()
        {
            var settings = new Settings();
            settings.Jobs.Add(new Job { Name = "Muhasebe", Minutes = 120 });
            Store.Write(settings);
            using (var form = new MainForm(false, true))
            {
                var row = form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
                Assert.Equal(new[] { "Muhasebe", "Klasör", "2 saatte bir", "Evet" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(4).Select(s => s.Text));
                Assert.Contains("Yedekleme merkezi", form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).Select(c => c.Text));
            }
        }
    }
}
