/*
 * Gives the app's windows one palette and look: Form sets the font, background and centred start,
 * Button builds flat buttons whose click errors become message boxes, and Header builds a navy
 * title band to dock at the top.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyneRo {
 public static class Theme {
  public static readonly Color Navy=Color.FromArgb(17,30,49),Teal=Color.FromArgb(0,119,109),Background=Color.FromArgb(242,245,249),Muted=Color.FromArgb(95,110,128);
  public static void Form(Form f){f.Font=new Font("Segoe UI",10f);f.BackColor=Background;f.StartPosition=FormStartPosition.CenterScreen;}
  /// <summary>
  /// Any exception from the action is caught and shown in a message box titled Restart, so a
  /// failing click handler never leaves the Click event.
  /// </summary>
  public static Button Button(string title,Action action,bool primary=false){var b=new Button{Text=title,AutoSize=true,Height=38,MinimumSize=new Size(100,38),FlatStyle=FlatStyle.Flat,BackColor=primary?Teal:Color.White,ForeColor=primary?Color.White:Navy,Cursor=Cursors.Hand,Margin=new Padding(5),Padding=new Padding(9,2,9,2)};b.FlatAppearance.BorderColor=Color.FromArgb(211,220,229);b.Click+=delegate{try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"Restart");}};return b;}
  /// <summary>
  /// The 104-pixel height holds the 43-pixel title at the top and the 24-pixel subtitle at the
  /// bottom inside 28 pixels of vertical padding, leaving 9 spare.
  /// </summary>
  public static Panel Header(string title,string subtitle){var p=new Panel{Dock=DockStyle.Top,Height=104,BackColor=Navy,Padding=new Padding(24,16,24,12)};p.Controls.Add(new Label{Name="Subtitle",Text=subtitle,ForeColor=Color.FromArgb(168,204,216),Dock=DockStyle.Bottom,Height=24});p.Controls.Add(new Label{Name="Title",Text=title,ForeColor=Color.White,Font=new Font("Segoe UI",22f,FontStyle.Bold),Dock=DockStyle.Top,Height=43});return p;}
 }
}
