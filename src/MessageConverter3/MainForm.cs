/*
 * Drives a two-step conversion of an XML message backup into a copy of an SQLite message database.
 * The user picks a .db and an .xml file. Load copies the database to a file with a _modified
 * suffix, reads every table of the original into dbTables and reads the XML into xmlTable. Merge
 * turns each XML sms into rows added in memory to the message, handle, chat and join tables, then
 * writes those tables into the copy. Both steps run on a BackgroundWorker held in bgWorker, and
 * UpdateButtons reads it to lock the buttons; Merge needs a fresh Load because dbTables is cleared
 * after each merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.ComponentModel;

namespace MessageConverter3
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Non-null only while a load or merge worker runs. UpdateButtons disables the file and run
        /// buttons whenever it is set, and Cancel uses it to reach the running merge.
        /// </summary>
        BackgroundWorker bgWorker = null;
        /// <summary>
        /// Every table of the loaded database keyed by table name, filled by LoadFilesAsync and
        /// grown in memory by the merge. It is null before the first load and after each merge,
        /// which keeps Merge disabled.
        /// </summary>
        Dictionary<string, Table> dbTables = null;
        /// <summary>
        /// Rows of the XML backup, one dictionary of attribute strings per sms element; the merge
        /// walks its data list.
        /// </summary>
        Table xmlTable = null;

        public MainForm()
        {
            InitializeComponent();
            // Registered before any logging so status text from Log reaches labelStatus;
            // UpdateButtons then sets the starting state from the still empty text boxes.
            Log.SetForm(this);
            UpdateButtons();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            openDB.ShowDialog();
        }

        private void openDB_FileOk(object sender, CancelEventArgs e)
        {
            // FileOk fills the box only when the chosen file exists. Either way the buttons are
            // re-evaluated, since Load needs both a .db and an .xml path.
            if (File.Exists(openDB.FileName))
            {
                textBoxDB.Text = openDB.FileName;
            }
            else
            {
                Log.ShowError("error selecting DB file");
            }
            UpdateButtons();
        }
        

        private void button2_Click(object sender, EventArgs e)
        {
            openXML.ShowDialog();
        }

        private void openXML_FileOk(object sender, CancelEventArgs e)
        {
            if (File.Exists(openXML.FileName))
            {
                textBoxXML.Text = openXML.FileName;
                
            }
            else
            {
                Log.ShowError("error selecting XML file");
            }
            UpdateButtons();
        }

        private void button3_Click(object sender, EventArgs e)
        {
            LoadFiles();
        }

        void SetTextBoxDBEdit(string text)
        {
            // Called from the load worker: Invoke runs the setter on the UI thread and waits for
            // it, since the text box may only be touched there.
            if (textBoxDBEdit.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => { SetTextBoxDBEdit(text); }));
            }
            else
            {
                textBoxDBEdit.Text = text;
            }
        }

        string GetTextBoxDBEdit()
        {
            if (textBoxDBEdit.InvokeRequired)
            {
                // Used by the merge worker; Invoke blocks until the UI thread returns the text,
                // which comes back as object and is cast to string.
                return (string)textBoxDBEdit.Invoke(new Func<string>(() => { return GetTextBoxDBEdit(); }));
            }
            else
            {
                return textBoxDBEdit.Text;
            }
        }

        private void button4_Click(object sender, EventArgs e)
        {
            MergeFiles();
        }

        public void SetStatus(string text)
        {
            // Log.LogText calls this from worker threads, so it re-enters itself on the UI thread
            // through a blocking Invoke.
            if (labelStatus.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => { SetStatus(text); }));
            }
            else
            {
                labelStatus.Text = text;
            }
        }

        private void button5_Click(object sender, EventArgs e)
        {
            // Only a merge worker is created with cancellation support. CancelAsync just sets
            // CancellationPending, which MergeFilesAsync and Table.WriteToDB poll between steps
            // and rows.
            if (bgWorker != null && bgWorker.WorkerSupportsCancellation)
            {
                SetStatus("Canceling...");
                bgWorker.CancelAsync();
            }
        }

        private void button6_Click(object sender, EventArgs e)
        {
            // Opens Readme.txt through the shell with its associated program, resolved against the
            // current working directory.
            Process.Start("Readme.txt");
        }

        #region files methods

        /// <summary>
        /// The three checks below run in order and each later match overrides the earlier one, so a
        /// valid edit copy with loaded tables enables Merge even if the source paths were later
        /// cleared.
        /// </summary>
        private void UpdateButtons()
        {
            // A running worker locks every file and run button. Cancel is offered only when the
            // worker accepts cancellation, which holds for a merge and not for a load.
            if (bgWorker != null)
            {
                button1.Enabled = false;
                button2.Enabled = false;
                button3.Enabled = false;
                button4.Enabled = false;
                if (bgWorker.WorkerSupportsCancellation)
                {
                    button5.Enabled = true;
                }
                else
                {
                    button5.Enabled = false;
                }
               
            }
            else
            {
                // files not selected
                if (String.IsNullOrEmpty(textBoxDB.Text)
                    || !File.Exists(textBoxDB.Text)
                    || Path.GetExtension(textBoxDB.Text).ToLowerInvariant() != ".db"
                    || String.IsNullOrEmpty(textBoxXML.Text)
                    || !File.Exists(textBoxXML.Text)
                    || Path.GetExtension(textBoxXML.Text).ToLowerInvariant() != ".xml")
                {
                    button1.Enabled = true;
                    button2.Enabled = true;
                    button3.Enabled = false;
                    button4.Enabled = false;
                    button5.Enabled = false;
                }

                // files selected, not loaded yet
                if (File.Exists(textBoxDB.Text)
                    && Path.GetExtension(textBoxDB.Text).ToLowerInvariant() == ".db"
                    && File.Exists(textBoxXML.Text)
                    && Path.GetExtension(textBoxXML.Text).ToLowerInvariant() == ".xml")
                {
                    button1.Enabled = true;
                    button2.Enabled = true;
                    button3.Enabled = true;
                    button4.Enabled = false;
                    button5.Enabled = false;
                }

                // files loaded - allow merge
                if (File.Exists(textBoxDBEdit.Text)
                  && Path.GetExtension(textBoxDBEdit.Text).ToLowerInvariant() == ".db"
                  && dbTables != null)
                {
                    button1.Enabled = true;
                    button2.Enabled = true;
                    button3.Enabled = true;
                    button4.Enabled = true;
                    button5.Enabled = false;

                }
            }
           

        }

        private void LoadFiles()
        {
            // A load worker cannot be cancelled. bgWorker is assigned before UpdateButtons runs so
            // the buttons stay locked for the whole run.
            bgWorker = new BackgroundWorker();
            bgWorker.WorkerSupportsCancellation = false;
            bgWorker.DoWork += new DoWorkEventHandler(LoadFilesAsync);
            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FilesLoaded);
            bgWorker.RunWorkerAsync();
            UpdateButtons();
        }

        /// <summary>
        /// Runs on a worker thread: the paths are read through the UI thread, a MessageBox is shown
        /// directly.
        /// </summary>
        private void LoadFilesAsync(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The text boxes belong to the UI thread, so their values are read through Invoke
                // rather than directly from the worker.
                string dbFile = (string)Invoke(new Func<string>(() => { return textBoxDB.Text; }));
                string xmlFile = (string)Invoke(new Func<string>(() => { return textBoxXML.Text; }));
                if (!File.Exists(dbFile))
                {
                    Log.ShowError("DB file missing");
                    return;
                }

                // copy db file for editing, show warning if edited file aleady exists
                string newFile = Path.Combine(Path.GetDirectoryName(dbFile), Path.GetFileNameWithoutExtension(dbFile) + "_modified" + Path.GetExtension(dbFile));
                // The copy sits beside the source with _modified before the extension, e.g.
                // chat.db becomes chat_modified.db. Answering No ends the load and leaves dbTables
                // and xmlTable as they were.
                if (File.Exists(newFile))
                {
                    DialogResult result = MessageBox.Show("Warning: modified DB file already exists, overwrite?", "Warning", MessageBoxButtons.YesNo);
                    if (result == DialogResult.No)
                    {
                        // abort - keep the files in place
                        return;
                    }
                    else
                    {
                        // delete db - if right name, db-shm, db-wal
                        File.Delete(newFile);
                        // SQLite keeps -shm and -wal files next to a database in WAL mode;
                        // removing any left from the old copy keeps them from being paired with
                        // the fresh one.
                        if (File.Exists(newFile + "-shm"))
                        {
                            File.Delete(newFile + "-shm");
                        }
                        if(File.Exists(newFile + "-wal"))
                        {
                            File.Delete(newFile + "-wal");
                        }
                    }
                }
                // The copy is the file the merge later writes to, while the tables below are read
                // from the untouched original.
                File.Copy(dbFile, newFile, true);
                SetTextBoxDBEdit(newFile);

                // get DB tables
                dbTables = LoadTables(dbFile);

                // get XML tables
                xmlTable = new Table("xml");
                xmlTable.ReadDataFromXML(xmlFile);

                // reply
                if (dbTables == null || dbTables.Count < 1)
                {
                    // LoadTables returns an empty dictionary rather than null when reading fails,
                    // so dbTables is still set and the Merge button's check on it can pass.
                    Log.ShowError("Unable to load DB tables");
                }
                if (xmlTable == null || xmlTable.columns.Count < 1)
                {
                    // ReadDataFromXML leaves columns empty when the file is missing, when the root
                    // is not smses, or when there is no sms element.
                    Log.ShowError("Unable to load XML table");
                }

            }
            catch (Exception ex)
            {
                // Exceptions stop here, so the worker completes without an Error and FilesLoaded
                // needs no error check.
                Log.ShowError(ex.ToString());
            }
        }

        private void FilesLoaded(object sender, RunWorkerCompletedEventArgs e)
        {
            // bgWorker must be cleared before UpdateButtons; otherwise every button stays locked
            // as if the load were still running.
            bgWorker = null;
            UpdateButtons();
        }

        private Dictionary<string, Table> LoadTables(string file)
        {
            Dictionary<string, Table> tables = new Dictionary<string, Table>();

            try
            {
                // This connection only lists the table names. Each Table opens its own connection
                // to the same file to read its columns and rows.
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + file + "; Version=3; UseUTF16Encoding=True;"))
                {
                    conn.Open();

                    string query = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;";
                    SQLiteCommand cmd = new SQLiteCommand(query, conn);

                    var reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            string tableName = reader.GetValue(0).ToString();
                            Table table = new Table(tableName);
                            table.ReadDataFromDB(file);
                            // The catch below shows any failure and still returns the tables read
                            // up to that point, so a partial dictionary can come back.
                            tables.Add(tableName, table);
                        }
                        reader.Close();
                    }
                    else
                    {
                        Log.LogText("no row found in " + file);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ShowError(ex.ToString());
            }

            return tables;
        }

        private void MergeFiles()
        {
            bgWorker = new BackgroundWorker();
            // A merge accepts cancellation, which UpdateButtons turns into an enabled Cancel
            // button while it runs.
            bgWorker.WorkerSupportsCancellation = true;
            bgWorker.DoWork += new DoWorkEventHandler(MergeFilesAsync);
            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FilesMerged);
            bgWorker.RunWorkerAsync();
            UpdateButtons();

        }

        private void MergeFilesAsync(object sender, DoWorkEventArgs e)
        {
            int added = 0;
            string newFile = GetTextBoxDBEdit();

            SetStatus("Adding messages...");
            // Each sms becomes in-memory rows only; nothing reaches the file until the WriteToDB
            // calls below. Cancelling in this loop leaves the copy unchanged, and the rows added
            // in memory are dropped when FilesMerged clears dbTables.
            foreach (Dictionary<string, object> xmlMessage in xmlTable.data)
            {
                AddMessage(xmlMessage);
                if (bgWorker.CancellationPending)
                {
                    SetStatus("Operation canceled");
                    return;
                }
            }
            // The count includes the rows read from the database plus the ones just added.
            Log.LogText(dbTables["message"].data.Count + " total messages");
            // Each sms of the XML added one message row.
            added = xmlTable.data.Count;

            // save tables
            SetStatus("Saving chat...");
            // Each WriteToDB sends the table's whole row list, original rows included, into the
            // copy. Tables are written one at a time with cancel checked between them, so a cancel
            // can leave some tables written and others not.
            dbTables["chat"].WriteToDB(newFile, bgWorker);
            if (bgWorker.CancellationPending)
            {
                SetStatus("Operation canceled");
                return;
            }
            SetStatus("Saving chat_handle_join...");
            dbTables["chat_handle_join"].WriteToDB(newFile, bgWorker);
            if (bgWorker.CancellationPending)
            {
                SetStatus("Operation canceled");
                return;
            }
            SetStatus("Saving chat_message_join...");
            dbTables["chat_message_join"].WriteToDB(newFile, bgWorker);
            if (bgWorker.CancellationPending)
            {
                SetStatus("Operation canceled");
                return;
            }
            SetStatus("Saving handle...");
            dbTables["handle"].WriteToDB(newFile, bgWorker);
            if (bgWorker.CancellationPending)
            {
                SetStatus("Operation canceled");
                return;
            }
            SetStatus("Saving message...");
            dbTables["message"].WriteToDB(newFile, bgWorker);
            if (bgWorker.CancellationPending)
            {
                SetStatus("Operation canceled");
                return;
            }
            SetStatus("Done: " + added + " messages added");

        }

        private void FilesMerged(object sender, RunWorkerCompletedEventArgs e)
        {
            bgWorker = null;
            // The merge has added the XML to these tables; Merge waits for the next Load.
            dbTables = null;
            // Exceptions not caught inside the worker arrive here as e.Error. One example is the
            // KeyNotFoundException from indexing dbTables with a table name the database lacks.
            if (e.Error != null)
            {
                Log.ShowError(e.Error.ToString());
            }
            UpdateButtons();
        }

        #endregion

        #region message handling

        /// <summary>
        /// Builds one message row from an sms dictionary and links it to a chat. The ROWID
        /// continues from the message list's last row, the handle is found or created for the
        /// address, and the millisecond date is converted; that one date fills date, date_read and
        /// date_delivered. ChatForHandle must run after HandleForNumber because it looks up the
        /// handle that call may just have added.
        /// </summary>
        private void AddMessage(Dictionary<string, object> xmlMessage)
        {
            // ROWID
            int rowId = LastIndexForTable("message", "ROWID") + 1;

            // handle
            int handleId = HandleForNumber(xmlMessage["address"].ToString());

            // date: convert unix time to apple time
            long date = UnixTimeToAppleTime(xmlMessage["date"].ToString());

            // sent/received
            bool sent = false;
            // Type 2 marks a sent message; 1 and any other value leave sent false, so the row is
            // stored as received.
            if (xmlMessage["type"].ToString() == "2")
            {
                sent = true;
            } else if(xmlMessage["type"].ToString() == "1")
            {
                sent = false;
            }

            // add message to message table
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ROWID", rowId);
            msg.Add("guid", Guid.NewGuid().ToString());
            msg.Add("text", xmlMessage["body"].ToString());
            msg.Add("replace", 0);
            msg.Add("service_center", null);
            msg.Add("handle_id", handleId);
            msg.Add("subject", null);
            msg.Add("country", "it");
            msg.Add("attributedBody", null);
            msg.Add("version", 10);
            msg.Add("type", 0);
            msg.Add("service", "SMS");
            msg.Add("account", null);
            msg.Add("account_guid", null);
            msg.Add("error", 0);
            msg.Add("date", date);
            msg.Add("date_read", date);
            msg.Add("date_delivered", date);
            // The sent flag drives four columns together. A sent row gets is_from_me 1, is_sent 1,
            // is_delivered 0 and is_read 0, and a received row gets the opposite values.
            if (sent) { msg.Add("is_delivered", 0); } else { msg.Add("is_delivered", 1); }
            msg.Add("is_finished", 1);
            msg.Add("is_emote", 0);
            if (sent) { msg.Add("is_from_me", 1); } else { msg.Add("is_from_me", 0); }
            msg.Add("is_empty", 0);
            msg.Add("is_delayed", 0);
            msg.Add("is_auto_reply", 0);
            msg.Add("is_prepared", 0);
            if (sent) { msg.Add("is_read", 0); } else { msg.Add("is_read", 1); }
            msg.Add("is_system_message", 0);
            if (sent) { msg.Add("is_sent", 1); } else { msg.Add("is_sent", 0); }
            msg.Add("has_dd_results", 0);
            msg.Add("is_service_message", 0);
            msg.Add("is_forward", 0);
            msg.Add("was_downgraded", 0);
            msg.Add("is_archive", 0);
            msg.Add("cache_has_attachments", 0);
            msg.Add("cache_roomnames", null);
            msg.Add("was_data_detected", 0);
            msg.Add("was_deduplicated", 0);
            dbTables["message"].data.Add(msg);

            // add message to chat
            int chatID = ChatForHandle(handleId);
            // The join row ties the new message ROWID to the chat found or created for its handle;
            // the chat and handle rows themselves are added elsewhere.
            Dictionary<string, object> join = new Dictionary<string, object>();
            join.Add("chat_id", chatID);
            join.Add("message_id", rowId);
            dbTables["chat_message_join"].data.Add(join);
            
        }

        /// <summary>
        /// The input is taken as milliseconds since 1970. Dividing by 1000 gives seconds, and
        /// subtracting 978307200 moves the origin to 2001-01-01. For example, 1420070400000 gives
        /// 1420070400 seconds and then 441763200.
        /// </summary>
        private long UnixTimeToAppleTime(string unixDate)
        {
            long unixTime = -9;
            if (!Int64.TryParse(unixDate, out unixTime))
            {
                Log.ShowError("unable to parse unix date as long");
                return -9;
            }

            long appleTime = unixTime / 1000;
            appleTime -= 978307200;

            // A date before 2001 would come out negative, so the raw millisecond value is kept and
            // only a warning is logged. A non-numeric date returns -9 after an error box.
            if (appleTime < 0)
            {
                appleTime = unixTime;
                Log.LogText("warning: unable to convert Android time to Apple absolute time");
            }

            return appleTime;
        }

        /// <summary>
        /// Returns the id found in the last row of the table's list, which is also where new rows
        /// are appended, so last+1 keeps ids rising within a merge; e.g. a last ROWID of 120 gives
        /// the next row 121.
        /// </summary>
        private int LastIndexForTable(string table, string index)
        {
            int i = -9;
            // An empty table has no last row; its first id is then 1.
            if (dbTables[table].data.Count == 0)
            {
                return 0;
            }
            // Values may be boxed as different numeric types, depending on whether the row was
            // read from the file or built here; parsing their text handles both alike.
            if (!Int32.TryParse(dbTables[table].data[dbTables[table].data.Count-1][index].ToString(), out i))
            {
                Log.ShowError("unable to parse last row id to int");
                return -9;
            }
            return i;
        }

        /// <summary>
        /// Matches the address against each handle's id after removing spaces, comparing with and
        /// without every occurrence of the literal +39 on either side; e.g. +39 333 1234567 and
        /// 3331234567 both reduce to 3331234567 and match. The first matching handle wins, and with
        /// none a new handle is appended.
        /// </summary>
        private int HandleForNumber(string number)
        {
            foreach (Dictionary<string, object> handle in dbTables["handle"].data)
            {
                string stripNumber = number.Replace(" ", "");
                string stripNumber2 = number.Replace("+39", "").Replace(" ", "");
                string handleNumber = handle["id"].ToString().Replace(" ", "");
                string handleNumber2 = handleNumber.Replace("+39", "").Replace(" ", "");
                if (handleNumber == stripNumber
                    || handleNumber == stripNumber2
                    || handleNumber2 == stripNumber
                    || handleNumber2 == stripNumber2)
                {
                    int id = -9;
                    if (Int32.TryParse(handle["ROWID"].ToString(), out id))
                    {
                        return id;
                    }
                    else
                    {
                        Log.ShowError("handle for number found but ROWID invalid");
                        return -9;
                    }
                }
            }
            return AddHandle(number);
        }

        private int AddHandle(string number)
        {
            try {
                // The new handle takes the ROWID after the last handle row and stores the address
                // exactly as given, spaces and prefix included.
                int rowID = LastIndexForTable("handle", "ROWID") + 1;
                Dictionary<string, object> handle = new Dictionary<string, object>();
                handle.Add("ROWID", rowID);
                handle.Add("id", number);
                handle.Add("country", "IT");
                handle.Add("service", "SMS");
                handle.Add("uncanonicalized_id", null);
                dbTables["handle"].data.Add(handle);
                return rowID;
            }
            catch (Exception ex)
            {
                Log.ShowError(ex.ToString());
            }
            return -9;
        }

        /// <summary>
        /// Resolves the handle id back to its address, keeping the last handle with that ROWID. It
        /// then matches chats by chat_identifier with the same space and +39 normalization as
        /// HandleForNumber. A matching chat whose ROWID does not parse is skipped, and with no
        /// usable match a new chat is created.
        /// </summary>
        private int ChatForHandle(int handleid)
        {
            string handleNumber = "";
            foreach (Dictionary<string, object> handle in dbTables["handle"].data)
            {
                if (handle["ROWID"].ToString() == handleid.ToString())
                {
                    handleNumber = handle["id"].ToString();
                }
            }
            if (handleNumber == "")
            {
                Log.ShowError("unable to find handle with number");
                return -9;
            }

            foreach (Dictionary<string, object> chat in dbTables["chat"].data)
            {
                string stripNumber = handleNumber.Replace(" ", "");
                string stripNumber2 = handleNumber.Replace("+39", "").Replace(" ", "");
                string chatNumber = chat["chat_identifier"].ToString().Replace(" ", "");
                string chatNumber2 = chatNumber.Replace("+39", "").Replace(" ", "");
                if (chatNumber == stripNumber 
                    || chatNumber == stripNumber2 
                    || chatNumber2 == stripNumber 
                    || chatNumber2 == stripNumber2)
                {
                    int id = -9;
                    if (Int32.TryParse(chat["ROWID"].ToString(), out id))
                    {
                        return id;
                    }
                }
            }
            return AddChat(handleNumber, handleid);
            
        }

        /// <summary>
        /// Adds a chat with the next ROWID and a guid of the form SMS;-;number;, plus the
        /// chat_handle_join row linking it to the handle. Later messages for the same address then
        /// find this chat through its chat_identifier in ChatForHandle.
        /// </summary>
        private int AddChat(string number, int handleid)
        {
            try
            {
                // chat
                int chatID = LastIndexForTable("chat", "ROWID") + 1;
                Dictionary<string, object> chat = new Dictionary<string, object>();
                chat.Add("ROWID", chatID);
                chat.Add("guid", "SMS;-;" + number + ";");
                chat.Add("style", 45);
                chat.Add("state", 2);
                chat.Add("account_id", null);
                chat.Add("properties", null);
                chat.Add("chat_identifier", number);
                chat.Add("service_name", "SMS");
                chat.Add("room_name", null);
                chat.Add("account_login", null);
                chat.Add("is_archived", 0);
                chat.Add("last_addressed_handle", null);
                dbTables["chat"].data.Add(chat);

                // join
                Dictionary<string, object> join = new Dictionary<string, object>();
                join.Add("chat_id", chatID);
                join.Add("handle_id", handleid);
                dbTables["chat_handle_join"].data.Add(join);
                return chatID;
            }
            catch (Exception ex)
            {
                Log.ShowError(ex.ToString());
            }
            return -9;
        }

        #endregion
    }
}
