using System.Drawing;
using System.Windows.Forms;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Materials.Civil3D;

/// <summary>Frame shared by the Gardadex dialogs: a content area over OK and Cancel.</summary>
internal static class GardadexDialogLayout
{
    /// <summary>
    /// OK is the accept button and Cancel the cancel button, so Enter and Esc answer the dialog.
    /// When accept is given, OK closes the dialog only once it returns true.
    /// </summary>
    public static void Build(Form form, string title, Control content, Func<bool>? accept = null)
    {
        form.Text = title;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MinimizeBox = false;
        form.MaximizeBox = false;
        form.ShowInTaskbar = false;
        form.ClientSize = new Size(420, 320);
        var ok = new Button { Text = "OK" };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        if (accept is null) ok.DialogResult = DialogResult.OK;
        else ok.Click += (_, _) => { if (accept()) form.DialogResult = DialogResult.OK; };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        content.Dock = DockStyle.Fill;
        form.Controls.Add(content);
        form.Controls.Add(buttons);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
    }
}
