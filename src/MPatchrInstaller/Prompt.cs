/*
 * Asks the user for one line of text in a small modal dialog with a label, a text box and an OK
 * button, returning what was typed.
 */
using System.Windows.Forms;

namespace MPatchrInstaller
{
    public static class Prompt
    {
        public static string ShowDialog(string text, string caption)
        {
            Form prompt = new Form() { Width = 300, Height = 140, Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen };
            Label textLabel = new Label() { Left = 10, Top = 10, Width = 270, Text = text };
            TextBox textBox = new TextBox() { Left = 10, Top = 35, Width = 270 };
            Button confirmation = new Button() { Text = "OK", Left = 190, Top = 65, Width = 90, DialogResult = DialogResult.OK };
            prompt.Controls.Add(textLabel);
            prompt.Controls.Add(textBox);
            prompt.Controls.Add(confirmation);
            prompt.AcceptButton = confirmation;
            // Enter also confirms through AcceptButton; any other way of closing gives an empty
            // string, so a cancelled dialog and an empty entry look alike to the caller.
            return prompt.ShowDialog() == DialogResult.OK ? textBox.Text : "";
        }
    }
}
