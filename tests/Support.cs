/*
 * Shared plumbing for the tests: finding the repository, starting the service with start.sh in a
 * temporary folder and stopping it, and connecting duplex WCF clients to its TCP endpoint. It also
 * queues the trees those clients are sent and speaks the named-pipe protocol. Test classes in the
 * service collection share one RunningService, created before their first test and disposed after
 * their last. The assembly attribute runs all tests one at a time, since they share that process,
 * its fixed port and its pipe names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using WcfService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Client copies of the service's internal WCF contract.</summary>
    [ServiceContract(Name = "IServiceCall", Namespace = "http://tempuri.org/", SessionMode = SessionMode.Required, CallbackContract = typeof(IServiceCallback))]
    [ServiceKnownType(typeof(UsbStatus))]
    public interface IServiceCall
    {
        /// <summary>
        /// The contract name and namespace in the attributes form each operation's action, so they
        /// must agree with the service's contract for calls to reach it.
        /// </summary>
        [OperationContract] int UsbSoftReset(int devicesID);
        [OperationContract] int UsbSoftResetByPortChain(string portChain);
        [OperationContract] int UsbHardReset(int devicesID);
        [OperationContract] int UsbHardResetByPortChain(string portChain);
        [OperationContract] List<UsbStatus> GetUsbStatus();
        [OperationContract] int UsbRegisterListener();
        [OperationContract] int UsbUnregisterListener();
        [OperationContract] int SetLedStatus(int ledID, int status);
        [OperationContract] string ValidateConfiguration(string configFilePath);
        [OperationContract] int ExportConfiguration(string configFilePath);
        [OperationContract] int BoardConfiguration(string configFilePath);
        [OperationContract] string GetAmtConnectPort();
        [OperationContract] int GetAmtTransferStatus(int duration);
        [OperationContract] int KeepAlive();
    }

    [ServiceContract(Name = "IServiceCallback", Namespace = "http://tempuri.org/")]
    [ServiceKnownType(typeof(UsbStatus))]
    public interface IServiceCallback
    {
        /// <summary>
        /// One way, so the service does not wait for the client to handle the tree.
        /// </summary>
        [OperationContract(IsOneWay = true)] void OnChange(List<UsbStatus> usbTree);
    }

    /// <summary>
    /// Collects the trees a WCF listener is sent, on WCF's own threads: a test thread that waits
    /// must not be the one that has to take the callback.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Listener : IServiceCallback
    {
        /// <summary>
        /// WCF threads fill this queue and test threads drain it, and the queue does its own
        /// locking.
        /// </summary>
        public readonly BlockingQueue<List<UsbStatus>> Trees = new BlockingQueue<List<UsbStatus>>();
        public void OnChange(List<UsbStatus> usbTree) { Trees.Add(usbTree); }
    }

    public class BlockingQueue<T>
    {
        private readonly Queue<T> m_oItems = new Queue<T>();

        public void Add(T item)
        {
            // PulseAll wakes every waiting Take, and each one then checks the queue again.
            lock (m_oItems) { m_oItems.Enqueue(item); Monitor.PulseAll(m_oItems); }
        }

        /// <summary>The next item that matches, skipping others, or default after the timeout.</summary>
        public T Take(Func<T, bool> match, int timeoutMs)
        {
            // The deadline is fixed once, so wake-ups don't extend the wait. Items that don't
            // match are dequeued and dropped, and a later Take never sees them. Monitor.Wait
            // releases the lock while it waits, which lets Add run. On timeout the result is
            // default(T), which is null for trees.
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (m_oItems)
            {
                while (true)
                {
                    while (m_oItems.Count > 0)
                    {
                        var item = m_oItems.Dequeue();
                        if (match(item)) { return item; }
                    }
                    var left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero) { return default(T); }
                    Monitor.Wait(m_oItems, left);
                }
            }
        }
    }

    public static class Repo
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until one holds start.sh. The trailing slash
            // is trimmed first, because GetDirectoryName of a path that ends in a slash returns
            // that same folder.
            while (!File.Exists(Path.Combine(dir, "start.sh"))) { dir = Path.GetDirectoryName(dir.TrimEnd('/')); }
            return dir;
        }

        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "evdevan-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Run(string file, string args)
        {
            // Waits for the process to end without checking its exit code.
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) { p.WaitForExit(); }
        }
    }

    /// <summary>
    /// The service as the README's start command runs it, in a folder of its own; stopped by its
    /// process id with SIGTERM.
    /// </summary>
    public class RunningService : IDisposable
    {
        public const string Address = "net.tcp://localhost:8750/EvdevanService";
        /// <summary>
        /// This folder is start.sh's argument, and the tests find debug.log, devices.txt, COM1.term
        /// and the eventlog folder in it.
        /// </summary>
        public readonly string Folder = Repo.NewFolder();
        private readonly Process m_oProcess;
        /// <summary>
        /// Holds the service's output and error lines in arrival order, under a lock, because both
        /// streams are read on other threads.
        /// </summary>
        private readonly StringBuilder m_oOutput = new StringBuilder();

        public RunningService()
        {
            var psi = new ProcessStartInfo("bash", "\"" + Path.Combine(Repo.Root, "start.sh") + "\" \"" + Folder + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
            };
            m_oProcess = Process.Start(psi);
            // A null Data marks the end of a stream and is skipped.
            DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) { lock (m_oOutput) { m_oOutput.AppendLine(e.Data); } } };
            m_oProcess.OutputDataReceived += collect;
            m_oProcess.ErrorDataReceived += collect;
            m_oProcess.BeginOutputReadLine();
            m_oProcess.BeginErrorReadLine();
            // Startup counts as done once debug.log holds OnStart's leave line, within 90 seconds.
            if (!WaitFor(() => File.Exists(DebugLog) && File.ReadAllText(DebugLog).Contains("ServiceMain.OnStart leave"), 90000))
            {
                // A fixture that fails here is not disposed: the service is stopped now.
                Dispose();
                Assert.True(false, "the service did not start: " + Output);
            }
            // Mono's WCF is not safe to set up from two threads at once (configuration files,
            // binary encoding): one call here sets it up in both processes before the tests.
            var client = Connect();
            Assert.Equal(0, client.KeepAlive());
            ((IClientChannel)client).Abort();
        }

        public string DebugLog { get { return Path.Combine(Folder, "debug.log"); } }

        public string Output { get { lock (m_oOutput) { return m_oOutput.ToString(); } } }

        public int OutputLength { get { lock (m_oOutput) { return m_oOutput.Length; } } }

        /// <summary>The output written after the given length.</summary>
        public string OutputSince(int length) { lock (m_oOutput) { return m_oOutput.ToString(length, m_oOutput.Length - length); } }

        /// <summary>
        /// Polls every 100 ms. The condition is checked before the deadline, so it runs at least
        /// once, and a condition that already holds returns true without sleeping.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end) { return false; }
                Thread.Sleep(100);
            }
            return true;
        }

        public IServiceCall Connect(IServiceCallback callback = null)
        {
            // Mono's server now and then never answers a new connection's preamble, and Mono's
            // client then waits with no end: such a connection is given up and made again.
            for (int attempt = 1; ; attempt++)
            {
                // The duplex factory needs a callback object, so a new Listener is used when none
                // is given. Open runs on a pool thread so it can be timed. After 15 seconds the
                // channel is aborted and built again, and on the third attempt Wait has no limit.
                // An Open that fails makes Wait throw, which leaves the loop.
                var factory = new DuplexChannelFactory<IServiceCall>(new InstanceContext(callback ?? new Listener()),
                    new NetTcpBinding(SecurityMode.None), Address);
                var channel = factory.CreateChannel();
                var open = System.Threading.Tasks.Task.Run(() => ((IClientChannel)channel).Open());
                if (open.Wait(15000) || attempt == 3)
                {
                    open.Wait();
                    return channel;
                }
                ((IClientChannel)channel).Abort();
            }
        }

        public void Dispose()
        {
            // Sends SIGTERM first, and if the process has not exited within 60 seconds it is
            // killed.
            Repo.Run("kill", "-TERM " + m_oProcess.Id);
            if (!m_oProcess.WaitForExit(60000)) { Repo.Run("kill", "-KILL " + m_oProcess.Id); }
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<RunningService> { }

    /// <summary>A client of NamedPipeAgent's binary protocol.</summary>
    public class PipeClient : IDisposable
    {
        public const int UsbStatusChangeCallback = 12;
        private readonly NamedPipeClientStream m_oCommand;
        private readonly NamedPipeClientStream m_oCallback;
        /// <summary>
        /// Numbers the commands sent; the first Call sends 1.
        /// </summary>
        private int m_iIndex = 0;

        public PipeClient()
        {
            string[] names;
            // The main pipe is used once. Four bytes are written, and a single read of up to 1024
            // bytes must return both names separated by newlines, the callback pipe's name first.
            using (var main = new NamedPipeClientStream(".", "IntelEvdevanMainPipe_1", PipeDirection.InOut))
            {
                main.Connect(10000);
                main.Write(new byte[] { 0xAA, 0xAA, 0, 0 }, 0, 4);
                var buf = new byte[1024];
                names = Encoding.Default.GetString(buf, 0, main.Read(buf, 0, buf.Length)).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            CallbackName = names[0];
            CommandName = names[1];
            // The names carry the \\.\Pipe\ prefix, which NamedPipeClientStream adds by itself, so
            // the prefix is cut off here.
            m_oCallback = new NamedPipeClientStream(".", CallbackName.Replace("\\\\.\\Pipe\\", ""), PipeDirection.In);
            m_oCallback.Connect(10000);
            m_oCommand = new NamedPipeClientStream(".", CommandName.Replace("\\\\.\\Pipe\\", ""), PipeDirection.InOut);
            m_oCommand.Connect(10000);
        }

        public string CallbackName { get; }
        public string CommandName { get; }

        public static byte[] Int(int value)
        {
            // Big-endian order, so Int(300) gives 0, 0, 1, 0x2C.
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public class Message
        {
            public int MsgType, DataType, Api;
            public string Text;
        }

        /// <summary>Sends one command and reads its reply.</summary>
        public Message Call(int api, byte[] body)
        {
            // The 16-byte header holds 0xAA in bytes 0 and 1, 1 in byte 2 and zero in byte 3. The
            // command index, the API number and the body length follow as big-endian four-byte
            // integers at offsets 4, 8 and 12.
            var msg = new byte[16 + body.Length];
            msg[0] = msg[1] = 0xAA;
            msg[2] = 1;
            Array.Copy(Int(++m_iIndex), 0, msg, 4, 4);
            Array.Copy(Int(api), 0, msg, 8, 4);
            Array.Copy(Int(body.Length), 0, msg, 12, 4);
            Array.Copy(body, 0, msg, 16, body.Length);
            m_oCommand.Write(msg, 0, msg.Length);
            return Read(m_oCommand);
        }

        public Message Call(int api, string body) { return Call(api, Encoding.UTF8.GetBytes(body)); }

        public Message ReadCallback() { return Read(m_oCallback); }

        private static Message Read(Stream s)
        {
            var head = ReadExactly(s, 16);
            // Reads back the header layout that Call writes: byte 2 is the message type, byte 3
            // the data type and bytes 8 to 11 the API number. Text leaves out the body's last four
            // bytes and is empty when the body is shorter than that.
            int len = (head[12] << 24) | (head[13] << 16) | (head[14] << 8) | head[15];
            var body = ReadExactly(s, len);
            return new Message
            {
                MsgType = head[2], DataType = head[3], Api = (head[8] << 24) | (head[9] << 16) | (head[10] << 8) | head[11],
                Text = Encoding.UTF8.GetString(body, 0, Math.Max(0, len - 4))
            };
        }

        private static byte[] ReadExactly(Stream s, int count)
        {
            var buf = new byte[count];
            for (int got = 0, n; got < count; got += n)
            {
                // A pipe Read can return fewer bytes than asked, so this loops. A Read of 0 means
                // the other end has closed, and EndOfStreamException ends the message.
                if ((n = s.Read(buf, got, count - got)) <= 0) { throw new EndOfStreamException(); }
            }
            return buf;
        }

        public void Dispose()
        {
            m_oCommand.Dispose();
            m_oCallback.Dispose();
        }
    }
}
