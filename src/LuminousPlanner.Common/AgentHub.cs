using System;

namespace Lorvolin.LuminousPlanner.Common
{
    /// <summary>
    /// エージェントと親プロセスの連携
    /// </summary>
    public static class AgentHub
    {
        /// <summary>
        /// HTML2Bitmapコマンド
        /// </summary>
        public const string COMMAND_HTML2BITMAP = "Html2Bitmap";
        /// <summary>
        /// コマンド結果 : 成功
        /// </summary>
        public const string COMMAND_RESULT_SUCCESS = "Success";
        /// <summary>
        /// コマンド結果 : 失敗
        /// </summary>
        public const string COMMAND_RESULT_FAILED = "Failed";

        /// <summary>
        /// エージェント側の応答ゲートウェイを作成し、親プロセスからの接続待ちを開始します。
        /// </summary>
        /// <param name="linkId">連携用ID</param>
        /// <param name="timeout">コマンド待ちのタイムアウト</param>
        public static AgentResponseGateway CreateResponseGateway(Guid linkId, TimeSpan timeout)
        {
            // The command-wait timeout starts counting here, before any parent connects, and the
            // gateway's receive thread starts here too.
            return new AgentResponseGateway(linkId, timeout);
        }
    }
}
