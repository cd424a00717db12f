/*
 * Builds a scheduling panel that edits a Job: every N minutes, every N hours, or up to three daily
 * clock times, plus local and drive retention counts. The constructor loads the job's values into
 * the controls, and Apply writes the edited values back.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
namespace CyneRo {
  public class PlanPanel : FlowLayoutPanel{readonly NumericUpDown local,drive;
    static FlowLayoutPanel Line(){return new FlowLayoutPanel{Width=535,Height=35,Margin=Padding.Empty,WrapContents=false};}
    static Label Caption(string text,int width){return new Label{Text=text,Width=width,Height=27,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Theme.Navy};}
    /// <summary>
    /// Clamps to 0..9999 before assigning, because setting Value outside the control's range
    /// throws.
    /// </summary>
    static NumericUpDown Count(int n){return new NumericUpDown{Maximum=9999,Value=Math.Min(9999,Math.Max(0,n)),Width=78};}
    readonly ComboBox mode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=215};
    readonly NumericUpDown amount=new NumericUpDown{Width=95};
    readonly DateTimePicker[] times=new DateTimePicker[3];readonly CheckBox[] use=new CheckBox[3];
    readonly FlowLayoutPanel clockRow=Line();
    public PlanPanel(Job j){Width=540;Height=205;Margin=new Padding(0,8,0,0);FlowDirection=FlowDirection.TopDown;WrapContents=false;
      Controls.Add(new Label{Text="ZAMANLAMA",Font=new Font("Segoe UI",9F,FontStyle.Bold),ForeColor=Theme.Teal,Height=22,Width=300});
      mode.Items.AddRange(new[]{"Dakikada bir","Saatte bir","Her gün belirli saatlerde"});
      var row=Line();row.Controls.AddRange(new Control[]{mode,amount});Controls.Add(row);
      var parsed=String.IsNullOrWhiteSpace(j.DailyTimes)?new string[0]:j.DailyTimes.Split(',');
      // Missing or unparsable slots fall back to 8+i*5 hours, giving 08:00, 13:00 and 18:00 for
      // slots 0, 1 and 2.
      for(int i=0;i<3;i++){TimeSpan t;if(i>=parsed.Length||!TimeSpan.TryParse(parsed[i].Trim(),out t))t=TimeSpan.FromHours(8+i*5);
        times[i]=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="HH:mm",ShowUpDown=true,Width=100,Value=DateTime.Today.Add(t)};
        // Slot 0 is always checked; later slots are checked only if the stored list reached them,
        // so "09:00,14:00" checks slots 0 and 1.
        use[i]=new CheckBox{Checked=i==0||i<parsed.Length,Width=20,AccessibleName=(i+1)+". saat etkin"};
        // Copies i into k so each handler toggles its own picker rather than the loop's final
        // index.
        int k=i;use[k].CheckedChanged+=(s,e)=>times[k].Enabled=use[k].Checked;times[i].Enabled=use[i].Checked;clockRow.Controls.Add(use[i]);clockRow.Controls.Add(times[i]);}
      Controls.Add(clockRow);
      Controls.Add(new Label{Text="SAKLANACAK YEDEK SAYISI",Font=new Font("Segoe UI",9F,FontStyle.Bold),ForeColor=Theme.Teal,Height=22,Width=380});
      local=Count(j.KeepLocal);drive=Count(j.KeepDrive);
      var keep=Line();keep.Controls.AddRange(new Control[]{Caption("Bu bilgisayar",105),local,Caption("Google Drive",110),drive});Controls.Add(keep);
      var note=Caption("0 = sınırsız. Yeni yedek doğrulandıktan sonra sınırı aşan en eski gruplar kaldırılır. Bir çalışmadaki tüm dosyalar tek yedek sayılır.",525);note.Height=46;note.ForeColor=Theme.Muted;Controls.Add(note);
      // Stored minutes are clamped to 15..525600. The handler is attached before SelectedIndex is
      // set, so the initial choice already sets visibility, bounds and height. Bounds are set
      // before Value so the value fits. Stored times select mode 2, whole hours mode 1, otherwise
      // mode 0; for example, 120 minutes shows mode 1 with amount 2.
      int minutes=Math.Max(15,Math.Min(j.Minutes,525600));mode.SelectedIndexChanged+=delegate{bool clock=mode.SelectedIndex==2;clockRow.Visible=clock;amount.Visible=!clock;amount.Minimum=mode.SelectedIndex==0?15:1;amount.Maximum=mode.SelectedIndex==0?525600:8760;amount.Value=mode.SelectedIndex==0?minutes:Math.Max(1,minutes/60);Height=clock?214:179;};mode.SelectedIndex=parsed.Length>0?2:minutes%60==0?1:0;}
    /// <summary>
    /// Only checked pickers are joined as invariant HH:mm and normalized; the interval modes clear
    /// DailyTimes.
    /// </summary>
    public void Apply(Job j){j.DailyTimes=mode.SelectedIndex==2?Backup.NormalizeTimes(String.Join(",",times.Where((t,i)=>use[i].Checked).Select(t=>t.Value.ToString("HH:mm",System.Globalization.CultureInfo.InvariantCulture)))):"";
      // Hours mode stores amount*60, so 3 hours saves Minutes=180.
      j.Minutes=(int)amount.Value*(mode.SelectedIndex==0?1:60);j.KeepLocal=(int)local.Value;j.KeepDrive=(int)drive.Value;}
  }
}
