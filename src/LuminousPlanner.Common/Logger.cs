/*
 * Provides one shared log4net logger that writes to a file per process under the local application
 * data folder. The static initializer runs Configure once, on first use of Logger, so every
 * GetLogger call returns the same instance.
 */
using System;
using System.Diagnostics;
using System.IO;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Lorvolin.LuminousPlanner.Common
{
    /// <summary>
    /// ログ出力
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// ロガー(初回利用時にファイル出力を設定)
        /// </summary>
        private static readonly ILog _log = Configure();

        /// <summary>
        /// ロガーを取得
        /// </summary>
        public static ILog GetLogger()
        {
            return _log;
        }

        /// <summary>
        /// %LocalAppData%\Lorvolin\LuminousPlanner\Log\{プロセス名}.log に出力する設定
        /// </summary>
        private static ILog Configure()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The file is named after the running process, so each process writes its own log and
            // appends across runs.
            var appender = new FileAppender()
            {
                File = Path.Combine(appData, "Lorvolin", "LuminousPlanner", "Log", Process.GetCurrentProcess().ProcessName + ".log"),
                AppendToFile = true,
                Layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception"),
            };
            appender.ActivateOptions();
            // This configures the repository of this assembly, which is where the logger returned
            // below comes from.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Logger).Assembly), appender);
            return LogManager.GetLogger(typeof(Logger));
        }
    }
}
