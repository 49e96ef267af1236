/*
 * Keeps every logged text in a list and, once SetForm has registered the form, shows it in the
 * status label; ShowError also opens an error box first.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace MessageConverter3
{
    public static class Log
    {
        static List<string> log = new List<string>();
        private static MainForm form;

        public static void SetForm(MainForm form)
        {
            Log.form = form;
        }

        public static void ShowError(string text)
        {
            MessageBox.Show(text,"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
            LogText(text);
        }

        public static void LogText(string text)
        {
            log.Add(text);
            // The form stays null until SetForm runs.
            if (form != null)
            {
                form.SetStatus(text);
            }
        }
    }
}
