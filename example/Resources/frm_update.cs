/*
 * The updater's window. On construction it reads the options through SQLUpdaterOptions.Read(),
 * logs to "<exe path>.log" and shows the info text. The button connects with the typed connection
 * string, runs the check and the upgrade, and then replaces the info with the note.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows.Forms;
using JalvaDex.Primitives;

namespace JalvaDex
{
    /// <summary>
    /// Formularz aktualizacji bazy danych
    /// </summary>
    public partial class frm_update : Form
    {
        private SQLUpdaterOptions _options;

        public frm_update()
        {
            InitializeComponent();
            _options = SQLUpdaterOptions.Read();
            _options.File_log = Application.ExecutablePath + ".log";
            txt_info.Text = _options.GetInfoText();
        }

        private void btn_update_Click(object sender, EventArgs e)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(txt_connection.Text))
                {
                    conn.Open();
                    string msg = _options.UpgradeCheck(conn, conn.Database);
                    // A non-empty check message is shown as a warning and nothing is upgraded; the
                    // using block still closes the connection.
                    if (msg != "")
                    {
                        MessageBox.Show(msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    _options.Upgrade(conn, conn.Database, new ProgressChangedEventHandler(upgrade_ProgressChanged));
                }
                // The note replaces the info only when Upgrade returned without throwing.
                txt_info.Text = _options.GetNotkaText();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void upgrade_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Update repaints the bar at once, not only when the message loop next runs.
            progress.Value = e.ProgressPercentage;
            progress.Update();
        }
    }
}
