/*
 * Starts a windowless agent process that runs only while linked to a parent process. The first two
 * command-line arguments must parse as the parent's process ID and a link GUID; otherwise the
 * application shuts down at once. Once linked, it shuts down when the parent exits or when the
 * response gateway reports no command within 30 seconds, and it passes each Html2Bitmap request to
 * the command handler. On exit it disposes the shared HTML capture browser and removes the
 * per-process work folder.
 */
using System;
using System.Diagnostics;
using System.Windows;

using Lorvolin.LuminousPlanner.Agent.Commands;
using Lorvolin.LuminousPlanner.Agent.Utilities;
using Lorvolin.LuminousPlanner.Common;

namespace Lorvolin.LuminousPlanner.Agent
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 親プロセスとのコマンド連携
            bool success = false;
            int parentId = 0;
            Guid linkId = Guid.Empty;
            string[] args = e.Args;
            // Both TryParse calls must succeed. With fewer than two arguments, or with either
            // value unparsable, success stays false and the application shuts down.
            if (args.Length >= 2 && int.TryParse(args[0], out parentId) && Guid.TryParse(args[1], out linkId))
            {
                success = LinkParentProcess(parentId, linkId);
            }

            if (success)
            {
                // 起動画面はなし
                var window = new MainWindow();
                window.Hide();

            }
            else
            {
                this.Shutdown();
            }

        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            // WebView2の破棄
            HtmlCapture.Instance.Dispose();

            // 作業用フォルダを削除
            StorageManager.Instance.Delete();
        }

        /// <summary>
        /// 親プロセスと連携
        /// </summary>
        /// <param name="parentId">親プロセスID</param>
        /// <param name="linkId">連携用ID</param>
        private bool LinkParentProcess(int parentId, Guid linkId)
        {

            // 親プロセスを取得
            Process parent;
            try
            {
                // GetProcessById throws ArgumentException when no process with that ID is running.
                // That case becomes null here, which fails the start.
                parent = Process.GetProcessById(parentId);
            }
            catch (ArgumentException)
            {
                parent = null;
            }
            if (parent == null)
            {
                // 起動失敗
                return false;
            }

            // 親プロセスの監視開始
            parent.EnableRaisingEvents = true;
            parent.Exited += (sender, _) =>
            {
                // Process.Exited is raised off the UI thread, so Shutdown is marshalled through
                // the dispatcher.
                Dispatcher.Invoke(() =>
                {
                    // 親プロセスが死んでいたらアプリを終了
                    Shutdown();
                });
            };

            var gateway = AgentHub.CreateResponseGateway(linkId, TimeSpan.FromSeconds(30));
            gateway.CommandWaitTimeout += (sender, _) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // 親プロセスから30秒間コマンドが来なければ終了する
                    Shutdown();
                });
            };

            // HTML2Bitmapコマンド
            gateway.Html2BitmapRequested += (sender, parameter) =>
            {
                Html2BitmapCommandHandler.OnRequested(gateway, parameter);
            };

            return true;
        }
    }
}
