// LuminousPlanner 本体のスタンドイン(代用品)です。本体はこのリポジトリにありません。
// 親プロセスの役だけを行います : エージェントを起動し、HTMLファイルごとにHtml2Bitmapコマンドを送って結果を表示します。
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

using Lorvolin.LuminousPlanner.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorvolin.LuminousPlanner
{
    class Program
    {
        /// <summary>
        /// LuminousPlanner.exe &lt;FendeTia_Agent.exeのパス&gt; &lt;page.html&gt; [&lt;page2.html&gt; ...]
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("LuminousPlanner.exe <path of FendeTia_Agent.exe> <page.html> [<page2.html> ...]");
                return 1;
            }

            // 自身のプロセスIDと新しい連携用IDでエージェントを起動
            var linkId = Guid.NewGuid();
            Process.Start(args[0], string.Format("{0} {1}", Process.GetCurrentProcess().Id, linkId));

            using (var pipe = new NamedPipeClientStream(".", "LuminousPlanner.Agent." + linkId, PipeDirection.InOut))
            {
                pipe.Connect(30000);
                var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                var reader = new StreamReader(pipe, Encoding.UTF8);
                for (int i = 1; i < args.Length; i++)
                {
                    // WebView2はURIで開くので file:/// URIを渡し、出力は同じパスの .png
                    var htmlPath = Path.GetFullPath(args[i]);
                    var parameter = new JObject()
                    {
                        { "request", Guid.NewGuid().ToString() },
                        { "inputPath", new Uri(htmlPath).AbsoluteUri },
                        { "outputPath", Path.ChangeExtension(htmlPath, ".png") },
                    };
                    var command = new JObject()
                    {
                        { "command", AgentHub.COMMAND_HTML2BITMAP },
                        { "parameter", parameter },
                    };
                    writer.WriteLine(command.ToString(Formatting.None));
                    Console.WriteLine(reader.ReadLine());
                }
            }

            return 0;
        }
    }
}
