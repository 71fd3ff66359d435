// Stand-in for AutoCAD's modal dialog call (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog): written from
// LanraLor's callers only. The real WinForms dialog is shown (under Xvfb) and answered by the next script line, as a user at
// the keyboard would: an empty line presses Enter (the dialog's accept button), end of input or ^C presses Esc (its cancel
// button), and any other text first selects the list item of that text in the dialog's list (none: Esc), then presses Enter.
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        public static DialogResult ShowModalDialog(Form formToShow)
        {
            formToShow.Shown += (sender, e) => formToShow.BeginInvoke(new Action(() => AnswerDialog(formToShow)));
            return formToShow.ShowDialog();
        }

        private static void AnswerDialog(Form form)
        {
            Editor.Output.Write("\n" + form.Text + ": ");
            string? line = Editor.Input.ReadLine();
            Editor.Output.WriteLine(line ?? "^C");
            if (line is null || line == "^C")
            {
                form.DialogResult = DialogResult.Cancel;
                return;
            }

            if (line.Length > 0)
            {
                ListBox? list = Controls(form).OfType<ListBox>().FirstOrDefault();
                int index = list is null ? -1 : Enumerable.Range(0, list.Items.Count).Where(
                    item => string.Equals(list.GetItemText(list.Items[item]), line, StringComparison.OrdinalIgnoreCase))
                    .DefaultIfEmpty(-1).First();
                if (list is null || index < 0)
                {
                    // An answer the dialog cannot take closes it as Esc would.
                    Editor.Output.WriteLine("The dialog lists no item " + line + ".");
                    form.DialogResult = DialogResult.Cancel;
                    return;
                }

                list.SelectedIndex = index;
            }

            form.AcceptButton?.PerformClick();
            // A dialog that refuses its answer stays open and takes the next line.
            if (form.Visible && form.DialogResult == DialogResult.None)
            {
                form.BeginInvoke(new Action(() => AnswerDialog(form)));
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> Controls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child)));
    }
}
