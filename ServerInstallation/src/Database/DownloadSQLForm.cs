/*
 * Downloads the SQL Server installation archive to a path chosen by the caller while showing
 * progress, and reports the outcome through DialogResult: OK on success, Cancel when the user
 * cancels, and Abort when a failed download is not retried. The download starts from the Shown
 * handler. Progress events fill the bar and labels. The completion handler either closes the form
 * or starts a new download for a retry. The one WebClient in _wc is shared by these handlers and
 * the Cancel button.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;

namespace ServerInstallation.Database
{
    public partial class DownloadSQLForm : Form
    {
        const string DOWNLOAD_ADDRESS = "https://downloads.installer-host.example/SQLServer/SQLServer2019.zip";

        /// <summary>
        /// Holds the client only while a download is running, because the completion handler sets
        /// it back to null.
        /// </summary>
        WebClient _wc;

        string _file_path;

        public DownloadSQLForm(string file_destination_path)
        {
            InitializeComponent();
            _file_path = file_destination_path;
        }

        private void DownloadSQLForm_Shown(object sender, EventArgs e)
        {
            StartDownload();
        }

        private void StartDownload()
        {
            // Sets the protocol for the whole process before the client is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _wc = new WebClient();

            _wc.DownloadProgressChanged += Wc_DownloadProgressChanged;
            _wc.DownloadFileCompleted += Wc_DownloadFileCompleted;

            _wc.DownloadFileAsync(new Uri(DOWNLOAD_ADDRESS), _file_path);
        }

        private void Wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Each attempt gets its own client, so the finished one is released here; a Cancel
            // click after completion then finds null and does nothing.
            _wc.Dispose();
            _wc = null;

            if (e.Cancelled)
            {
                // Setting DialogResult closes the form when it is shown modally.
                this.DialogResult = DialogResult.Cancel;
                return;
            }

            if (e.Error != null)
            {
                var inner_error_message = e.Error.InnerException == null ? "" : e.Error.InnerException.Message;

                //Do retry
                if (MessageBox.Show(this, e.Error.Message + Environment.NewLine + inner_error_message, "oblazo Synergy", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
                {
                    this.DialogResult = DialogResult.Abort;
                    return;
                }
                else
                {
                    // Retry builds a new client and downloads to the same path again, and the form
                    // stays open.
                    StartDownload();
                    return;
                }
            }
            this.DialogResult = DialogResult.OK;
        }

        private void Wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;
            // Converts bytes to megabytes with up to two decimals, so 52428800 bytes received of
            // 104857600 shows "50 MB / 100 MB".
            label_received.Text = string.Format("{0:0.##} MB / {1:0.##} MB",
                e.BytesReceived / 1024d / 1024d,
                e.TotalBytesToReceive / 1024d / 1024d);

            label_percentage.Text = string.Format("({0}%)", e.ProgressPercentage);
        }

        private void cancel_button_Click(object sender, EventArgs e)
        {
            if (_wc == null)
            {
                return;
            }

            // CancelAsync makes the completion handler run with Cancelled set, which closes the
            // form.
            _wc.CancelAsync();
        }
    }
}
