/*
 * Runs a local named-pipe server through which client processes issue USB and configuration
 * commands and receive status-change notifications. A client first connects to the single main
 * pipe and sends at least four bytes. It gets back two newline-terminated Win32 pipe paths,
 * callback first, then command, both unique to a newly assigned client index. The agent then
 * creates both per-client pipe servers, records a ClientControl in the shared static dictionary,
 * and restarts a three-second timer that drops clients whose command pipe never connected. Init
 * must create the main pipe before Open is called, and Open re-arms itself after each handshake
 * until Uninit raises the stop flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Pipes;
using System.Threading;
using System.Runtime.InteropServices;
using System.Management;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Timers;
using Evdevan.Utils;
using WcfService;
using Res;

namespace EvdevanService
{
    public class NamedPipeAgent
    {
        /// <summary>
        /// Per-client state. ClientIndex decides both pipe names. The *PipeStream properties hold
        /// the server objects created in MainThreadFunction, and the *Stream properties are set to
        /// those same objects once each side connects. Connected becomes true only when the command
        /// pipe connects, and nothing here sets it back, so the timeout handler removes only
        /// clients that never reached that point.
        /// </summary>
        public class ClientControl
        {
            private static readonly String TAG = "NamedPipeAgent.ClientControl";
            public int      ClientIndex { get; set; } = -1;
            public bool     Connected { get; set; } = false;
            public string   CommandPipeName { get; set; } = "";
            public string   Win32CommandPipeName { get; set; } = "";
            public NamedPipeServerStream    CommandPipeStream { get; set; } = null;
            public NamedPipeServerStream    CommandStream { get; set; } = null;
            public string   CallbackPipeName { get; set; } = "";
            public string   Win32CallbackPipeName { get; set; } = "";
            public NamedPipeServerStream    CallbackPipeStream { get; set; } = null;
            public NamedPipeServerStream    CallbackStream { get; set; } = null;
            /// <summary>
            /// Set and cleared by the register and unregister commands, and read by IsNeedCallback
            /// and DoDeviceEvent to decide who receives status messages.
            /// </summary>
            public Boolean  CallbackFlag { get; set; } = false;
            /// <summary>
            /// Sequence number stamped into each callback message for this client.
            /// UsbStatusCallback increments it before use, so the first message carries 2.
            /// </summary>
            public int      CallbackIndex { get; set; } = 1;

            /// <summary>
            /// CommandStream and CommandPipeStream end up as the same object once the command side
            /// connects, and likewise for the callback pair. The second teardown of each pair
            /// therefore works on an already disposed stream. Each Disconnect, Close and Dispose
            /// sits in its own try, so one exception, such as Disconnect on a pipe that never
            /// connected, does not skip the remaining steps.
            /// </summary>
            public void Close()
            {
                if (Logger.DBG)
                {
                    Logger.Dbg(TAG, "Close enter|");
                }
                if (CommandStream != null)
                {
                    try
                    {
                        CommandStream.Disconnect();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        CommandStream.Close();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        CommandStream.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                // Cleared whether or not teardown threw, so a later Close call or the null check
                // in UsbStatusCallback sees no stream.
                CommandStream = null;
                if (CommandPipeStream != null)
                {
                    try
                    {
                        CommandPipeStream.Disconnect();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        CommandPipeStream.Close();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        CommandPipeStream.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                CommandPipeStream = null;

                if (CallbackStream != null)
                {
                    try
                    {
                        CallbackStream.Disconnect();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        CallbackStream.Close();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        CallbackStream.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                CallbackStream = null;
                if (CallbackPipeStream != null)
                {
                    try
                    {
                        CallbackPipeStream.Disconnect();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        CallbackPipeStream.Close();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        CallbackPipeStream.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                CallbackPipeStream = null;
                if (Logger.DBG)
                {
                    Logger.Dbg(TAG, "Close leave|");
                }
            }
        }
        private static readonly String TAG = "NamedPipeAgent";
        private static NamedPipeAgent m_oInstance = null;
        /// <summary>
        /// Creates the instance on the first call and returns that same object afterwards. The
        /// constructor is what attaches the timeout handler to the timer.
        /// </summary>
        public static NamedPipeAgent GetInstance()
        {
            if (m_oInstance == null)
            {
                m_oInstance = new NamedPipeAgent();
            }
            return m_oInstance;
        }

        /// <summary>
        /// Header layout, 16 bytes. Bytes 0 and 1 hold the magic value. Byte 2 is the message type:
        /// this code writes 1 for replies and 2 for callbacks. Byte 3 is the data type: 0 for a
        /// normal result, 1 for error text. Bytes 4-7 hold the index, 8-11 the API code, and 12-15
        /// the length, each a big-endian 32-bit value handled by GetUInt/SetUInt.
        /// </summary>
        private static readonly int     MESSAGE_HEAD_SIZE = 16;
        private static readonly int     MESSAGE_LOC_MAGIC0 = 0;
        private static readonly int     MESSAGE_LOC_MAGIC1 = 1;
        private static readonly int     MESSAGE_LOC_MSGTYPE = 2;
        private static readonly int     MESSAGE_LOC_DATTYPE = 3;
        private static readonly int     MESSAGE_LOC_CMDIDX = 4;
        private static readonly int     MESSAGE_LOC_CMDAPI = 8;
        private static readonly int     MESSAGE_LOC_CMDLEN = 12;

        private static readonly byte    MagicNumber = 0xAA;
        /// <summary>
        /// Request codes matched in DoCommand. Code 12 is only written into outgoing callback
        /// messages; a request carrying it falls through to the unsupported-command exception.
        /// </summary>
        private static readonly int     API_UsbSoftReset = 1;
        private static readonly int     API_UsbHardReset = 2;
        private static readonly int     API_GetUsbStatus = 3;
        private static readonly int     API_UsbRegisterListener = 4;
        private static readonly int     API_UsbUnregisterListener = 5;
        private static readonly int     API_SetLedStatus = 6;
        private static readonly int     API_ValidateConfiguration = 7;
        private static readonly int     API_BoardConfiguration = 8;
        private static readonly int     API_UsbStatusChangeCallback = 12;
        private static readonly int     API_GetAmtConnectPort = 13;
        private static readonly int     API_GetAmtTransferStatus = 14;
        private static readonly int     API_UsbSoftResetByPortChain = 15;
        private static readonly int     API_UsbHardResetByPortChain = 16;
        private static readonly int     API_ExportConfiguration = 17;

        /// <summary>
        /// Prefix added only to the paths sent to clients; the server streams themselves are
        /// created with the bare names.
        /// </summary>
        private static readonly String  WIN32_PIPE_HEAD = "\\\\.\\Pipe\\";
        private static readonly String  MAIN_PIPE_NAME = "IntelEvdevanMainPipe_1";
        /// <summary>
        /// The client index is appended to these names, so client 3 gets COMMAND_PIPE_NAME followed
        /// by "3" and CALLBACK_PIPE_NAME followed by "3".
        /// </summary>
        private static readonly String  COMMAND_PIPE_NAME = "IntelEvdevanCommandPipe_1_";
        private static readonly String  CALLBACK_PIPE_NAME = "IntelEvdevanCallbackPipe_1_";
        /// <summary>
        /// Static stop flag. It is read in Open's connection callback to decide whether to listen
        /// again, set by Uninit, and cleared by Init.
        /// </summary>
        private static Boolean                                      m_bStop = false;
        private static NamedPipeServerStream    m_oMainPipeStream = null;
        /// <summary>
        /// Instance counter starting at 1, used as the dictionary key and the pipe-name suffix. It
        /// is incremented once per main-pipe handshake.
        /// </summary>
        private int                             m_iClientIndex = 1;
        /// <summary>
        /// Shared by the connection callbacks, the timer thread and the event threads. Every access
        /// in this class takes a lock on the dictionary itself.
        /// </summary>
        private static Dictionary<int, ClientControl>       m_oClientControlDict = new Dictionary<int, ClientControl>();
        /// <summary>
        /// Three-second one-shot timer (AutoReset is set false in the constructor), restarted after
        /// each successful handshake.
        /// </summary>
        private        System.Timers.Timer                  m_oTimer = new System.Timers.Timer(3000);

        /// <summary>
        /// Creates the main pipe server allowing a single instance, in byte mode with asynchronous
        /// options so Open can use BeginWaitForConnection. It does nothing if the pipe already
        /// exists. If creation fails, the error is logged and the field stays null; Open then logs
        /// its own exception instead of listening.
        /// </summary>
        public static void Init()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Init enter|");
            }
            m_bStop = false;
            if (m_oMainPipeStream == null)
            {
                try
                {
                    m_oMainPipeStream = new NamedPipeServerStream(MAIN_PIPE_NAME, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
                catch (Exception e)
                {
                    Logger.Err(TAG, e.ToString());
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Init leave|");
            }
        }

        /// <summary>
        /// Raises the stop flag, waits two seconds, then closes and disposes the main pipe and
        /// tears down every registered client. A main-pipe callback that finishes during the pause
        /// reads the raised flag and does not call Open again.
        /// </summary>
        public static void Uninit()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Uninit enter|");
            }
            m_bStop = true;
            Sleep(2000);
            if (m_oMainPipeStream != null)
            {
                try
                {
                    m_oMainPipeStream.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    m_oMainPipeStream.Dispose();
                }
                catch (Exception)
                {
                }
            }
            m_oMainPipeStream = null;
            // Closes each client under the same lock used by the timer and command callbacks, then
            // empties the dictionary.
            lock(m_oClientControlDict)
            {
                foreach (var v in m_oClientControlDict.Values)
                {
                    v.Close();
                }
                m_oClientControlDict.Clear();
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Uninit leave|");
            }
        }
        /// <summary>
        /// The timer fires once per Start, and TimeoutEventHandler runs on a thread-pool thread,
        /// not on the thread that restarted the timer.
        /// </summary>
        public NamedPipeAgent()
        {
            m_oTimer.AutoReset = false;
            m_oTimer.Elapsed += new ElapsedEventHandler(TimeoutEventHandler);
        }

        /// <summary>
        /// Starts an asynchronous wait on the main pipe and returns at once. The callback completes
        /// the connection, runs the handshake, disconnects the main pipe, and calls Open again
        /// unless stopping. Because the main pipe allows one instance, handshakes are served one
        /// client at a time.
        /// </summary>
        public void Open()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Open enter|");
            }
            try
            {
                m_oMainPipeStream.BeginWaitForConnection(o =>
                {
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "MainAsyncCallback enter|");
                    }
                    NamedPipeServerStream pipeServerStream = null;
                    try
                    {
                        pipeServerStream = (NamedPipeServerStream)o.AsyncState;
                        // Failures here are swallowed. If the connection did not complete,
                        // MainThreadFunction sees IsConnected false and returns without creating
                        // pipes.
                        pipeServerStream.EndWaitForConnection(o);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    { 
                        MainThreadFunction(pipeServerStream);
                    }
                    catch (Exception e)
                    {
                        Logger.Err(TAG, e.ToString());
                    }
                    // Disconnecting, not disposing, lets the same server object accept the next
                    // client when Open runs again.
                    Close();
                    if(!m_bStop)
                    {
                        this.Open();
                    }
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "MainAsyncCallback leave|");
                    }
                }, m_oMainPipeStream);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Open leave|");
            }
        }

        /// <summary>
        /// Only disconnects the main pipe. Per-client pipes and dictionary entries are not touched,
        /// and a disconnect on an unconnected pipe throws into the empty catch.
        /// </summary>
        public void Close()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Close enter|");
            }

            if (m_oMainPipeStream != null)
            {
                try
                {
                    m_oMainPipeStream.Disconnect();
                }
                catch (Exception)
                {
                }
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Close leave|");
            }
        }

        /// <summary>
        /// Runs on its own thread for one client. The lock on cc serialises the index increment and
        /// the write when several event threads target the same client.
        /// </summary>
        private void UsbStatusCallback(ClientControl cc, byte[] data)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbStatusCallback enter|cc=" + cc + ", data=" + data);
            }
            if (cc != null)
            {
                lock (cc)
                {
                    if (cc.CallbackFlag)
                    {
                        if (Logger.DBG)
                        {
                            Logger.Dbg(TAG, "UsbStatusCallback debug|ClientIndex=" + cc.ClientIndex);
                        }
                        try
                        {
                            // The same message array is handed to every client's thread, so each
                            // works on a copy and stamps its own index without disturbing the
                            // others.
                            byte[]  commonData = new byte[data.Length];
                            Array.Copy(data, commonData, commonData.Length);
                            // Increments, then wraps only after passing 100000. A value of 100000
                            // becomes 100001, and the next call, seeing 100001 > 100000, resets it
                            // to 1.
                            cc.CallbackIndex = cc.CallbackIndex > 100000 ? 1 : ++cc.CallbackIndex;
                            SetUInt(cc.CallbackIndex, commonData, MESSAGE_LOC_CMDIDX, 4);
                            // The callback stream is null until the client connects to its
                            // callback pipe, so messages produced before that are dropped.
                            if (cc.CallbackStream != null)
                            {
                                cc.CallbackStream.Write(commonData, 0, commonData.Length);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Err(TAG, e.ToString());
                        }
                    }
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbStatusCallback leave|");
            }
        }

        /// <summary>
        /// With a client given, returns that client's flag. With null, returns true if any
        /// registered client has asked for callbacks, and false for an empty dictionary.
        /// </summary>
        private Boolean IsNeedCallback(ClientControl cc)
        {
            if (cc != null)
            {
                return cc.CallbackFlag;
            }
            lock (m_oClientControlDict)
            {
                foreach (var v in m_oClientControlDict.Values)
                {
                    if(v.CallbackFlag)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one status-change message and sends it to cc alone, or to every registered
        /// listener when cc is null. The lock on this serialises concurrent builds. No message is
        /// built when nobody is listening.
        /// </summary>
        public void DoDeviceEvent(ClientControl cc = null)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DoDeviceEvent enter|cc=" + ((cc == null) ? null : cc.ToString()));
            }
            Byte[] commonData = null;
            lock (this)
            {
                if(IsNeedCallback(cc))
                {
                    Int32   status = 0;
                    String  content = string.Empty;
                    try
                    {
                        // A failure while refreshing or formatting the status becomes the message
                        // text, with data type 1 marking it as an error.
                        List<UsbStatus> rootUsbStatus = new List<UsbStatus>();
                        EvdevanService.GetInstance().RefreshUsbStatus(rootUsbStatus, false);
                        StringBuilder sb = new StringBuilder();
                        MakeUsbStatus(rootUsbStatus, sb);
                        content = sb.ToString().Trim();
                    }
                    catch (Exception e)
                    {
                        content = e.Message;
                        status = 1;
                    }
                    try
                    {
                        Byte[]  SrcData = System.Text.Encoding.UTF8.GetBytes(content);
                        // The buffer holds the header, the payload, then four extra zero bytes,
                        // and the length field counts those four. A 10-byte payload gives a
                        // 30-byte buffer with length 14. The index bytes stay zero here;
                        // UsbStatusCallback fills them per client.
                        commonData = new byte[MESSAGE_HEAD_SIZE + SrcData.Length + 4];
                        Array.Clear(commonData, 0, commonData.Length);
                        commonData[MESSAGE_LOC_MAGIC0] = MagicNumber;
                        commonData[MESSAGE_LOC_MAGIC1] = MagicNumber;
                        commonData[MESSAGE_LOC_MSGTYPE] = 2;
                        commonData[MESSAGE_LOC_DATTYPE] = (Byte)status;
                        SetUInt(API_UsbStatusChangeCallback, commonData, MESSAGE_LOC_CMDAPI, 4);
                        SetUInt(SrcData.Length + 4, commonData, MESSAGE_LOC_CMDLEN, 4);
                        Array.Copy(SrcData, 0, commonData, MESSAGE_HEAD_SIZE, SrcData.Length);
                    }
                    catch (Exception e)
                    {
                        Logger.Err(TAG, e.ToString());
                    }
                }
                if (Logger.DBG)
                {
                    Logger.Dbg(TAG, "DoDeviceEvent debug|commonData=" + ((commonData == null) ? null : commonData.ToString()));
                }
                if (commonData != null)
                {
                    if(cc != null)
                    {
                        if (cc.CallbackFlag)
                        {
                            if (Logger.DBG)
                            {
                                Logger.Dbg(TAG, "DoDeviceEvent debug|s, ClientIndex="+cc.ClientIndex);
                            }
                            // A separate thread is started so that a write blocked on a slow
                            // reader does not hold the lock on this or delay other clients.
                            Thread  thd = new Thread(new ThreadStart(() => { this.UsbStatusCallback(cc, commonData); }));
                            thd.Start();
                        }
                    }
                    else
                    {
                        lock (m_oClientControlDict)
                        {
                            // cc1 is a fresh variable for each iteration of foreach, so each
                            // lambda captures its own client and not the last one.
                            foreach (ClientControl cc1 in m_oClientControlDict.Values)
                            {
                                if (cc1 != null && cc1.CallbackFlag)
                                {
                                    if (Logger.DBG)
                                    {
                                        Logger.Dbg(TAG, "DoDeviceEvent debug|m, ClientIndex=" + cc1.ClientIndex);
                                    }
                                    Thread thd = new Thread(new ThreadStart(() => { this.UsbStatusCallback(cc1, commonData); }));
                                    thd.Start();
                                }
                            }
                        }
                    }
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DoDeviceEvent leave|");
            }
        }

        /// <summary>
        /// Fires three seconds after the most recent successful handshake. It closes and removes
        /// every client whose command pipe has not connected by then. A client created earlier can
        /// wait longer, because every new handshake restarts the countdown.
        /// </summary>
        public void TimeoutEventHandler(Object source, ElapsedEventArgs e)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "TimeoutEventHandler enter|source=" + source + ", e=" + e);
            }
            lock (m_oClientControlDict)
            {
                List<int>   removed= new List<int>();
                foreach (ClientControl cc in m_oClientControlDict.Values)
                {
                    if(!cc.Connected)
                    {
                        cc.Close();
                        // Keys are collected and removed after the loop because changing a
                        // Dictionary while enumerating it throws.
                        removed.Add(cc.ClientIndex);
                    }
                }
                foreach(int i in removed)
                {
                    m_oClientControlDict.Remove(i);
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "TimeoutEventHandler leave|");
            }
        }
        /// <summary>
        /// Handles one main-pipe handshake. The client's request bytes are not inspected; only
        /// their count matters.
        /// </summary>
        private void MainThreadFunction(NamedPipeServerStream mainStream)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "MainThreadFunction enter|mainStream=" + mainStream);
            }
            ClientControl   cc = new ClientControl();
            // Post-increment: the first client gets index 1 and the counter moves to 2.
            cc.ClientIndex = m_iClientIndex++;
            cc.Connected = false;
            cc.CommandPipeName = string.Empty;
            cc.Win32CommandPipeName = string.Empty;
            cc.CommandPipeStream = null;
            cc.CommandStream = null;
            cc.CallbackPipeName = string.Empty;
            cc.Win32CallbackPipeName = string.Empty;
            cc.CallbackPipeStream = null;
            cc.CallbackStream = null;
            cc.CallbackFlag = false;
            cc.CallbackIndex = 1;

            cc.CommandPipeName = COMMAND_PIPE_NAME + cc.ClientIndex;
            cc.Win32CommandPipeName = WIN32_PIPE_HEAD + cc.CommandPipeName;
            cc.CallbackPipeName = CALLBACK_PIPE_NAME + cc.ClientIndex;
            cc.Win32CallbackPipeName = WIN32_PIPE_HEAD + cc.CallbackPipeName;

            Byte[]                  msgBuf = new Byte[1024];

            Boolean                 b_Create = false;
            // Runs at most once. A read of fewer than four bytes, including zero at end of stream,
            // ends the handshake without creating pipes; otherwise the paths are written and the
            // loop exits.
            while (mainStream.IsConnected)
            {
                Array.Clear(msgBuf, 0, msgBuf.Length);
                if (mainStream.Read(msgBuf, 0, msgBuf.Length) < 4)
                {
                    break;
                }
                // Callback path first, then command path, each ending in a newline. The text is
                // encoded with Encoding.Default, not with the UTF-8 used for command payloads.
                String  output = cc.Win32CallbackPipeName + "\n" + cc.Win32CommandPipeName +"\n";
                Byte[] rsp1 = System.Text.Encoding.Default.GetBytes(output);
                mainStream.Write(rsp1, 0, rsp1.Length);
                b_Create = true;
                break;
            }

            if (b_Create)
            {
                try
                {
                    // The command pipe is bidirectional; the callback pipe is write-only from the
                    // server side. Each allows one instance, so each name serves exactly one
                    // client connection.
                    cc.CommandPipeStream = new NamedPipeServerStream(cc.CommandPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    cc.CallbackPipeStream = new NamedPipeServerStream(cc.CallbackPipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    // The callback side only records the connected stream; UsbStatusCallback
                    // writes to it and nothing reads from it here.
                    cc.CallbackPipeStream.BeginWaitForConnection(o =>
                    {
                        if (Logger.DBG)
                        {
                            Logger.Dbg(TAG, "CallbackAsyncCallback enter|");
                        }
                        NamedPipeServerStream pipeServerStream = null;
                        try
                        {
                            pipeServerStream = (NamedPipeServerStream)o.AsyncState;
                            pipeServerStream.EndWaitForConnection(o);
                            cc.CallbackStream = pipeServerStream;
                        }
                        catch (Exception)
                        {
                        }
                        if (Logger.DBG)
                        {
                            Logger.Dbg(TAG, "CallbackAsyncCallback leave|");
                        }
                    }, cc.CallbackPipeStream);

                    // When the client connects the command pipe, it is marked Connected and
                    // WorkThreadFunction runs on this callback's thread until the session ends.
                    // Afterwards both pipes are torn down and the entry is removed, whether the
                    // session ended normally or by exception.
                    cc.CommandPipeStream.BeginWaitForConnection(o =>
                    {
                        if (Logger.DBG)
                        {
                            Logger.Dbg(TAG, "CommandAsyncCallback enter|");
                        }
                        NamedPipeServerStream pipeServerStream = null;
                        try
                        {
                            pipeServerStream = (NamedPipeServerStream)o.AsyncState;
                            pipeServerStream.EndWaitForConnection(o);
                            cc.CommandStream = pipeServerStream;
                            cc.Connected = true;
                            WorkThreadFunction(pipeServerStream, cc);
                        }
                        catch (Exception)
                        {
                        }
                        if(cc != null)
                        {
                            try
                            {
                                cc.Close();
                                lock (m_oClientControlDict)
                                {
                                    int     i = cc.ClientIndex;
                                    if (m_oClientControlDict.ContainsKey(i))
                                    {
                                        m_oClientControlDict.Remove(i);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        if (Logger.DBG)
                        {
                            Logger.Dbg(TAG, "CommandAsyncCallback leave|");
                        }
                    }, cc.CommandPipeStream);

                    // The entry is added only after both waits have started. If pipe creation
                    // throws first, the exception is logged and nothing is added.
                    lock(m_oClientControlDict)
                    {
                        m_oClientControlDict.Add(cc.ClientIndex, cc);
                    }
                }
                catch (Exception e)
                {
                    Logger.Err(TAG, e.ToString());
                }
            }
            // Both pipes are null when the handshake failed, and one is null when creation threw
            // partway. The client is then closed and any entry removed. Otherwise the countdown
            // for the command connection is restarted.
            if ( cc.CommandPipeStream == null
                || cc.CallbackPipeStream == null)
            {
                cc.Close();
                lock (m_oClientControlDict)
                {
                    int     i = cc.ClientIndex;
                    if (m_oClientControlDict.ContainsKey(i))
                    {
                        m_oClientControlDict.Remove(i);
                    }
                }
            }
            else
            {
                // Stop followed by Start resets the elapsed time, so the three seconds count from
                // this handshake.
                m_oTimer.Stop();
                m_oTimer.Start();
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "MainThreadFunction leave|");
            }
        }

        /// <summary>
        /// Request/response loop for one client. Each request must arrive in a single Read of at
        /// most 1024 bytes, and each gets one reply.
        /// </summary>
        private void WorkThreadFunction(NamedPipeServerStream commandStream, ClientControl cc)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "WorkThreadFunction enter|commandStream=" + commandStream + ", cc=" + cc);
            }

            Byte[]                  msgBuf = new Byte[1024];

            while (commandStream.IsConnected)
            {
                int     n = 0;
                Array.Clear(msgBuf, 0, msgBuf.Length);
                n = commandStream.Read(msgBuf, 0, msgBuf.Length);
                // The buffer is cleared before each read, so a zero-byte read at end of stream
                // leaves zeros here and also ends the loop.
                if (  (msgBuf[MESSAGE_LOC_MAGIC0] != MagicNumber) 
                    || (msgBuf[MESSAGE_LOC_MAGIC1] != MagicNumber)
                   )
                {
                    break;
                }
                int     msgtype = msgBuf[MESSAGE_LOC_MSGTYPE];
                int     dattype = msgBuf[MESSAGE_LOC_DATTYPE];
                int     idx = GetUInt(msgBuf, MESSAGE_LOC_CMDIDX, 4);
                int     api = GetUInt(msgBuf, MESSAGE_LOC_CMDAPI, 4);
                int     len = GetUInt(msgBuf, MESSAGE_LOC_CMDLEN, 4);
                // The byte count read must equal the header plus the stated length exactly. For a
                // request carrying two 4-byte integers, len is 8 and n must be 24. Requests count
                // only their payload, while replies add four.
                if(n != MESSAGE_HEAD_SIZE + len)
                {
                    break;
                }

                // dattype is overwritten with 0 on success or 1 when DoCommand threw, and is
                // copied into the reply header.
                String  resp = DoCommand(api, msgBuf, MESSAGE_HEAD_SIZE, len, ref dattype, cc);
                
                Byte[]  SrcData = System.Text.Encoding.UTF8.GetBytes(resp);
                byte[]  DstData = new byte[MESSAGE_HEAD_SIZE + SrcData.Length + 4];

                Array.Clear(DstData, 0, DstData.Length);
                DstData[MESSAGE_LOC_MAGIC0] = MagicNumber;
                DstData[MESSAGE_LOC_MAGIC1] = MagicNumber;
                DstData[MESSAGE_LOC_MSGTYPE] = 1;
                DstData[MESSAGE_LOC_DATTYPE] = (Byte)dattype;
                // Echoes the request's index bytes unchanged so the client can pair the reply with
                // its request.
                Array.Copy(msgBuf, MESSAGE_LOC_CMDIDX, DstData, MESSAGE_LOC_CMDIDX, 4);
                SetUInt(api, DstData, MESSAGE_LOC_CMDAPI, 4);
                SetUInt(SrcData.Length + 4, DstData, MESSAGE_LOC_CMDLEN, 4);
                Array.Copy(SrcData, 0, DstData, MESSAGE_HEAD_SIZE, SrcData.Length);
                
                commandStream.Write(DstData, 0, DstData.Length);
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "WorkThreadFunction leave|");
            }
        }

        /// <summary>
        /// Depth-first text: a "Childs:N" line, then each node's ToApiString followed by that
        /// node's own children block. One root with two leaf children gives Childs:1, root text,
        /// Childs:2, child text, Childs:0, child text, Childs:0.
        /// </summary>
        private void MakeUsbStatus(List<UsbStatus> src, StringBuilder sb)
        {
            sb.Append("Childs:" + src.Count + "\n");
            foreach (UsbStatus us in src)
            {
                String output = us.ToApiString();
                sb.Append(output);
                MakeUsbStatus(us.Childs, sb);
            }
        }

        /// <summary>
        /// Dispatches one request by API code and returns the text placed in the reply. Integer
        /// arguments are big-endian 4-byte values starting at offset. Port-chain strings are
        /// decoded with Encoding.Default and file arguments with UTF-8. Any unknown code throws.
        /// </summary>
        private String DoCommand(int cmdapi, Byte[] buffer, int offset, int count, ClientControl cc)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DoCommand enter|cmdapi=" + cmdapi + ", buffer=" + buffer + ", offset=" + offset + ", count=" + count + ", c=" + ((cc == null) ? null : cc.ToString()));
            }
            String  sRet = string.Empty;
            if(cmdapi == API_GetUsbStatus)
            {
                StringBuilder sb = new StringBuilder();
                MakeUsbStatus(EvdevanService.GetInstance().GetUsbStatus(), sb);
                sRet = sb.ToString();
            }
            else if (cmdapi == API_UsbSoftReset)
            {
                int portIndex = GetUInt(buffer, offset, 4);
                int n = EvdevanService.GetInstance().UsbSoftReset(portIndex);
                sRet = n.ToString();
            }
            else if (cmdapi == API_UsbSoftResetByPortChain)
            {
                String str = System.Text.Encoding.Default.GetString(buffer, offset, count);
                int n = EvdevanService.GetInstance().UsbSoftResetByPortChain(str);
                sRet = n.ToString();
            }
            else if (cmdapi == API_UsbHardReset)
            {
                int portIndex = GetUInt(buffer, offset, 4);
                int n = EvdevanService.GetInstance().UsbHardReset(portIndex);
                sRet = n.ToString();
            }
            else if (cmdapi == API_UsbHardResetByPortChain)
            {
                String str = System.Text.Encoding.Default.GetString(buffer, offset, count);
                int n = EvdevanService.GetInstance().UsbHardResetByPortChain(str);
                sRet = n.ToString();
            }
            else if (cmdapi == API_UsbRegisterListener)
            {
                // The first registration sets the flag and, after 200 ms on a separate thread,
                // sends the current status to this client only. Registering again returns success
                // without another initial message. With no client object the reply text stays
                // empty.
                if (cc != null)
                {
                    if (!cc.CallbackFlag)
                    {
                        cc.CallbackFlag = true;
                        Thread  thd = new Thread(new ThreadStart(() => { Thread.Sleep(200); this.DoDeviceEvent(cc); }));
                        thd.Start();
                    }
                    int n = Const.APP_ERR_SUCCESS;
                    sRet = n.ToString();
                }
            }
            else if (cmdapi == API_UsbUnregisterListener)
            {
                if (cc != null)
                {
                    cc.CallbackFlag = false;
                    int n = Const.APP_ERR_SUCCESS;
                    sRet = n.ToString();
                }
            }
            else if (cmdapi == API_ValidateConfiguration)
            {
                String file = System.Text.Encoding.UTF8.GetString(buffer, offset, count);
                sRet = EvdevanService.GetInstance().ValidateConfiguration(file);
            }
            else if (cmdapi == API_ExportConfiguration)
            {
                String file = System.Text.Encoding.UTF8.GetString(buffer, offset, count);
                int n = EvdevanService.GetInstance().ExportConfiguration(file);
                sRet = n.ToString();
            }
            else if (cmdapi == API_BoardConfiguration)
            {
                String file = System.Text.Encoding.UTF8.GetString(buffer, offset, count);
                int n = EvdevanService.GetInstance().BoardConfiguration(file);
                sRet = n.ToString();
            }
            else if (cmdapi == API_SetLedStatus)
            {
                // The port is read from the first four payload bytes and the status from the next
                // four.
                int port = GetUInt(buffer, offset, 4);
                int status = GetUInt(buffer, offset + 4, 4);
                int n = EvdevanService.GetInstance().SetLedStatus(port, status);
                sRet = n.ToString();
            }
            else if (cmdapi == API_GetAmtConnectPort)
            {
                sRet = EvdevanService.GetInstance().GetAmtConnectPort();
            }
            else if (cmdapi == API_GetAmtTransferStatus)
            {
                int portIndex = GetUInt(buffer, offset, 4);
                sRet = EvdevanService.GetInstance().GetAmtTransferStatus(portIndex).ToString();
            }
            else
            {
                // The wrapper overload turns this message into the reply text with data type 1.
                throw new Exception(Res.Res.SdkUnsupportMessage);
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DoCommand leave|sret=" + sRet);
            }
            return sRet;
        }

        /// <summary>
        /// Converts any exception from the dispatcher into an error reply, so a failing command
        /// does not end the client's session.
        /// </summary>
        private String DoCommand(int cmdapi, Byte[] buffer, int offset, int count, ref int dattype, ClientControl cc)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DoCommand enter|cmdapi=" + cmdapi + ", buffer=" + buffer + ", offset=" + offset + ", count=" + count + ", dattype=" + dattype + ", c=" + ((cc == null) ? null : cc.ToString()));
            }
            String  sRet = string.Empty;
            try
            {
                sRet = DoCommand(cmdapi, buffer, offset, count, cc);
                dattype = 0;
            }
            catch (Exception e)
            {
                sRet = e.Message;
                dattype = 1;
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DoCommand leave|sret=" + sRet);
            }
            return sRet;
        }

        /// <summary>
        /// Reads four bytes big-endian whatever count is. Bytes 00 00 01 2C give 300. The top byte
        /// is shifted unmasked into the sign bit, so FF FF FF FF gives -1.
        /// </summary>
        private static int GetUInt(Byte[]buffer, int offset, int count )
        {
            return (buffer[offset] << 24) | ((buffer[offset+1] << 16) & 0xFF0000) | ((buffer[offset + 2] << 8) & 0xFF00) | (buffer[offset + 3] & 0xFF);
        }

        /// <summary>
        /// Inverse of GetUInt: 300 is written as 00 00 01 2C. count is ignored and four bytes are
        /// always written.
        /// </summary>
        private static void SetUInt(int data, Byte[] buffer, int offset, int count)
        {
            buffer[offset] = (Byte)((data >> 24) & 0xFF);
            buffer[offset + 1] = (Byte)((data >> 16) & 0xFF);
            buffer[offset + 2] = (Byte)((data >> 8) & 0xFF);
            buffer[offset + 3] = (Byte)(data & 0xFF);
        }

        /// <summary>
        /// A "0x" prefix in any case selects base 16, which Convert accepts with the prefix
        /// present; otherwise base 10 is used. "0x1F" gives 31. Null or unparsable text returns -1,
        /// the same value a literal "-1" yields.
        /// </summary>
        private static int Str2Int(String str)
        {
            int     n = -1;
            try
            {
                int     fromBase = str.ToLower().StartsWith("0x") ? 16 : 10;
                n = Convert.ToInt32(str, fromBase);
            }
            catch (Exception)
            {

            }
            return n;
        }

        /// <summary>
        /// Sleeps for the given milliseconds, discarding any exception such as an interrupt.
        /// </summary>
        private static void Sleep(int timeout)
        {
            try
            {
                Thread.Sleep(timeout);
            }
            catch (Exception)
            {
            }
        }
    }
}
