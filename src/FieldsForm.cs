/*
 * A base dialog that stacks captions and input controls top to bottom in one scrolling flow panel.
 * Each helper appends to flow in the order it is called, so the call order is the on-screen order.
 * Finish should be called last so the save button sits at the bottom and becomes the Enter-key
 * button.
 */
namespace CyneRo;

using System.Drawing;
using System.Windows.Forms;

public class FieldsForm : Form
{
    /// <summary>
    /// Shared with subclasses so they can add their own controls in between the helper calls.
    /// </summary>
    protected FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };
    public FieldsForm(string title, int width, int height)
    {
        Text = title;
        Width = width;
        Height = height;
        Font = new Font("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        Controls.Add(flow);
    }
    public void Note(string text)
    {
        // The width comes from the client width at the moment of the call, so widening the form
        // later does not stretch the label.
        flow.Controls.Add(new Label { Text = text, Width = ClientSize.Width - 65, AutoSize = false, Height = 65 });
    }
    public TextBox Field(string label, string value, bool password)
    {
        flow.Controls.Add(new Label { Text = label, AutoSize = true });
        TextBox box = new TextBox { Text = value, Width = ClientSize.Width - 65, UseSystemPasswordChar = password };
        flow.Controls.Add(box);
        return box;
    }
    public ComboBox Choice(string label, string[] options)
    {
        flow.Controls.Add(new Label { Text = label, AutoSize = true });
        ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
        box.Items.AddRange(options);
        // The last option starts out selected; an empty array gives -1, which leaves nothing
        // selected.
        box.SelectedIndex = options.Length - 1;
        flow.Controls.Add(box);
        return box;
    }
    public TextBox FileField(string label, string value)
    {
        TextBox text = Field(label, value, false);
        // Cancelling the picker leaves the typed path unchanged.
        flow.Controls.Add(Theme.Button("Dosya seç", delegate() { using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Anahtar dosyası|*.xml" }) if (dialog.ShowDialog() == DialogResult.OK) text.Text = dialog.FileName; }, false));
        return text;
    }
    public void Extra(Button b)
    {
        flow.Controls.Add(b);
    }
    public void Finish(string label)
    {
        // The click handler does nothing itself; the form closes because of the DialogResult set
        // below.
        Button save = Theme.Button(label, delegate() { }, true);
        save.DialogResult = DialogResult.OK;
        flow.Controls.Add(save);
        // Pressing Enter anywhere in the form triggers this button.
        AcceptButton = save;
    }
}
