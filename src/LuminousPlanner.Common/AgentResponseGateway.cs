/*
 * Serves the agent's end of a named-pipe link with its parent process. The constructor opens a
 * single-instance pipe server named after the link ID, starts a one-shot idle timer and starts a
 * background thread running Receive. Receive waits for one client, then reads newline-delimited
 * JSON, restarting the timer on each line and raising Html2BitmapRequested with the parameter
 * object as a string dictionary. SendResult writes through the writer that Receive creates after
 * connecting, so it must not be called before a client connects; calling it from the
 * Html2BitmapRequested handler meets that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorvolin.LuminousPlanner.Common
{
    /// <summary>
    /// 親プロセスからのコマンドを名前付きパイプ(1行1JSON)で受け取り、結果を返すゲートウェイ
    /// </summary>
    public class AgentResponseGateway
    {
        /// <summary>
        /// パイプ
        /// </summary>
        private readonly NamedPipeServerStream _pipe;
        /// <summary>
        /// コマンド待ちのタイムアウト
        /// </summary>
        private readonly TimeSpan _timeout;
        /// <summary>
        /// コマンド待ちタイマー
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// 結果の書き込み
        /// </summary>
        private StreamWriter _writer = null;

        /// <summary>
        /// タイムアウトまでコマンドが来なかった
        /// </summary>
        public event EventHandler CommandWaitTimeout;

        /// <summary>
        /// HTML2Bitmapコマンドを受信した
        /// </summary>
        public event EventHandler<IReadOnlyDictionary<string, string>> Html2BitmapRequested;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="linkId">連携用ID</param>
        /// <param name="timeout">コマンド待ちのタイムアウト</param>
        internal AgentResponseGateway(Guid linkId, TimeSpan timeout)
        {
            _timeout = timeout;
            // The name must equal the client's "LuminousPlanner.Agent." plus the link ID, and the
            // instance limit of 1 lets only one parent connect.
            _pipe = new NamedPipeServerStream("LuminousPlanner.Agent." + linkId, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The period is infinite, so this fires once, on a thread-pool thread, even while a
            // client is connected but idle; with a 2 s timeout, a command arriving at 1 s moves
            // the firing to about 3 s.
            _timer = new Timer(_ => CommandWaitTimeout?.Invoke(this, EventArgs.Empty), null, timeout, Timeout.InfiniteTimeSpan);

            // 受信スレッドがゲートウェイを保持する
            new Thread(Receive) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 結果を返す
        /// </summary>
        /// <param name="command">コマンド</param>
        /// <param name="requestId">リクエストID</param>
        /// <param name="result">処理結果</param>
        public void SendResult(string command, Guid requestId, string result)
        {
            // The reply echoes the command and request ID so the parent can match it to its
            // request.
            var message = new JObject()
            {
                { "command", command },
                { "request", requestId.ToString() },
                { "result", result },
            };
            _writer.WriteLine(message.ToString(Formatting.None));
        }

        /// <summary>
        /// 親プロセスの接続を待ち、切断されるまでコマンドを受信する
        /// </summary>
        private void Receive()
        {
            try
            {
                _pipe.WaitForConnection();
                // UTF8Encoding(false) writes no byte-order mark, which would otherwise prefix the
                // first reply line.
                _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
                var reader = new StreamReader(_pipe, Encoding.UTF8);
                string line;
                // ReadLine returns null once the parent closes its end, which ends the loop and
                // the thread.
                while ((line = reader.ReadLine()) != null)
                {
                    // コマンドを受信したらタイムアウトを数え直す
                    _timer.Change(_timeout, Timeout.InfiniteTimeSpan);
                    // This inner try keeps a malformed line or a throwing handler from ending the
                    // loop: the error is logged and the next line is read.
                    try
                    {
                        var message = JObject.Parse(line);
                        // A line with any other command, or none, only restarts the timer.
                        if ((string)message["command"] == AgentHub.COMMAND_HTML2BITMAP)
                        {
                            // A line without "parameter" throws here, and the inner catch logs it.
                            Html2BitmapRequested?.Invoke(this, message["parameter"].ToObject<Dictionary<string, string>>());
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger().Error("コマンドの処理に失敗しました。", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reaching this ends receiving for good, and no event reports it.
                Logger.GetLogger().Error("親プロセスとの連携に失敗しました。", ex);
            }
        }
    }
}
