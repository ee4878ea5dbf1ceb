/*
 * Provides a per-process work folder under the local application data folder, named by the current
 * process ID. It has helpers to create named subfolders in it and to delete the whole tree. The
 * path is computed on first use and then reused. The WebView2 cache is kept in one such subfolder,
 * and the application deletes the whole folder on exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Lorvolin.LuminousPlanner.Common;

namespace Lorvolin.LuminousPlanner.Agent.Utilities
{
    public class StorageManager
    {
        /// <summary>
        /// Instance
        /// </summary>
        public static StorageManager Instance { get; } = new StorageManager();

        /// <summary>
        /// 作業用フォルダ
        /// </summary>
        private string _workFolderPath = null;

        /// <summary>
        /// 作業用フォルダ
        /// </summary>
        public string WorkFolderPath
        {
            get
            {
                if (string.IsNullOrEmpty(_workFolderPath))
                {
                    var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // Including the process ID keeps concurrent agent processes apart; for
                    // example, process 4321 gets a folder ending in Temp\4321.
                    _workFolderPath = Path.Combine(appData, string.Format(@"Lorvolin\LuminousPlanner\Temp\{0}", Process.GetCurrentProcess().Id));
                }
                return _workFolderPath;
            }
        }

        /// <summary>
        /// サブフォルダを取得します、取得したサブフォルダはLuminousPlanner上で終了時に削除されます。
        /// </summary>
        /// <param name="folderName">サブフォルダ名</param>
        /// <returns>取得したサブフォルダが見つからない場合は空を返します。</returns>
        public string GetSubFolder(string folderName)
        {
            try
            {
                var subFolderPath = Path.Combine(WorkFolderPath, folderName);
                if (!Directory.Exists(subFolderPath))
                {
                    Directory.CreateDirectory(subFolderPath);
                }

                // Any failure, including an invalid name or a creation error, returns an empty
                // string instead of throwing, so callers must check for it.
                return Directory.Exists(subFolderPath) ? subFolderPath : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 全てのパスを削除
        /// </summary>
        public void Delete()
        {
            var path = WorkFolderPath;
            if (Directory.Exists(path))
            {
                Logger.GetLogger().InfoFormat("作業用ディレクトを削除 : {0}", path);

                // NOTE 失敗しても無視
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        Directory.Delete(path, true);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    break;
                }

                // The 100 ms wait happens only when the folder existed at the start, whether or
                // not deletion succeeded.
                Thread.Sleep(100);
            }
        }
    }
}
