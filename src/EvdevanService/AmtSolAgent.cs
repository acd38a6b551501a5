/*
 * Runs a line-editing command console over one or more serial ports. Open starts one thread per
 * entry of EvdevanService.GetAmtCfgDict, and each thread keeps reopening its port until stopped.
 * Within a session, ReadOneData gathers a single key or a whole escape sequence, ConvertCommand
 * applies it to the input line and cursor, and GenCmdRefreshLine redraws the line. Enter or Ctrl-B
 * passes the line to DoCommand, which calls EvdevanService and echoes the result with a new
 * prompt. All threads share the static m_bStop flag and a static dictionary of per-port status.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Text;
using Evdevan.Utils;

namespace EvdevanService
{
    public class AmtSolAgent
    {
        private static readonly string TAG = "AmtSolAgent";

        /// <summary>
        /// The ESC character (27) that starts every terminal control sequence built or recognised
        /// here.
        /// </summary>
        private static readonly string CodeEsc = (char)27 + "";

        private static readonly string CmdEraseEndofLine = CodeEsc + "[K";//Erase to end of line

        private static readonly string CmdEraseStartofLine = CodeEsc + "[1K";//Erase to start of line

        private static readonly string CmdEraseLine = CodeEsc + "[2K";//Erase line

        private static readonly string CmdEraseDown = CodeEsc + "[J";//Erase down

        private static readonly string CmdEraseUp = CodeEsc + "[1J";//Erase up

        private static readonly string CmdEraseScreen = CodeEsc + "[2J";//Erase screen

        private static readonly string CmdMoveCursorUp = CodeEsc + "[A";//Cursor up

        private static readonly string CmdMoveCursorDown = CodeEsc + "[B";//Cursor down

        private static readonly string CmdMoveCursorRight = CodeEsc + "[C";//Cursor forward

        private static readonly string CmdMoveCursorLeft = CodeEsc + "[D";//Cursor backward

        private static readonly string CmdSaveCursorPos = CodeEsc + "[s";//Save cursor position

        private static readonly string CmdRestoreCursorPos = CodeEsc + "[u";//Restore cursor position

        /// <summary>
        /// The terminal answers this query with ESC [ row ; col R, which ConvertCommand parses into
        /// curY.
        /// </summary>
        private static readonly string CmdQueryCursorPos = CodeEsc + "[6n";//Cursor position

        private static readonly string CmdHideCursor = CodeEsc + "[?25l";//hide cursor

        private static readonly string CmdShowCursor = CodeEsc + "[?25h";//show cursor

        private static readonly string PromptInput = "> ";

        /// <summary>
        /// Milliseconds; a read that times out lets the session loop recheck m_bStop about once a
        /// second even when no key arrives.
        /// </summary>
        private static readonly int ReadTimeout = 1000;

        private static readonly int WriteTimeout = 1000;

        private static AmtSolAgent m_oInstance = null;

        /// <summary>
        /// Shared by every worker thread and checked at the top of both the reconnect loop and the
        /// session loop, so setting it true ends all sessions together.
        /// </summary>
        private static Boolean m_bStop = false;

        public static AmtSolAgent GetInstance()
        {
            if(m_oInstance == null)
            {
                m_oInstance = new AmtSolAgent();
            }

            return m_oInstance;
        }

        public static void Init()
        {
            if(Logger.DBG) { Logger.Dbg(TAG, "Init enter|"); }
            m_bStop = false;
            if(Logger.DBG) { Logger.Dbg(TAG, "Init leave|"); }
        }

        public static void Uninit()
        {
            if(Logger.DBG) { Logger.Dbg(TAG, "Uninit enter|"); }
            m_bStop = true;
            if(Logger.DBG) { Logger.Dbg(TAG, "Uninit leave|"); }
        }

        /// <summary>
        /// Keyed by config object, one entry per started thread. Open adds entries and Close clears
        /// them, so Open must not run twice without a Close between the calls.
        /// </summary>
        private static Dictionary<AmtCfg, AmtStatus> m_oAmtStatusDict = new Dictionary<AmtCfg, AmtStatus>();

        /// <summary>
        /// IsError is true after a port failure and false once the port opens or a key arrives.
        /// Time holds seconds since Utils.DateTime2000 at the last complete key, and is reset to 0
        /// on open and on Ctrl-C.
        /// </summary>
        public class AmtStatus
        {
            public Boolean IsError { get; set; }
            public Int64 Time { get; set; }
        }

        /// <summary>
        /// Returns the live shared dictionary, not a copy, so callers see worker threads update it.
        /// </summary>
        public Dictionary<AmtCfg, AmtStatus> GetStatus()
        {
            return m_oAmtStatusDict;
        }

        /// <summary>
        /// Close comes first so that the dictionary is empty before Open adds the same configs
        /// again.
        /// </summary>
        public void Reset()
        {
            this.Close();
            this.Open();
        }

        public void Open()
        {
            if(Logger.DBG) { Logger.Dbg(TAG, "Open enter|"); }
            Dictionary<int, AmtCfg> amtCfgDict = EvdevanService.GetAmtCfgDict();
            m_bStop = false;
            if(amtCfgDict != null)
            {
                foreach(AmtCfg amtCfg in amtCfgDict.Values)
                {
                    if(amtCfg != null)
                    {
                        // Add throws if this config is already a key, which stops the loop before
                        // any later ports get a thread.
                        m_oAmtStatusDict.Add(amtCfg, new AmtStatus());
                        Thread t = new Thread(new ParameterizedThreadStart(WorkThread));
                        t.Start(amtCfg);
                    }
                }
            }
            if(Logger.DBG) { Logger.Dbg(TAG, "Open leave|"); }
        }

        public void Close()
        {
            if(Logger.DBG) { Logger.Dbg(TAG, "Close enter|"); }
            m_bStop = true;
            // The pause spans two read timeouts, giving running threads time to see m_bStop before
            // their status entries disappear.
            AmtSolAgent.Sleep(2000);
            m_oAmtStatusDict.Clear();
            if(Logger.DBG) { Logger.Dbg(TAG, "Close leave|"); }
        }

        /// <summary>
        /// Reconnect loop for one port: open it, run a session until that session ends, close it,
        /// and start again while m_bStop is false. A failure marks the port in error and waits a
        /// second before the next attempt.
        /// </summary>
        private void WorkThread(object obj)
        {
            if (Logger.DBG) { Logger.Dbg(TAG, "WorkThread enter|obj=" + obj); }
            if(obj != null)
            {
                AmtCfg amtCfg = (AmtCfg)obj;
                while (m_bStop == false)
                {
                    SerialPort sp = null;
                    AmtStatus amtStatus = null;
                    try
                    {
                        // Throws KeyNotFoundException if Close has already cleared the dictionary;
                        // the catch below handles that like any other failure.
                        amtStatus = m_oAmtStatusDict[amtCfg];
                        sp = new SerialPort()
                        {
                            PortName =  amtCfg.Name,
                            BaudRate =  amtCfg.Speed,
                            Encoding =  System.Text.Encoding.UTF8,
                            Parity =    amtCfg.Parity,
                            DataBits =  amtCfg.DataBits,
                            StopBits =  amtCfg.StopBits,
                            DtrEnable = true,
                            ReadTimeout = ReadTimeout,
                            WriteTimeout = WriteTimeout
                        };
                        if (Logger.DBG) { Logger.Dbg(TAG, "WorkThread debug|" + "PortName=" + sp.PortName + ", BaudRate=" + sp.BaudRate + ", DataBits=" + sp.DataBits + ", Parity=" + sp.Parity + ", StopBits=" + sp.StopBits); }

                        sp.Open();

                        if (Logger.DBG) { Logger.Dbg(TAG, "WorkThread debug|" + "Opened, PortName=" + sp.PortName + ", BaudRate=" + sp.BaudRate + ", DataBits=" + sp.DataBits + ", Parity=" + sp.Parity + ", StopBits=" + sp.StopBits); }
                        amtStatus.IsError = false;
                        amtStatus.Time = 0;
                        // Returns when m_bStop is set or a read fails, and the port is then closed
                        // and reopened on the next pass.
                        WorkThreadFunction(amtCfg, amtStatus, sp);

                        sp.Close();
                        sp.Dispose();
                        sp = null;
                    }
                    catch(Exception e)
                    {
                        if(amtStatus != null)
                        {
                            amtStatus.IsError = true;
                        }
                        Logger.Err(TAG, e.ToString());
                        AmtSolAgent.Sleep(1000);
                    }

                    // sp is non-null here only when an exception skipped the normal close above,
                    // so this cleanup ignores its own errors.
                    if(sp != null)
                    {
                        try
                        {
                            sp.Close();
                        }
                        catch(Exception) {}
                        
                        try
                        {
                            sp.Dispose();
                        }
                        catch(Exception){}
                    }

                    sp = null;
                }
            }
            if(Logger.DBG) { Logger.Dbg(TAG, "WorkThread leave|"); }
        }

        /// <summary>
        /// Reads one character into buffer and reports 1 when buffer holds a complete key, 0 when
        /// more is needed or nothing came, and -1 on a read error. Example: ESC, '[', 'D' give 0,
        /// 0, 1, with buffer ending as 27, 91, 68.
        /// </summary>
        private static int ReadOneData(SerialPort sp, int[] buffer, ref int offset)
        {
            int iret = -1;
            int b = 0;
            try
            {
                // A timeout throws before offset moves, so a partly received escape sequence stays
                // in buffer until the next read.
                b = sp.ReadChar();
                buffer[offset++] = b;
                // buffer[0] decides the mode, so once ESC is first, every later character is
                // tested as a possible terminator.
                if(IsEscBegin(buffer[0]))
                {
                    iret = IsEscEnd(b) ? 1 : 0;//full keypad, others continue, full is 1
                }
                else
                {
                    // A lone ESC returns 0 to start a sequence; any other single character is a
                    // complete key.
                    iret = IsEscBegin(b) ? 0 : 1;//begin is 0, others full
                }
                    
            }
            catch(System.TimeoutException)
            {
                iret = 0;//no data
            }
            catch(Exception e)
            {
                Logger.Err(TAG, e.ToString());
                // This also covers an escape sequence that runs past 32 characters without a
                // terminator, because the array store throws and the session then ends.
                iret = -1;//error
            }

            return iret;
        }

        /// <summary>
        /// One session on an open port. It loops reading keys, updates the line editor, and redraws
        /// at once when a command is ready or at most every 100 ms while edits are pending. When
        /// Enter or Ctrl-B completes a line, it runs the command and writes the result and a new
        /// prompt.
        /// </summary>
        private void WorkThreadFunction(AmtCfg amtCfg, AmtStatus amtStatus, SerialPort sp)
        {
            if (Logger.DBG) { Logger.Dbg(TAG, "WorkThreadFunction enter|" + "amtCfg=" + ((amtCfg == null) ? null : amtCfg.ToString())); }
            int offset = 0;
            // Holds one key or escape sequence; cleared after each complete key.
            int[] buffer = new int[32];
            int curX = 0;
            int curY = 0;

            StringBuilder sbInputBuffer = new StringBuilder();
            Boolean bInputDirty = false;
            int lastRefreshTick = System.Environment.TickCount;
            while (m_bStop == false)
            {
                int ret = -1;
                // A negative result ends the session so that WorkThread can reopen the port.
                if ((ret = AmtSolAgent.ReadOneData(sp, buffer, ref offset)) < 0)
                {
                    break;
                }

                int convRet = -1;
                String errStr = string.Empty;
                if (ret > 0)
                {
                    try
                    {
                        amtStatus.IsError = false;
                        // Records the last complete key as whole seconds since Utils.DateTime2000.
                        amtStatus.Time = (long)DateTime.Now.Subtract(Utils.DateTime2000).TotalSeconds;

                        convRet = ConvertCommand(amtStatus, sbInputBuffer, ref bInputDirty, ref curX, ref curY, buffer, offset);
                    }
                    catch(Exception e)
                    {
                        errStr = e.Message;
                    }

                    // Cleared even when ConvertCommand threw, so the next key starts with an empty
                    // buffer at offset 0.
                    Array.Clear(buffer, 0, buffer.Length);
                    offset = 0;
                }

                // Redraws at once when a line is submitted, otherwise batches cursor and edit
                // changes into one redraw every 100 ms or more.
                if(convRet > 0 || (bInputDirty && Math.Abs(System.Environment.TickCount - lastRefreshTick) > 100))
                {
                    bInputDirty = false;
                    String cmdLine = AmtSolAgent.GenCmdRefreshLine(curY, curX, sbInputBuffer);
                    sp.Write(cmdLine);
                    lastRefreshTick = System.Environment.TickCount;
                }

                // A conversion error takes the same path as Enter, but the command is then skipped
                // and only the error text is written.
                if(string.IsNullOrEmpty(errStr) == false || convRet >= 1)
                {
                    String cmd = sbInputBuffer.ToString();
                    // The line is taken before clearing, and the cursor goes back to column 0 for
                    // the next prompt.
                    sbInputBuffer.Clear();
                    curX = 0;
                    curY = 0;

                    try
                    {
                        String cmdLine = "\r\n";
                        sp.Write(cmdLine);
                    }
                    catch(Exception){}

                    if(Logger.DBG) { Logger.Dbg(TAG, "WorkThreadFunction debug|" + "cmd=" + cmd + ", cmdRes=" + errStr); }

                    if(string.IsNullOrEmpty(errStr))
                    {
                        try
                        {
                            errStr = DoCommand(amtStatus, sp, cmd, ref curY, ref curX);
                        }
                        catch(Exception e)
                        {
                            errStr = e.Message;
                        }
                    }

                    if (Logger.DBG) { Logger.Dbg(TAG, "WorkThreadFunction debug|2, " + "cmd=" + cmd + ", cmdRes=" + errStr); }

                    // Ctrl-B submits an empty line, which is not logged.
                    if(string.IsNullOrEmpty(cmd) == false)
                    {
                        WinAppLogger.Info(TAG, string.Format(Res.Res.AmtCmdWinAppLogFmt, cmd, errStr));
                    }

                    try
                    {
                        StringBuilder sbLine = new StringBuilder();
                        if (string.IsNullOrEmpty(errStr) == false)
                        {
                            sbLine.Append(errStr + "\r\n" + "\n");
                        }
                        // Asking for the cursor position after the prompt makes the terminal
                        // report the row, which ConvertCommand stores in curY.
                        sbLine.Append(PromptInput + CmdQueryCursorPos);

                        sp.Write(sbLine.ToString());
                    }
                    catch(Exception){}

                    errStr = string.Empty;
                }
            }
            if (Logger.DBG) { Logger.Dbg(TAG, "WorkThreadFunction leave|" ); }
        }

        /// <summary>
        /// Dispatches a command word, matched case-insensitively, and returns the text to show;
        /// calls that return numbers are shown as decimal strings. An empty cmd returns an empty
        /// string, and an unknown one returns the unsupported message.
        /// </summary>
        private String DoCommand(String cmd, String args)
        {
            if(Logger.DBG) { Logger.Dbg(TAG, "DoCommand enter|" + "cmd=" + cmd + ", args=" + args); }
            String sret = string.Empty;
            // "-" must match exactly, while named commands ignore case.
            if ("help".Equals(cmd, StringComparison.CurrentCultureIgnoreCase)
                || "-".Equals(cmd))
            {
                sret = Res.Res.AmtHelpMessage;
            }
            else if ("evdevanGetUSBStatus".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                List<WcfService.UsbStatus> usbStatus = EvdevanService.GetInstance().GetUsbStatus();
                StringBuilder sb = new StringBuilder();
                foreach(WcfService.UsbStatus us in usbStatus)
                {
                    sb.Append(us.SelfToString(0) + "\r\n");
                }
                sret = sb.ToString().Trim();
            }
            else if ("evdevanUSBSoftReset".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                int id = Str2Int(args);
                int iret = EvdevanService.GetInstance().UsbSoftReset(id);
                sret = iret.ToString();
            }
            else if ("evdevanUSBSoftResetByPortChain".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                int iret = EvdevanService.GetInstance().UsbSoftResetByPortChain(args);
                sret = iret.ToString();
            }
            else if ("evdevanUSBHardReset".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                int id = Str2Int(args);
                int iret = EvdevanService.GetInstance().UsbHardReset(id);
                sret = iret.ToString();
            }
            else if ("evdevanUSBHardResetByPortChain".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                int iret = EvdevanService.GetInstance().UsbHardResetByPortChain(args);
                sret = iret.ToString();
            }
            else if ("evdevanValidateConfiguration".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                sret = EvdevanService.GetInstance().ValidateConfiguration(args);
                // An empty result is reported as "0".
                if(string.IsNullOrEmpty(sret))
                {
                    sret = "0";
                }
            }
            else if ("evdevanBoardConfiguration".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                int iret = EvdevanService.GetInstance().BoardConfiguration(args);
                sret = iret.ToString();
            }
            else if ("evdevanExportConfiguration".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                int iret = EvdevanService.GetInstance().ExportConfiguration(args);
                sret = iret.ToString();
            }
            else if ("evdevanGetAmtConnectPort".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                sret = EvdevanService.GetInstance().GetAmtConnectPort();
            }
            else if ("evdevanGetAmtTransferStatus".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                int id = Str2Int(args);
                int iret = EvdevanService.GetInstance().GetAmtTransferStatus(id);
                sret = iret.ToString();
            }
            else if(args.IndexOfAny(new char[] {' ', '\t'}) > -1)
            {
                String param1 = string.Empty;
                string param2 = string.Empty;
                // Splits at most once, so param2 keeps any further spaces.
                string[] array = args.Split(new char[] { ' ', '\t' }, 2);
                if(array != null && array.Length > 0)
                {
                    param1 = array[0];
                    param2 = array.Length > 1 ? array[1] : string.Empty;
                }
                if ("evdevanSetLedStatus".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
                {
                    int id = Str2Int(param1);
                    int status = Str2Int(param2);
                    sret = EvdevanService.GetInstance().SetLedStatus(id, status) + "";
                }
                else if(string.IsNullOrEmpty(cmd) == false)
                {
                    sret = Res.Res.AmtUnsupportMessage;
                }
            }
            else if(string.IsNullOrEmpty(cmd) == false)
            {
                sret = Res.Res.AmtUnsupportMessage;
            }
            if (Logger.DBG) { Logger.Dbg(TAG, "DoCommand leave|" + "sret=" + sret); }
            return sret;
        }

        /// <summary>
        /// Splits the raw line into a command word and its trimmed arguments. "clear" is handled
        /// here because it needs the port and the cursor; every other word goes to the string-only
        /// overload.
        /// </summary>
        private String DoCommand(AmtStatus amtStatus, SerialPort sp, String rawCmd, ref int curY, ref int curX)
        {
            if (Logger.DBG) { Logger.Dbg(TAG, "DoCommand enter|" + "amtStatus=" + amtStatus + ", rawCmd=" + rawCmd + ", curY=" + curY + ", curX=" + curX); }
            String sret = string.Empty;
            String cmd = string.Empty;
            String args = string.Empty;
            // Splits once, so everything after the first space or tab stays in args, e.g.
            // "evdevanUSBSoftResetByPortChain 1 2" gives args "1 2".
            String[] array = rawCmd.Split(new char[] {' ', '\t'}, 2);
            if(array != null && array.Length > 0)
            {
                cmd = array[0].Trim();
                args = array.Length > 1 ? array[1].Trim() : string.Empty;
            }

            if("clear".Equals(cmd, StringComparison.CurrentCultureIgnoreCase))
            {
                ClearScreen(sp, ref curY, ref curX);
            }
            else
            {
                sret = DoCommand(cmd, args);
            }

            if (Logger.DBG) { Logger.Dbg(TAG, "DoCommand leave|" + "sret=" + sret ); }
            return sret;
        }

        /// <summary>
        /// ESC [1;1H puts the cursor at row 1, column 1, so curY is set to 1 to match.
        /// </summary>
        private static void ClearScreen(SerialPort sp, ref int curY, ref int curX)
        {
            curY = 1;
            curX = 0;
            sp.Write(AmtSolAgent.CmdEraseScreen + AmtSolAgent.CodeEsc + "[1;1H");
        }

        /// <summary>
        /// Applies one complete key to the input line and cursor. It returns 1 when the line should
        /// be submitted (Enter or Ctrl-B) and 0 for every other key, and sets bInputDirty when a
        /// redraw is needed. curX is kept between 0 and sbInputBuffer.Length.
        /// </summary>
        private static int ConvertCommand(AmtStatus amtStatus, StringBuilder sbInputBuffer, ref Boolean bInputDirty, ref int curX, ref int curY, int[] buffer, int count)
        {
            if(Logger.DBG) { Logger.Dbg(TAG, "ConvertCommand enter|" + "amtStatus=" + amtStatus + ", sbInputBuffer=" + sbInputBuffer + ", bInputDirty=" + bInputDirty + ", cursor=(" + curX + ", " + curY + "), buffer=" + buffer + ", count = " + count); }
            int iret = -1;
            if(Logger.DBG)
            {
                String dumpBuf = Utils.DumpToStr(buffer, 0, count);
                Logger.Dbg(TAG, "ConvertCommand dump|" + "buffer=" + dumpBuf);
            }

            if(AmtSolAgent.IsEscBegin(buffer[0]))//first is ESC
            {
                byte[] btBuf = new byte[count];
                for(int i=0; i<count; ++i)
                {
                    btBuf[i] = (byte)buffer[i];
                }
                // Skips the ESC itself, so the right arrow, ESC [ C, gives ctl "[C".
                String ctl = Encoding.ASCII.GetString(btBuf, 1, count-1);
                if (Logger.DBG) { Logger.Dbg(TAG, "ConvertCommand debug|" + "ctl=" + ctl); }
                if("[D".Equals(ctl))//cursor back 1
                {
                    if(curX > 0)
                    {
                        --curX;
                        bInputDirty = true;
                    }
                }
                else if ("[C".Equals(ctl))//cursor forward 1
                {
                    if (curX < sbInputBuffer.Length)
                    {
                        ++curX;
                        bInputDirty = true;
                    }
                }
                else if ("[H".Equals(ctl) || "[1~".Equals(ctl))//cursor home
                {
                    curX = 0;
                    bInputDirty = true;
                }
                else if ("[P".Equals(ctl) || "[3~".Equals(ctl))//delete
                {
                    // Delete removes the character under the cursor and leaves the cursor where it
                    // is; at the end of the line nothing happens.
                    int index = curX;
                    if(index > -1 && index < sbInputBuffer.Length)
                    {
                        sbInputBuffer.Remove(index, 1);
                        curX = index;
                        bInputDirty = true;
                    }
                }
                else if ("[K".Equals(ctl) || "[4~".Equals(ctl))//end
                {
                    curX = sbInputBuffer.Length;
                    bInputDirty = true;
                }
                else if(ctl.StartsWith("[") && ctl.EndsWith("R"))
                {
                    string[] array = ctl.Split(new char[] { '[', ';', 'R'}, StringSplitOptions.RemoveEmptyEntries);
                    if(array != null && array.Length > 0)
                    {
                        curY = Str2Int(array[0]);
                    }
                }

                iret = 0;
            }
            else if(buffer[0] == 1)//Ctrl-A
            {
                iret = 0;
            }
            else if (buffer[0] == 2)//Ctrl-B
            {
                sbInputBuffer.Clear();
                curX = sbInputBuffer.Length;
                bInputDirty = true;
                iret = 1;
            }
            else if (buffer[0] == 3)//Ctrl-C
            {
                amtStatus.Time = 0;
                sbInputBuffer.Clear();
                curX = sbInputBuffer.Length;
                // Not marked dirty, so the cleared line is not redrawn; the old text stays on
                // screen until the next edit.
                bInputDirty = false;
                iret = 0;
            }
            else if (buffer[0] == 4)//Ctrl-D
            {
                iret = 0;
            }
            else if (buffer[0] == 0x0d)//Enter
            {
                curX = sbInputBuffer.Length;
                bInputDirty = true;
                iret = 1;
            }
            else if(buffer[0] == 127 || buffer[0] == 0x08)//Delete
            {
                // Backspace removes the char left of the cursor; at column 0 there is none.
                int index = curX - 1;
                if (index > -1 && index < sbInputBuffer.Length)
                {
                    sbInputBuffer.Remove(index, 1);
                    curX = index;
                    bInputDirty = true;
                }
                iret = 0;
            }
            else if(buffer[0] > 31)
            {
                // Input is capped at 70 characters, and further printable keys are ignored.
                if(sbInputBuffer.Length < 70)
                {
                    Char ch = Convert.ToChar(buffer[0]);
                    ch = ch == '\t' ? ' ' : ch;
                    // Inserts at the cursor rather than appending, so typing in the middle of the
                    // line shifts the rest right.
                    sbInputBuffer.Insert(curX, ch);
                    ++curX;
                    bInputDirty = true;
                }
                iret = 0;
            }
            else
            {
                iret = 0;
            }

            if (Logger.DBG) { Logger.Dbg(TAG, "ConvertCommand leave|" + "iret=" + iret + ", bInputDirty=" + bInputDirty + ", curX=" + curX + ", sbInputBuffer=" + sbInputBuffer); }
            return iret;
        }

        private static String GenCmdEraseLine(int curY, int curX)
        {
            // Erases the current line and everything below it; curY and curX do not affect the
            // result.
            String sret = string.Empty + AmtSolAgent.CmdEraseLine + AmtSolAgent.CmdEraseDown;
            return sret;
        }

        private static String GenCmdShowLine(int curY, int curX, StringBuilder sbLine)
        {
            String sret = string.Empty;
            // Writes the full line and then returns to column 0. The next line prints the prompt
            // and the text before curX again, which leaves the terminal cursor at curX. Example:
            // line "help" and curX 2 give "\r> help\r> he".
            sret = sret + "\r" + AmtSolAgent.PromptInput + sbLine + "\r";
            sret = sret + AmtSolAgent.PromptInput + sbLine.ToString(0, curX);
            return sret;
        }

        private static String GenCmdRefreshLine(int curY, int curX, StringBuilder sbLine)
        {
            if (Logger.DBG) { Logger.Dbg(TAG, "GenCmdRefreshLine enter|" + "curY=" + curY + ", curX=" + curX + ", curY=" + sbLine); }
            String sret = string.Empty;
            sret += AmtSolAgent.GenCmdEraseLine(curY, curX);

            sret += AmtSolAgent.GenCmdShowLine(curY, curX, sbLine);

            if (Logger.DBG) { Logger.Dbg(TAG, "GenCmdRefreshLine leave|" + "sret=" + sret); }
            return sret;
        }

        /// <summary>
        /// Only ESC (27) starts a sequence.
        /// </summary>
        private static Boolean IsEscBegin(int b)
        {
            return b == 27;
        }

        private static Boolean IsEscEnd(int b)
        {
            // '[' (91) is outside the letter range, so it never ends a sequence, while the letter
            // after it does.
            if(b == 40 || b == 41 || b == 126)//'(', ')', '~'
            {
                return true;
            }
            else if(b > 64 && b < 91)//[65~91) 'A' ~ 'Z'
            {
                return true;
            }
            else if(b > 96 && b < 123)//[97~123) 'a' ~ 'z'
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Swallows any exception thrown while sleeping, so a call never throws out of the loops.
        /// </summary>
        private static void Sleep(int timeout)
        {
            try
            {
                Thread.Sleep(timeout);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Parses decimal, or hexadecimal with a 0x or 0X prefix, and returns -1 on any failure.
        /// Examples: "0x1F" gives 31, "12" gives 12, and "abc" or null gives -1.
        /// </summary>
        private static int Str2Int(String str)
        {
            int iret = -1;
            try
            {
                // Convert.ToInt32 with base 16 accepts the 0x prefix itself, so the string is
                // passed unchanged.
                int fromBase = str.ToLower().StartsWith("0x") ? 16 : 10;
                iret = Convert.ToInt32(str, fromBase);
            }
            catch (Exception) { }

            return iret;
        }
    }
}
