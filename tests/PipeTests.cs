/*
 * Talks to the service over its named-pipe protocol through PipeClient. It checks the pipe names
 * the main pipe hands out, the replies to several API numbers and to an unknown one. It also
 * checks that the callback pipe carries a tree only while the client is registered.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    [Collection("service")]
    public class PipeTests
    {
        private readonly RunningService m_oService;

        public PipeTests(RunningService service) { m_oService = service; }

        [Fact]
        public async Task APipeClientIsAnsweredAndToldOfTheTree()
        {
            using (var pipe = new PipeClient())
            {
                Assert.StartsWith("\\\\.\\Pipe\\IntelEvdevanCallbackPipe_1_", pipe.CallbackName);
                Assert.StartsWith("\\\\.\\Pipe\\IntelEvdevanCommandPipe_1_", pipe.CommandName);

                var status = pipe.Call(3, new byte[0]);
                Assert.Equal(0, status.DataType);
                Assert.Equal(1, status.MsgType);
                // Replies carry message type 1 and data type 0, and the status tree comes as text
                // made of key:value lines.
                Assert.StartsWith("Childs:1\n", status.Text);
                Assert.Contains("PortChain:1-2-1\nMcu:1\nPin:11\nPhysicalPath:1-2-1\n", status.Text);

                // The body is two big-endian integers placed back to back.
                Assert.Equal("1", pipe.Call(6, Concat(PipeClient.Int(9), PipeClient.Int(1))).Text);
                Assert.Equal("File Name Error.", pipe.Call(7, "").Text);
                Assert.Equal("0", pipe.Call(17, Path.Combine(m_oService.Folder, "pipe-export.xml")).Text);
                Assert.Equal("COM1", pipe.Call(13, "").Text);
                Assert.Equal("5", pipe.Call(14, PipeClient.Int(0)).Text);

                var unknown = pipe.Call(99, "");
                // An unknown API number is still answered, with data type 1 and a message.
                Assert.Equal(1, unknown.DataType);
                Assert.Equal("Unsupported API.", unknown.Text);

                Assert.Equal("0", pipe.Call(4, "").Text);
                var callback = pipe.ReadCallback();
                // Callbacks carry message type 2 and API number 12.
                Assert.Equal(2, callback.MsgType);
                Assert.Equal(PipeClient.UsbStatusChangeCallback, callback.Api);
                Assert.Contains("PortChain:1-4\n", callback.Text);

                Assert.Equal("0", pipe.Call(5, "").Text);
                // A device change after unregistering sends nothing.
                var next = Task.Run(() => pipe.ReadCallback());
                Assert.Equal("0", pipe.Call(1, PipeClient.Int(1)).Text);
                // WhenAny returns the delay task when no callback comes within 5 seconds.
                Assert.NotSame(next, await Task.WhenAny(next, Task.Delay(5000)));
            }
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }
    }
}
