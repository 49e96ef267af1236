using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.ComponentModel;

namespace MessageConverter3
{
    public class Table
    {
        public string tableName;
        /// <summary>
        /// For a database table these names are in the table's column order. ReadDataFromDB relies
        /// on that order to name the values of SELECT * by position, and WriteToDB uses it to order
        /// each insert.
        /// </summary>
        public List<string> columns = new List<string>();
        public List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
        
        public Table(string name)
        {
            tableName = name;
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any inner quote, so a table named my"t becomes
        /// "my""t" in SQL.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Opens its own connection, fills columns and replaces data; columns is appended to rather
        /// than cleared. A missing file is only logged and leaves the table empty. SQLite and other
        /// errors are logged and shown in a box instead of thrown, and the connection is closed in
        /// finally.
        /// </summary>
        public void ReadDataFromDB(string file)
        {
            if (!File.Exists(file))
            {
                Log.LogText("dbFile not found");
                return;
            }
            
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + file + "; Version=3; UseUTF16Encoding=True;");
            conn.Open();
            try
            {
                // get columns first
                string columnQuery = "PRAGMA table_info(" + QuoteIdentifier(tableName) + ");";
                SQLiteCommand columnCmd = new SQLiteCommand(columnQuery, conn);

                var columnReader = columnCmd.ExecuteReader();
                if (columnReader.HasRows)
                {
                    while (columnReader.Read())
                    {
                        // Field 1 of each table_info row is the column name; the rows come in
                        // column order, the same order SELECT * returns.
                        string column = columnReader.GetValue(1).ToString();
                        columns.Add(column);
                    }
                    columnReader.Close();
                }
                else
                {
                    Log.LogText("no columns found in "+file+"."+tableName);
                }

                // get content from db
                data = new List<Dictionary<string, object>>();
                string dataQuery = "SELECT * FROM " + QuoteIdentifier(tableName);
                SQLiteCommand dataCmd = new SQLiteCommand(dataQuery, conn);
                var dataReader = dataCmd.ExecuteReader();
                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        Dictionary<string, object> dic = new Dictionary<string, object>();
                        for (int i = 0; i < dataReader.FieldCount; i++)
                        {
                            // Values are matched to names by position, so columns must have been
                            // filled from this same table just before.
                            dic.Add(columns[i], dataReader[i]);
                        }
                        data.Add(dic);
                    }
                    dataReader.Close();
                }
                else
                {
                    Log.LogText("no row found in " + tableName);
                }
            }
            catch(SQLiteException ex)
            {
                Log.LogText("SQLite exception: " + ex.ToString());
                MessageBox.Show(ex.ToString());
                return;
            }
            catch (Exception ex)
            {
                Log.LogText("Exception: " + ex.ToString());
                MessageBox.Show(ex.ToString());
                return;
            }
            finally
            {
                conn.Close();
            }
        }

        public void ReadDataFromXML(string file)
        {
            if (!File.Exists(file))
            {
                Log.LogText("xml file not found");
                return;
            }

            data = new List<Dictionary<string, object>>();
            
            XmlReaderSettings settings = new XmlReaderSettings();
            // DTDs are skipped and no resolver is set, so parsing fetches no external resources.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            XDocument doc;
            using (XmlReader xmlReader = XmlReader.Create(file, settings))
            {
                doc = XDocument.Load(xmlReader);
            }
            if (doc == null || doc.Root == null || doc.Root.Name != "smses")
            {
                Log.LogText("unable to open xml");
                return;
            }

            // Column names come from the first sms element; a backup without one loads no table.
            XElement firstSms = doc.Root.Element("sms");            
            if (firstSms == null)
            {
                Log.LogText("no sms found in xml");
                return;
            }
            foreach (XAttribute att in firstSms.Attributes())
            {
                columns.Add(att.Name.ToString());
            }
          
            // Every sms element becomes a row of string values. Columns reflects only the first
            // element, so attributes missing there are still kept in the row.
            foreach (XElement elem in doc.Root.Elements("sms"))
            {
                Dictionary<string, object> sms = new Dictionary<string, object>();
                foreach (XAttribute att in elem.Attributes())
                {
                    // Attributes are mapped by name, whatever their order and number.
                    sms.Add(att.Name.ToString(), att.Value);
                }
                data.Add(sms);
            }
        }

        /// <summary>
        /// Opens the file once and runs one INSERT OR IGNORE per row with no enclosing transaction,
        /// so each insert stands on its own. Rows written before a cancel or an exception remain in
        /// the file, and an exception is shown and ends this table's write without being rethrown.
        /// </summary>
        public void WriteToDB(string file, BackgroundWorker bgWorker)
        {
            try
            {
                if (!File.Exists(file))
                {
                    Log.LogText(file + " not found");
                    return;
                }
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + file + "; Version=3; UseUTF16Encoding=True;"))
                {
                    conn.Open();
                    // dictionary
                int i = 0;
                    foreach (Dictionary<string, object> row in data)
                    {
                        // allow cancel during save
                        if (bgWorker != null && bgWorker.WorkerSupportsCancellation && bgWorker.CancellationPending)
                        {
                            Log.LogText("operation canceled");
                            return;
                        }

                        // Each row logs a line, which reaches the status label through a blocking
                        // UI-thread Invoke.
                        Log.LogText("Writing line " + i + " of " + data.Count);
                        i++;

                        // insert into table values ( @p0, @p1, @p2);
                        SQLiteCommand insertCommand = new SQLiteCommand(conn);
                        string insert = "insert OR IGNORE into " + QuoteIdentifier(tableName) + "(";
                        // Only the table's columns that the row holds are named, in the table's
                        // order; the others take their defaults.
                        List<string> rowColumns = columns.Where(row.ContainsKey).ToList();
                        int colNum = 0;
                        // E.g. columns ROWID, text, date and a row with keys text, ROWID and extra
                        // give insert OR IGNORE into "message"("ROWID", "text") values (@p0, @p1
                        // ); keys that are not columns are dropped.
                        foreach (string column in rowColumns)
                        {
                            insert += QuoteIdentifier(column);
                            if (colNum < rowColumns.Count - 1)
                            {
                                insert += ", ";
                            }
                            colNum++;
                        }

                        insert += ") values (";
                        colNum = 0;
                        foreach (object value in rowColumns.Select(column => row[column]))
                        {
                            string paramName = "@p" + colNum;
                            insert += paramName;
                            // Values are bound as read or built: null and DBNull become SQL NULL,
                            // blobs stay blobs.
                            insertCommand.Parameters.AddWithValue(paramName, value ?? DBNull.Value);
                            if (colNum < rowColumns.Count - 1)
                            {
                                insert += ", ";
                            }
                            colNum++;
                        }

                        insert += " );";
                        insertCommand.CommandText = insert;
                        // ExecuteScalar only runs the statement and its result is discarded; a row
                        // that OR IGNORE skips raises no error.
                        insertCommand.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex) 
            {
                Log.ShowError(ex.ToString());
                return;
            }            
        }
    }
}
