/*
 * Tests MainForm end to end inside the test process. Each test makes a temporary folder holding a
 * fresh iOS style sms.db and an Android XML backup. It hands their paths to the form's private
 * file dialogs, clicks the form's buttons and pumps the message loop until the background work
 * ends. Results are checked through control text and enabled state, and by querying the database
 * copy that the load step writes. A UI timer closes every other open window, and the constructor
 * and Dispose set up and remove each test's folder, form and timer.
 */
using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MessageConverter3;
using Xunit;

namespace SMSAndroidToiPhone.Tests
{
    /// <summary>
    /// Drives the window as a user would: its own dialogs, buttons and workers, on a small iOS 6
    /// style sms.db and an Android backup XML made for each test.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Every message column the merge may write; only item_type has a default, so rows inserted
        /// with a partial column list leave the other columns NULL.
        /// </summary>
        const string MessageColumns = "guid TEXT, text TEXT, replace INTEGER, service_center TEXT, handle_id INTEGER, subject TEXT, country TEXT, attributedBody BLOB, version INTEGER, type INTEGER, service TEXT, account TEXT, account_guid TEXT, error INTEGER, date INTEGER, date_read INTEGER, date_delivered INTEGER, is_delivered INTEGER, is_finished INTEGER, is_emote INTEGER, is_from_me INTEGER, is_empty INTEGER, is_delayed INTEGER, is_auto_reply INTEGER, is_prepared INTEGER, is_read INTEGER, is_system_message INTEGER, is_sent INTEGER, has_dd_results INTEGER, is_service_message INTEGER, is_forward INTEGER, was_downgraded INTEGER, is_archive INTEGER, cache_has_attachments INTEGER, cache_roomnames TEXT, was_data_detected INTEGER, was_deduplicated INTEGER, item_type INTEGER DEFAULT 0";

        /// <summary>
        /// A fresh folder for each test instance, so one test's files cannot meet another's;
        /// Dispose deletes it with everything in it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "mergetest_" + Guid.NewGuid().ToString("N"));
        readonly MainForm form = new MainForm();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so it only fires while that thread pumps
        /// messages, as PumpUntil does.
        /// </summary>
        readonly System.Windows.Forms.Timer dialogCloser = new System.Windows.Forms.Timer { Interval = 200 };

        public MainFormTests()
        {
            Directory.CreateDirectory(dir);
            // Showing the form creates its window and handle before any test touches its controls.
            form.Show();
            // Closes the program's message boxes, as a user's OK does.
            dialogCloser.Tick += (sender, e) =>
            {
                // ToList takes a copy of OpenForms before anything is closed, and the form under
                // test is skipped.
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(other => other != form).ToList())
                {
                    // BeginInvoke queues the Close on that form's own thread instead of calling it
                    // from inside the tick handler.
                    open.BeginInvoke(new MethodInvoker(open.Close));
                }
            };
            dialogCloser.Start();
        }

        public void Dispose()
        {
            // The timer is disposed first so it cannot tick while the form closes; the folder is
            // deleted last.
            dialogCloser.Dispose();
            form.Close();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Creates the five tables the merge touches; withRows false leaves them empty. With rows,
        /// one contact is seeded: handle 1 for +393331234567, chat 1 joined to it and message 1 in
        /// that chat, so new rows are expected from ROWID 2.
        /// </summary>
        string MakeDB(bool withRows = true)
        {
            string file = Path.Combine(dir, "sms.db");
            Execute(file, "CREATE TABLE message (ROWID INTEGER PRIMARY KEY, " + MessageColumns + ");"
                + "CREATE TABLE handle (ROWID INTEGER PRIMARY KEY, id TEXT, country TEXT, service TEXT, uncanonicalized_id TEXT);"
                + "CREATE TABLE chat (ROWID INTEGER PRIMARY KEY, guid TEXT, style INTEGER, state INTEGER, account_id TEXT, properties BLOB, chat_identifier TEXT, service_name TEXT, room_name TEXT, account_login TEXT, is_archived INTEGER, last_addressed_handle TEXT);"
                + "CREATE TABLE chat_handle_join (chat_id INTEGER, handle_id INTEGER, UNIQUE (chat_id, handle_id));"
                + "CREATE TABLE chat_message_join (chat_id INTEGER, message_id INTEGER, PRIMARY KEY (chat_id, message_id));");
            if (withRows)
            {
                Execute(file, "INSERT INTO handle VALUES (1, '+393331234567', 'it', 'SMS', NULL);"
                    + "INSERT INTO chat (ROWID, guid, style, state, chat_identifier, service_name) VALUES (1, 'SMS;-;+393331234567', 45, 3, '+393331234567', 'SMS');"
                    + "INSERT INTO chat_handle_join VALUES (1, 1);"
                    + "INSERT INTO message (ROWID, guid, text, handle_id, date) VALUES (1, 'old', 'old message', 1, 400000000);"
                    + "INSERT INTO chat_message_join VALUES (1, 1);");
            }
            return file;
        }

        /// <summary>
        /// Each element gets protocol 0 and read 1 wrapped around the given attributes, so a caller
        /// can pass Sms output or a raw attribute string.
        /// </summary>
        string MakeXML(params string[] sms)
        {
            string file = Path.Combine(dir, "backup.xml");
            StringBuilder xml = new StringBuilder("<?xml version='1.0' encoding='UTF-8' standalone='yes' ?>\n<smses>\n");
            foreach (string s in sms)
            {
                xml.Append("  <sms protocol=\"0\" " + s + " read=\"1\" />\n");
            }
            File.WriteAllText(file, xml.Append("</smses>\n").ToString());
            return file;
        }

        /// <summary>
        /// Values go in as written with no escaping, so test bodies and addresses avoid quotes and
        /// ampersands.
        /// </summary>
        static string Sms(string address, long date, int type, string body)
        {
            return "address=\"" + address + "\" date=\"" + date + "\" type=\"" + type + "\" body=\"" + body + "\"";
        }

        /// <summary>
        /// A new connection is opened and disposed on each call, so every batch is on disk before
        /// the form reads the file. ExecuteScalar returns the first column of the first row, or
        /// null when no row comes back.
        /// </summary>
        static object Execute(string file, string sql)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                return new SQLiteCommand(sql, conn).ExecuteScalar();
            }
        }

        static long Count(string file, string sql)
        {
            // SQLite hands count(*) back as a boxed 64-bit integer, which is unboxed here.
            return Convert.ToInt64(Execute(file, sql));
        }

        string Text(string name)
        {
            // Only the form's direct child controls are searched; a name not found there yields
            // null and then a NullReferenceException.
            return form.Controls[name].Text;
        }

        bool Enabled(string name)
        {
            return form.Controls[name].Enabled;
        }

        /// <summary>
        /// Hands the path to the form's own dialog and raises its FileOk, as the dialog's Open does.
        /// </summary>
        void Choose(string dialogField, string file)
        {
            // The private dialog field is read by name through reflection, so a renamed field
            // fails here with a null reference.
            FileDialog dialog = (FileDialog)typeof(MainForm).GetField(dialogField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            dialog.FileName = file;
            // OnFileOk runs the handlers of the dialog's FileOk event without the dialog ever
            // being shown.
            typeof(FileDialog).GetMethod("OnFileOk", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { new CancelEventArgs() });
        }

        void PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Pumping lets progress and completion events reach the UI thread and lets
            // dialogCloser tick; the 60 second limit stops a hung worker from stalling the run.
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // done is checked once more so that a timeout fails with the current status text in
            // its message.
            Assert.True(done(), "status: " + Text("labelStatus"));
        }

        /// <summary>
        /// A worker's completion handler enables the file buttons again.
        /// </summary>
        void Click(string button)
        {
            ((Button)form.Controls[button]).PerformClick();
            // If button1 is already enabled at the first check, this returns at once.
            PumpUntil(() => Enabled("button1"));
        }

        string Load(string db, string xml)
        {
            Choose("openDB", db);
            Choose("openXML", xml);
            Click("button3");
            // The load step is expected to write its copy as sms_modified.db beside the chosen
            // database.
            return Path.Combine(dir, "sms_modified.db");
        }

        [Fact]
        public void ChoosingFilesFillsTheBoxesAndEnablesLoadOnlyForADbAndAnXml()
        {
            string db = MakeDB();
            string xml = MakeXML(Sms("3470000000", 1400000000000, 1, "hi"));
            // The same XML under a .txt name shows that the Load button depends on the extension,
            // not on the content.
            string txt = Path.ChangeExtension(xml, ".txt");
            File.Copy(xml, txt);

            Choose("openDB", db);
            Choose("openXML", txt);
            Assert.Equal(db, Text("textBoxDB"));
            Assert.Equal(txt, Text("textBoxXML"));
            Assert.False(Enabled("button3"));

            Choose("openXML", xml);
            Assert.Equal(xml, Text("textBoxXML"));
            Assert.True(Enabled("button3"));
            // Merge stays disabled until Load has made a copy.
            Assert.False(Enabled("button4"));
        }

        [Fact]
        public void LoadCopiesTheDatabaseAndEnablesMerge()
        {
            string copy = Load(MakeDB(), MakeXML(Sms("3470000000", 1400000000000, 1, "hi")));

            Assert.True(File.Exists(copy));
            Assert.Equal(copy, Text("textBoxDBEdit"));
            Assert.True(Enabled("button4"));
        }

        [Fact]
        public void MergeAddsEachSmsToTheChatOfItsNumber()
        {
            // The forms with spaces and with the +39 prefix are both expected to match handle 1,
            // while 3470000000 is new and gets handle 2 and chat 2. The raw element lists its
            // attributes in another order and adds sub_id.
            string copy = Load(MakeDB(), MakeXML(
                Sms("333 123 4567", 1400000000000, 1, "received"),
                "body=\"sent\" sub_id=\"1\" type=\"2\" date=\"1400000060000\" address=\"+39 333 1234567\"",
                Sms("3470000000", 946684800000, 1, "new number before 2001")));

            Click("button4");

            Assert.Equal("Done: 3 messages added", Text("labelStatus"));
            // a second merge would add the same messages again
            Assert.False(Enabled("button4"));
            Assert.Equal(4, Count(copy, "SELECT count(*) FROM message"));
            // Android dates are milliseconds since the Unix epoch, while iOS counts seconds from
            // 978307200 seconds later: 1400000000000 ms becomes 1400000000 minus 978307200, giving
            // 421692800. Type 1 is stored as received and type 2 as sent.
            Assert.Equal(1, Count(copy, "SELECT count(*) FROM message WHERE ROWID = 2 AND text = 'received' AND handle_id = 1 AND date = 421692800 AND is_from_me = 0 AND is_sent = 0 AND is_read = 1 AND is_delivered = 1"));
            Assert.Equal(1, Count(copy, "SELECT count(*) FROM message WHERE ROWID = 3 AND text = 'sent' AND handle_id = 1 AND date = 421692860 AND is_from_me = 1 AND is_sent = 1 AND is_read = 0 AND is_delivered = 0"));
            // a date before 2001 keeps its Android value
            Assert.Equal(1, Count(copy, "SELECT count(*) FROM message WHERE ROWID = 4 AND handle_id = 2 AND date = 946684800000"));
            Assert.Equal(1, Count(copy, "SELECT count(*) FROM handle WHERE ROWID = 2 AND id = '3470000000'"));
            Assert.Equal(1, Count(copy, "SELECT count(*) FROM chat WHERE ROWID = 2 AND chat_identifier = '3470000000'"));
            // One join row for the seeded chat, plus the new one for chat 2.
            Assert.Equal(2, Count(copy, "SELECT count(*) FROM chat_handle_join"));
            Assert.Equal(1, Count(copy, "SELECT count(*) FROM chat_handle_join WHERE chat_id = 2 AND handle_id = 2"));
            // The seeded message and both new messages for +393331234567 share chat 1.
            Assert.Equal(3, Count(copy, "SELECT count(*) FROM chat_message_join WHERE chat_id = 1"));
            Assert.Equal(1, Count(copy, "SELECT count(*) FROM chat_message_join WHERE chat_id = 2 AND message_id = 4"));
        }

        [Fact]
        public void MergeIntoEmptyTablesStartsTheirIdsAtOne()
        {
            // Empty tables have no largest ROWID, so the new handle, chat and message are all
            // expected to take id 1.
            string copy = Load(MakeDB(false), MakeXML(Sms("3470000000", 1400000000000, 1, "first")));

            Click("button4");

            Assert.Equal("Done: 1 messages added", Text("labelStatus"));
            Assert.Equal(1, Count(copy, "SELECT count(*) FROM message WHERE ROWID = 1 AND text = 'first' AND handle_id = 1"));
            Assert.Equal(1, Count(copy, "SELECT count(*) FROM chat_message_join WHERE chat_id = 1 AND message_id = 1"));
        }

        [Fact]
        public void MergeShowsAnErrorThatStopsIt()
        {
            string db = MakeDB();
            // Without chat_handle_join the merge fails, and the form is expected to show the
            // exception in the status label.
            Execute(db, "DROP TABLE chat_handle_join;");
            Load(db, MakeXML(Sms("3470000000", 1400000000000, 1, "hi")));

            Click("button4");

            Assert.StartsWith("System.Collections.Generic.KeyNotFoundException", Text("labelStatus"));
        }

        [Fact]
        public void CancelStopsARunningMerge()
        {
            // 300 messages keep the worker busy long enough for the cancel click to arrive while
            // it is still running.
            string[] sms = new string[300];
            for (int i = 0; i < sms.Length; i++)
            {
                sms[i] = Sms("34700" + i.ToString("00000"), 1400000000000 + i, 1, "message " + i);
            }
            string copy = Load(MakeDB(), MakeXML(sms));

            ((Button)form.Controls["button4"]).PerformClick();
            // PerformClick is called directly rather than through Click, which would wait for the
            // merge to finish; Cancel must be enabled while the worker runs.
            Assert.True(Enabled("button5"));
            // Waiting for a progress line makes sure the cancel arrives after writing has begun.
            PumpUntil(() => Text("labelStatus").StartsWith("Writing line"));
            Click("button5");

            Assert.Equal("operation canceled", Text("labelStatus").ToLowerInvariant());
            // Fewer rows than the seeded one plus all 300 shows that the merge stopped early.
            Assert.True(Count(copy, "SELECT count(*) FROM message") < 301);
        }

        [Fact]
        public void ReadmeShipsBesideTheProgram()
        {
            // CodeBase is a file URI, so it is turned into a local path to find the folder the
            // assembly was loaded from.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath), "Readme.txt")));
        }
    }
}
