using System;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    partial class MainForm
    {
        private sealed partial class bg
        {
            /// <summary>
            /// Runs on a worker thread. It passes an empty snapshot and true, where SnapshotInstall
            /// passes its captured snapshot and false.
            /// </summary>
            internal void RunInstall(object state)
            {
                try
                {
                    aon.DownloadAndRunUpdate(manifest, default(SilentAttemptSnapshot), true);
                }
                finally
                {
                    aon._installGuard.End(manifest.Version);
                    // Флаг «загружается» снимается в любом исходе установки.
                    aon.OnUi(new MethodInvoker(ClearDownloading));
                }
            }
            internal void ClearDownloading()
            {
                aon.SetUpdateDownloading(null);
            }
        }
        private sealed class SnapshotInstall
        {
            public MainForm.SilentAttemptSnapshot preAttempt;
            public MainForm.bg update;
            internal void Run(object state)
            {
                try
                {
                    update.aon.DownloadAndRunUpdate(update.manifest, preAttempt, false);
                }
                finally
                {
                    // This sits in finally so that a failed or thrown download still releases the
                    // install guard for this version. The UI follow-up runs after it either way.
                    update.aon._installGuard.End(update.manifest.Version);
                    update.aon.OnUi(new MethodInvoker(update.aoo));
                }
            }
        }
    }
}
