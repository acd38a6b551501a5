/*
 * Types at the serial console through the COM1.term file in the service folder, as a person would,
 * and checks each reply. The test first waits until the console's worker is running. A background
 * thread then reads all terminal output into a shared buffer. For each typed line the test looks
 * only at the output after the point where typing began. At the end it looks in the event log
 * folder for a record of the last command.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    [Collection("service")]
    public class ConsoleTests
    {
        private readonly RunningService m_oService;

        public ConsoleTests(RunningService service) { m_oService = service; }

        [Fact]
        public void APersonAtTheAmtConsoleRunsCommands()
        {
            // Keys typed before the console's worker has opened its port are lost.
            Assert.True(RunningService.WaitFor(() =>
            {
                var log = File.ReadAllText(m_oService.DebugLog);
                // The worker is running when its log has more enter lines than leave lines, so a
                // worker that entered and left once gives 1 and 1 and the wait goes on.
                return Count(log, "AmtSolAgent.WorkThreadFunction enter") > Count(log, "AmtSolAgent.WorkThreadFunction leave");
            }, 20000));
            var output = new StringBuilder();
            using (var term = new FileStream(Path.Combine(m_oService.Folder, "COM1.term"), FileMode.Open, FileAccess.ReadWrite))
            {
                // The reader appends under the same lock the typing code takes, and any exception
                // just ends the thread. It is a background thread, so it does not keep the process
                // alive.
                new Thread(() =>
                {
                    var buf = new byte[4096];
                    try
                    {
                        for (int n; (n = term.Read(buf, 0, buf.Length)) > 0;)
                        {
                            lock (output) { output.Append(Encoding.UTF8.GetString(buf, 0, n)); }
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();

                // Takes the output length before writing, then waits up to 10 seconds until the
                // output after that mark holds the expected text and ends with the prompt and
                // ESC[6n, the ANSI cursor-position request. Each reply is therefore complete
                // before the next line is typed.
                Func<string, string, string> type = (keys, expected) =>
                {
                    int mark;
                    lock (output) { mark = output.Length; }
                    var bytes = Encoding.UTF8.GetBytes(keys);
                    term.Write(bytes, 0, bytes.Length);
                    term.Flush();
                    string answer = null;
                    Assert.True(RunningService.WaitFor(() =>
                    {
                        lock (output) { answer = output.ToString(mark, output.Length - mark); }
                        return answer.Contains(expected) && answer.EndsWith("> \u001b[6n");
                    }, 10000), "typed " + keys + ", got: " + answer);
                    return answer;
                };

                type("help\r", "evdevanSetLedStatus id status[0:Off, 1:On, 2:Flash]\r\n");
                type("evdevanGetAmtConnectPort\r", "\r\nCOM1\r\n");
                type("evdevanSetLedStatus 1 2\r", "\r\n0\r\n");
                // Backspace, then the cursor moved left and back, before Enter.
                type("evdevanGetAmtConnectPorx\u007ft\u001b[D\u001b[C\r", "\r\nCOM1\r\n");
                type("evdevanGetUSBStatus\r", "PortChain[1-2-1] DeviceConnected USB Mass Storage Device");
                type("evdevanGetAmtTransferStatus 60\r", "\r\n6\r\n");
                type("frobnicate\r", "Unsupported Command.");
            }
            Assert.True(RunningService.WaitFor(() => Directory.GetFiles(Path.Combine(m_oService.Folder, "eventlog"), "*", SearchOption.AllDirectories)
                .Any(f => File.ReadAllText(f).Contains("Command: frobnicate\r\nResult: Unsupported Command.")), 5000));
        }

        private static int Count(string text, string part)
        {
            // Counts occurrences by how much the text shrinks when they are removed: for "abab"
            // and "ab" this is (4 - 0) / 2 = 2. An empty part would divide by zero.
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }
    }
}
