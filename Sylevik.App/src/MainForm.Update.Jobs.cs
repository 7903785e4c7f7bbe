/*
 * Background entry points that run an update install and then always undo its bookkeeping. Each
 * calls DownloadAndRunUpdate, and in finally ends the install guard for the manifest version and
 * clears the downloading state on the UI thread. RunInstall passes a default snapshot with true;
 * SnapshotInstall passes a snapshot taken before the attempt with false.
 */
using System;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    partial class MainForm
    {
        private sealed partial class UpdateDownload
        {
            internal void RunInstall(object state)
            {
                try
                {
                    form.DownloadAndRunUpdate(manifest, default(SilentAttemptSnapshot), true);
                }
                finally
                {
                    form._installGuard.End(manifest.Version);
                    // Флаг «загружается» снимается в любом исходе установки.
                    form.OnUi(new MethodInvoker(ClearDownloading));
                }
            }
            internal void ClearDownloading()
            {
                form.SetUpdateDownloading(null);
            }
        }
        /// <summary>
        /// Pairs an UpdateDownload with a pre-attempt snapshot and reuses its form, manifest and
        /// ClearDownloading.
        /// </summary>
        private sealed class SnapshotInstall
        {
            public MainForm.SilentAttemptSnapshot preAttempt;
            public MainForm.UpdateDownload update;
            internal void Run(object state)
            {
                try
                {
                    update.form.DownloadAndRunUpdate(update.manifest, preAttempt, false);
                }
                finally
                {
                    update.form._installGuard.End(update.manifest.Version);
                    update.form.OnUi(new MethodInvoker(update.ClearDownloading));
                }
            }
        }
    }
}
