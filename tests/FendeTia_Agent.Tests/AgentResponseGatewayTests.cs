/*
 * Exercises AgentResponseGateway end to end over a real named pipe. Each test creates a gateway
 * for a fresh link ID, connects a client as the parent would, writes JSON command lines and reads
 * reply lines under a time limit. The tests check that an Html2Bitmap command reaches the handler
 * with its parameters and is answered with one compact JSON line, that a throwing handler does not
 * stop the next command, and that the idle timeout fires without commands and restarts when one
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

using Lorvolin.LuminousPlanner.Common;
using Xunit;

namespace Lorvolin.LuminousPlanner.Agent.Tests
{
    public class AgentResponseGatewayTests
    {
        /// <summary>
        /// 親プロセスとしてゲートウェイのパイプに接続
        /// </summary>
        private static (NamedPipeClientStream Pipe, StreamWriter Writer, StreamReader Reader) ConnectAsParent(Guid linkId)
        {
            var pipe = new NamedPipeClientStream(".", "LuminousPlanner.Agent." + linkId, PipeDirection.InOut);
            pipe.Connect(5000);
            // StreamWriter(Stream) defaults to UTF-8 without a byte-order mark, the same as the
            // gateway's writer.
            return (pipe, new StreamWriter(pipe) { AutoFlush = true }, new StreamReader(pipe));
        }

        /// <summary>
        /// ゲートウェイからの1行を待つ(来なければ失敗)
        /// </summary>
        private static string ReadAnswer(StreamReader reader)
        {
            // Waiting on ReadLineAsync for a bounded time turns a missing reply into a failed
            // assertion after 10 s instead of a hung test.
            var line = reader.ReadLineAsync();
            Assert.True(line.Wait(10000), "no answer from the gateway");
            return line.Result;
        }

        private static string Html2BitmapLine(Guid request)
        {
            // In this raw string {{{request}}} interpolates the GUID while single braces stay
            // literal JSON, and the doubled backslash is a JSON escape that decodes to
            // C:\page.png.
            return $$$"""{"command":"Html2Bitmap","parameter":{"request":"{{{request}}}","inputPath":"file:///C:/page.html","outputPath":"C:\\page.png"}}""";
        }

        [Fact]
        public void Html2BitmapCommandIsRaisedAndAnswered()
        {
            var linkId = Guid.NewGuid();
            var gateway = AgentHub.CreateResponseGateway(linkId, TimeSpan.FromSeconds(30));
            IReadOnlyDictionary<string, string> received = null;
            gateway.Html2BitmapRequested += (sender, parameter) =>
            {
                received = parameter;
                // The handler runs on the receive thread after the writer exists, so SendResult
                // can answer from here.
                gateway.SendResult(AgentHub.COMMAND_HTML2BITMAP, Guid.Parse(parameter["request"]), AgentHub.COMMAND_RESULT_SUCCESS);
            };

            var parent = ConnectAsParent(linkId);
            var request = Guid.NewGuid();
            parent.Writer.WriteLine(Html2BitmapLine(request));

            // An exact match checks the compact formatting and the property order command,
            // request, result.
            Assert.Equal($$$"""{"command":"Html2Bitmap","request":"{{{request}}}","result":"Success"}""", ReadAnswer(parent.Reader));
            Assert.Equal(request.ToString(), received["request"]);
            Assert.Equal("file:///C:/page.html", received["inputPath"]);
            Assert.Equal(@"C:\page.png", received["outputPath"]);
            // Closing the client makes the gateway's ReadLine return null and its receive loop
            // end.
            parent.Pipe.Dispose();
        }

        [Fact]
        public void HandlerExceptionDoesNotStopTheNextCommand()
        {
            var linkId = Guid.NewGuid();
            var gateway = AgentHub.CreateResponseGateway(linkId, TimeSpan.FromSeconds(30));
            var failing = Guid.NewGuid();
            gateway.Html2BitmapRequested += (sender, parameter) =>
            {
                // Html2BitmapCommandHandler と同じく、失敗を返してから例外を投げる
                var request = Guid.Parse(parameter["request"]);
                // The failing request still gets a Failed reply before the throw, so each of the
                // two lines gets an answer.
                gateway.SendResult(AgentHub.COMMAND_HTML2BITMAP, request, request == failing ? AgentHub.COMMAND_RESULT_FAILED : AgentHub.COMMAND_RESULT_SUCCESS);
                if (request == failing)
                {
                    throw new InvalidOperationException("handler failed");
                }
            };

            var parent = ConnectAsParent(linkId);
            var next = Guid.NewGuid();
            parent.Writer.WriteLine(Html2BitmapLine(failing));
            // Both lines are written before any reply is read, and the gateway handles them in
            // order on its single receive thread.
            parent.Writer.WriteLine(Html2BitmapLine(next));

            Assert.EndsWith("\"result\":\"Failed\"}", ReadAnswer(parent.Reader));
            Assert.Equal($$$"""{"command":"Html2Bitmap","request":"{{{next}}}","result":"Success"}""", ReadAnswer(parent.Reader));
            parent.Pipe.Dispose();
        }

        [Fact]
        public void CommandWaitTimeoutFiresWithoutCommandAndIsPutOffByOne()
        {
            // コマンドが来なければ発火する
            var idle = AgentHub.CreateResponseGateway(Guid.NewGuid(), TimeSpan.FromMilliseconds(200));
            var idleFired = new ManualResetEventSlim();
            idle.CommandWaitTimeout += (sender, _) => idleFired.Set();
            Assert.True(idleFired.Wait(5000));

            // コマンドを受信すると、そこからタイムアウトを数え直す
            var linkId = Guid.NewGuid();
            var watch = Stopwatch.StartNew();
            var gateway = AgentHub.CreateResponseGateway(linkId, TimeSpan.FromSeconds(2));
            var firedAt = TimeSpan.Zero;
            var fired = new ManualResetEventSlim();
            gateway.CommandWaitTimeout += (sender, _) =>
            {
                firedAt = watch.Elapsed;
                fired.Set();
            };
            var parent = ConnectAsParent(linkId);
            // Timeline: the 2 s timer starts near 0 s and the command goes out near 1 s, which
            // restarts it, so it should fire near 3 s.
            Thread.Sleep(1000);
            var sentAt = watch.Elapsed;
            parent.Writer.WriteLine(Html2BitmapLine(Guid.NewGuid()));

            Assert.True(fired.Wait(10000));
            // The 0.1 s slack still fails a timer that was not restarted, since that would fire
            // near 2 s, about 1 s after the send.
            Assert.True(firedAt >= sentAt + TimeSpan.FromSeconds(1.9), $"fired at {firedAt}, command sent at {sentAt}");
            parent.Pipe.Dispose();
        }
    }
}
