/*
 * Handles an Html2Bitmap request from the parent. It reads the request GUID and the input and
 * output paths from the parameter dictionary. It then renders the HTML file to image bytes on the
 * UI thread through the shared HTML capture and re-encodes those bytes as PNG at the output path.
 * In every case, including exceptions, it answers the gateway with the request ID and a success or
 * failure result.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Lorvolin.LuminousPlanner.Agent.Utilities;
using Lorvolin.LuminousPlanner.Common;

namespace Lorvolin.LuminousPlanner.Agent.Commands
{
    /// <summary>
    /// Html2Bitmapコマンド用ハンドラ
    /// </summary>
    class Html2BitmapCommandHandler
    {
        public static void OnRequested(AgentResponseGateway gateway, IReadOnlyDictionary<string, string> parameter)
        {
            var requestId = Guid.Empty;
            // Defaults to failure, so invalid parameters or an exception still report a failed
            // result.
            var resultType = AgentHub.COMMAND_RESULT_FAILED;
            try
            {
                // 引数
                string request = parameter["request"];
                string inputPath = parameter["inputPath"];
                string outputPath = parameter["outputPath"];


                // If request is not a GUID, TryParse leaves requestId empty. If only a path is
                // null or empty, the parsed ID is kept. In both cases Execute is skipped and the
                // failed result is sent.
                if (Guid.TryParse(request, out requestId) && !string.IsNullOrEmpty(inputPath) && !string.IsNullOrEmpty(outputPath))
                {
                    // コマンド実行
                    resultType = Execute(inputPath, outputPath);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error("Html2BitmapCommandで予期せぬエラーが発生しました。", ex);
                throw;
            }
            finally
            {
                // 結果を返す
                gateway.SendResult(AgentHub.COMMAND_HTML2BITMAP, requestId, resultType);
            }
        }

        /// <summary>
        /// コマンド実行
        /// </summary>
        /// <param name="inputPath">入力パス(HTMLパス)</param>
        /// <param name="outputpath">出力パス(PNGパス)</param>
        /// <returns>処理結果</returns>
        private static string Execute(string inputPath, string outputpath)
        {
            var result = AgentHub.COMMAND_RESULT_FAILED;
            // UIスレッドで実行
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var output = HtmlCapture.Instance.Capture(inputPath);
                    // A null capture leaves the result failed and writes no file.
                    if (output != null)
                    {
                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(BitmapImageFromByteArray(output)));
                        // FileMode.Create replaces any existing file at the output path.
                        using (var fs = new FileStream(outputpath, FileMode.Create))
                        {
                            encoder.Save(fs);
                        }
                        result = AgentHub.COMMAND_RESULT_SUCCESS;
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetLogger().Error("Html2BitmapCommandの実行に失敗しました。", ex);
                }
            });

            return result;
        }

        /// <summary>
        /// Byte配列からBitmapImageを生成
        /// メモリ上にロードするだけでファイルロックはしない
        /// </summary>
        /// <param name="bytes">Byte配列</param>
        private static System.Windows.Media.Imaging.BitmapImage BitmapImageFromByteArray(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }

            var image = new System.Windows.Media.Imaging.BitmapImage();
            using (var stream = new WrappedStream(new System.IO.MemoryStream(bytes)))
            {
                image.BeginInit();
                // NOTE Load
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the bitmap read-only and usable from other threads.
                image.Freeze();
            }

            return image;
        }
    }
}
