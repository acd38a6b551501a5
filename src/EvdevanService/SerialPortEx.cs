/*
 * Serial port that exchanges frames built and checked by PackageUtils. WriteData wraps a payload
 * with MakePackage and writes it. ReadData gathers one frame through ReadPackage into a 1024-byte
 * scratch buffer and copies its payload to the caller. DoCommand sends a request and then reads
 * the reply within what is left of the caller's timeout. The public methods take only ranges of at
 * least two bytes and return a byte count on success or a negative value on failure.
 */
using System;
using System.IO.Ports;
using Evdevan.Utils;

namespace EvdevanService
{
    public class SerialPortEx : SerialPort
    {
        /// <summary>
        /// Set to true by the ErrorReceived handler; no code in this class sets it back to false.
        /// </summary>
        public bool HasError { get; set; }

        private static readonly String TAG = "SerialPortEx";

        public SerialPortEx()
        {
            // The handler is attached in the constructor, so port errors are recorded from the
            // moment the instance exists.
            ErrorReceived += new SerialErrorReceivedEventHandler(SerialErrorReceivedEventHandler);
        }

        //
        // Event handle
        //
        private void SerialErrorReceivedEventHandler(Object sender, SerialErrorReceivedEventArgs e)
        {
            HasError = true;
        }

        //
        // Command Exchange
        //
        private int WritePackage(byte[] packageBuffer, int packageOffset, int packageCount, int timeout)
        {
            // Returns packageCount once Write has accepted the bytes. It returns -1 for bad
            // arguments or when Write throws; the exception is logged, not rethrown.
            if (packageBuffer == null || packageBuffer.Length < 1) { return -1; }
            if (packageOffset < 0 || packageOffset >= packageBuffer.Length) { return -1; }
            if (packageCount < PackageUtils.DataMinSize || packageOffset + packageCount > packageBuffer.Length) { return -1; }

            if (Logger.DBG)
            {
                Logger.Dbg(
                    TAG
                    , "WritePackage enter"
                    + "|packageBuffer=" + packageBuffer
                    + ", packageOffset=" + packageOffset
                    + ", packageCount=" + packageCount
                    + ", timeout=" + timeout
                );
            }

            int iret = -1;

            try
            {
                // Every frame is preceded by a 5 ms pause.
                System.Threading.Thread.Sleep(5);
            }
            catch (Exception)
            {
            }

            try
            {
                Write(packageBuffer, packageOffset, packageCount);
                iret = packageCount;
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
            }

            if (Logger.DBG)
            {
                Logger.Dbg(
                    TAG
                    , "WritePackage leave"
                    + "|iret=" + iret
                );
            }

            return iret;
        }

        private int ReadPackage(byte[] packageBuffer, int packageOffset, int packageCount, int timeout)
        {
            // Reads one frame, asking only for as many bytes as the frame's own header says are
            // still missing, so bytes after the frame stay in the port. Returns the frame length
            // when a complete frame passes ValidPackage. Otherwise it returns -2 on timeout, -3
            // when the first byte is not the magic number, -5 for a declared payload under two
            // bytes, -6 when the frame would not fit in packageCount, and -1 for anything else,
            // including read exceptions and checksum failures.
            if (packageBuffer == null || packageBuffer.Length < 1) { return -1; }
            if (packageOffset < 0 || packageOffset >= packageBuffer.Length) { return -1; }
            if (packageCount < PackageUtils.DataMinSize || packageOffset + packageCount > packageBuffer.Length) { return -1; }

            // A closed port fails at once instead of waiting out the timeout.
            if (!IsOpen) { return -1; }

            if (Logger.DBG)
            {
                Logger.Dbg(
                    TAG
                    , "ReadPackage enter"
                    + "|packageBuffer=" + packageBuffer
                    + ", packageOffset=" + packageOffset
                    + ", packageCount=" + packageCount
                    + ", timeout=" + timeout
                );
            }

            int iret = -1;

            // Zeroing the target range keeps bytes from an earlier use from being mistaken for
            // received data.
            Array.Clear(packageBuffer, packageOffset, packageCount);

            // A negative timeout is kept as is and disables the timeout check, so the loop waits
            // without limit. Otherwise 50 ms are added, so 0 becomes 50.
            timeout = (timeout < 0 ? timeout : (timeout + 50));
            // readOffset counts the bytes received so far. lengthSize and dataSize stay -1 until
            // enough bytes have arrived to decode them.
            int readOffset = 0;
            int lengthSize = -1;
            int dataSize = -1;
            bool readOk = false;
            // timeMark is taken once, so the limit covers the whole frame, including every 100 ms
            // pause below.
            int timeMark = Environment.TickCount;
            while (true)
            {
                // Timeout check
                if (timeout > -1 && Environment.TickCount - timeMark > timeout)
                {
                    Logger.Err(TAG, "ReadPackage error|Time out");
                    iret = -2;
                    goto Leave;
                }

                // Package head's check
                if (readOffset > 0 && packageBuffer[packageOffset] != PackageUtils.MagicNumber)
                {
                    // Tested on each pass after the first read, so a stream that does not begin
                    // with 0xAA ends the read at once; no later magic byte is searched for.
                    Logger.Err(TAG, "ReadPackage error|MagicNumber, packageBuffer=" + Utils.DumpToStr(packageBuffer, packageOffset, readOffset));
                    iret = -3;
                    goto Leave;
                }

                // Continue reading!
                int readCount = 0;

                // Package's length check
                if (readOffset < PackageUtils.PackageMinSize)
                {
                    // Until 5 bytes are in, exactly the minimum frame is requested, which always
                    // holds the magic byte and the first length byte.
                    readCount = PackageUtils.PackageMinSize - readOffset;
                }
                else if (readOffset < PackageUtils.MagicNumberSize + lengthSize)
                {
                    // Reached only for long length fields. A first length byte of 0x88 gives
                    // lengthSize 9, so the header runs to 10 bytes and its remainder is requested
                    // before the payload size is known.
                    readCount = PackageUtils.MagicNumberSize + lengthSize - readOffset;
                }
                else
                {
                    // Both sizes are decoded by now, because they are set after the read that
                    // carried readOffset past the length field. Example: a 200-byte payload has
                    // length field 0x81 0xC8, giving packageSize 1+2+200+1 = 204.
                    int packageSize = PackageUtils.MagicNumberSize + lengthSize + dataSize + PackageUtils.CheckSumSize;
                    if (packageSize > packageCount)
                    {
                        // A frame larger than the caller's buffer (1024 bytes when called from
                        // ReadData) is refused before its body is read.
                        Logger.Err(TAG, "ReadPackage error|packageSize=" + packageSize + ", packageCount=" + packageCount);
                        iret = -6;
                        goto Leave;
                    }

                    readCount = packageSize - readOffset;
                }

                try
                {
                    // After a 100 ms pause, the request is cut to BytesToRead, so Read only takes
                    // bytes already buffered. When nothing has arrived, readCount is 0 and the
                    // loop goes round again until data comes or the timeout hits.
                    System.Threading.Thread.Sleep(100);

                    // Modify avoid reading too quickly
                    readCount = (readCount > BytesToRead ? BytesToRead : readCount);
                }
                catch (Exception)
                {
                }

                if (Logger.DBG)
                {
                    Logger.Dbg(
                        TAG
                        , "ReadPackage debug"
                        + "|packageBuffer=" + packageBuffer
                        + ", readOffset=" + readOffset
                        + ", readCount=" + readCount
                    );
                }

                // Continue reading
                if (readCount >= 1)
                {
                    int readSum = -1;

                    try
                    {
                        // If Read throws, the method leaves with iret still -1 and readOk false,
                        // so it returns -1.
                        readSum = Read(packageBuffer, packageOffset + readOffset, readCount);
                    }
                    catch (Exception e)
                    {
                        Logger.Err(TAG, e.ToString());
                        readSum = -2;
                        // End reading
                        goto Leave;
                    }

                    if (readSum >= 1)
                    {
                        if (Logger.DBG)
                        {
                            Logger.Dbg(TAG, "ReadPackage debug|Read, readSum=" + readSum);
                        }

                        readOffset += readSum;

                        if (readOffset >= PackageUtils.PackageMinSize)
                        {
                            // Length's size must before dataSize
                            if (lengthSize < 0)
                            {
                                // With 5 bytes in, the first length byte is present, so the
                                // field's size is decoded here, once.
                                lengthSize = PackageUtils.GetLengthSize(packageBuffer[packageOffset + PackageUtils.MagicNumberSize]);
                                if (lengthSize < PackageUtils.LengthMinSize)
                                {
                                    Logger.Err(TAG, "ReadPackage error|lengthSize=" + lengthSize + ", packageBuffer=" + Utils.DumpToStr(packageBuffer, packageOffset, readOffset));
                                    iret = -4;
                                    goto Leave;
                                }
                            }
                            // Continue reading
                            if (readOffset >= (PackageUtils.MagicNumberSize + lengthSize))
                            {
                                if (dataSize < 0)
                                {
                                    // The length field is now complete, so BytesToLength can
                                    // decode the payload size from it; a size under two ends the
                                    // read with -5.
                                    dataSize = (int)PackageUtils.BytesToLength(packageBuffer, packageOffset + PackageUtils.MagicNumberSize, readOffset - PackageUtils.MagicNumberSize);
                                    if (dataSize < PackageUtils.DataMinSize)
                                    {
                                        Logger.Err(TAG, "ReadPackage error|length=" + dataSize + ", packageBuffer=" + Utils.DumpToStr(packageBuffer, packageOffset, readOffset));
                                        iret = -5;
                                        goto Leave;
                                    }
                                }

                                if (lengthSize > 0)
                                {
                                    if (dataSize > 1)
                                    {
                                        int packageSize = PackageUtils.MagicNumberSize + lengthSize + dataSize + PackageUtils.CheckSumSize;
                                        if (Logger.DBG)
                                        {
                                            Logger.Dbg(TAG, "ReadPackage debug|packageSize=" + packageSize + ", lengthSize=" + lengthSize + ", length=" + dataSize);
                                        }

                                        // End reading
                                        if (readOffset >= packageSize)
                                        {
                                            // Because each readCount was capped to the missing
                                            // bytes, readOffset equals packageSize when this break
                                            // is reached.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Only the break reaches this line, and every goto skips it, so readOk marks a fully
            // received frame.
            readOk = true;

        Leave:
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ReadPackage debug|readOk=" + readOk + ", iret=" + iret + ", readOffset=" + readOffset);

                if (readOffset > 0)
                {
                    string sPackageBuffer = Utils.DumpToStr(packageBuffer, packageOffset, readOffset);
                    Logger.Dbg(TAG, "ReadPackage dump|packageBuffer=" + sPackageBuffer);
                }
            }

            // A fully read frame must still pass ValidPackage, which checks the checksum and the
            // exact size. If it fails, iret stays -1.
            if (readOffset >= PackageUtils.PackageMinSize && readOk && PackageUtils.ValidPackage(packageBuffer, packageOffset, readOffset) == 0)
            {
                iret = readOffset;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(
                    TAG
                    , "ReadPackage leave"
                    + "|iret=" + iret
                );
            }

            return iret;
        }

        /// <summary>
        /// Returns the bytes written, which is the frame length rather than dataCount: a 2-byte
        /// payload gives 5. Returns -1 for bad arguments, when MakePackage refuses the input or
        /// when the write fails.
        /// </summary>
        public int WriteData(byte[] dataBuffer, int dataOffset, int dataCount, int timeout)
        {
            if (dataBuffer == null || dataBuffer.Length < 1) { return -1; }
            if (dataOffset < 0 || dataOffset >= dataBuffer.Length) { return -1; }
            if (dataCount < PackageUtils.DataMinSize || dataOffset + dataCount > dataBuffer.Length) { return -1; }

            if (Logger.DBG)
            {
                Logger.Dbg(
                    TAG
                    , "WriteData enter"
                    + "|dataBuffer=" + dataBuffer
                    + ", dataOffset=" + dataOffset
                    + ", dataCount=" + dataCount
                    + ", timeout=" + timeout
                );
            }

            int iret = -1;

            if (Logger.DBG)
            {
                string sdataBuffer = Utils.DumpToStr(dataBuffer, dataOffset, dataCount);
                Logger.Dbg(TAG, "WriteData dump|dataBuffer=" + sdataBuffer);
            }

            byte[] packageBuffer = PackageUtils.MakePackage(dataBuffer, dataOffset, dataCount);

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ReadData debug|MakePackage, packageBuffer=" + packageBuffer);
            }

            if (packageBuffer != null)
            {
                int packageOffset = 0;
                int packageCount = packageBuffer.Length;

                if (Logger.DBG)
                {
                    string spackageBuffer = Utils.DumpToStr(packageBuffer, packageOffset, packageCount);
                    Logger.Dbg(TAG, "WriteData dump|packageBuffer=" + spackageBuffer);
                }

                iret = WritePackage(packageBuffer, packageOffset, packageCount, timeout);
            }

            if (Logger.DBG)
            {
                Logger.Dbg(
                    TAG
                    , "WriteData leave"
                    + "|iret=" + iret
                );
            }

            return iret;
        }

        /// <summary>
        /// Every negative code from ReadPackage becomes -1 here; on success the caller gets the
        /// payload length.
        /// </summary>
        public int ReadData(byte[] dataBuffer, int dataOffset, int dataCount, int timeout)
        {
            if (dataBuffer == null || dataBuffer.Length < 1) { return -1; }
            if (dataOffset < 0 || dataOffset >= dataBuffer.Length) { return -1; }
            if (dataCount < PackageUtils.DataMinSize || dataOffset + dataCount > dataBuffer.Length) { return -1; }

            if (Logger.DBG)
            {
                Logger.Dbg(
                    TAG
                    , "ReadData enter"
                    + "|dataBuffer=" + dataBuffer
                    + ", dataOffset=" + dataOffset
                    + ", dataCount=" + dataCount
                    + ", timeout=" + timeout
                );
            }

            int iret = -1;

            // A private 1024-byte buffer receives the frame, so a reply frame over 1024 bytes ends
            // with -6 from ReadPackage.
            byte[] packageBuffer = new byte[1024];
            Array.Clear(packageBuffer, 0, packageBuffer.Length);
            int ires = ReadPackage(packageBuffer, 0, packageBuffer.Length, timeout);

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ReadData debug|ReadPackage, ires=" + ires);
            }

            if (ires > 0)
            {
                if (Logger.DBG)
                {
                    string spackageBuffer = Utils.DumpToStr(packageBuffer, 0, ires);
                    Logger.Dbg(TAG, "ReadData dump|packageBuffer=" + spackageBuffer);
                }

                // ParsePackage does no checks of its own, so it is called only after ReadPackage
                // has returned a positive, validated frame length.
                byte[] retBuffer = PackageUtils.ParsePackage(packageBuffer, 0, ires);

                if (Logger.DBG)
                {
                    Logger.Dbg(TAG, "ReadData debug|ParsePackage, loadBuffer=" + retBuffer);
                }

                // A payload longer than dataCount is not truncated; it is dropped and -1 is
                // returned. For example, a 10-byte payload with dataCount 8 fails.
                if (retBuffer != null && retBuffer.Length <= dataCount)
                {
                    if (Logger.DBG)
                    {
                        string sretBuffer = Utils.DumpToStr(retBuffer, 0, retBuffer.Length);
                        Logger.Dbg(TAG, "ReadData dump|loadBuffer=" + sretBuffer);
                    }

                    Array.Copy(retBuffer, 0, dataBuffer, dataOffset, retBuffer.Length);

                    iret = retBuffer.Length;
                }
            }

            if (Logger.DBG && iret > 0)
            {
                string sdataBuffer = Utils.DumpToStr(dataBuffer, dataOffset, iret);
                Logger.Dbg(TAG, "ReadData dump|dataBuffer=" + sdataBuffer);
            }

            if (Logger.DBG)
            {
                Logger.Dbg(
                    TAG
                    , "ReadData leave"
                    + "|iret=" + iret
                );
            }

            return iret;
        }

        /// <summary>
        /// Sends the out range as one frame, then waits for one reply frame and copies its payload
        /// into the in range. Returns the reply payload length, or -1 for invalid arguments or when
        /// either the write or the read fails.
        /// </summary>
        public int DoCommand(byte[] outBuffer, int outOffset, int outCount, byte[] inBuffer, int inOffset, int inCount, int timeout)
        {
            if (outBuffer == null || outBuffer.Length < 1) { return -1; }
            if (outOffset < 0 || outOffset >= outBuffer.Length) { return -1; }
            if (outCount < PackageUtils.DataMinSize || outOffset + outCount > outBuffer.Length) { return -1; }

            if (inBuffer == null || inBuffer.Length < 1) { return -1; }
            if (inOffset < 0 || inOffset >= inBuffer.Length) { return -1; }
            if (inCount < PackageUtils.DataMinSize || inOffset + inCount > inBuffer.Length) { return -1; }

            if (Logger.DBG)
            {
                Logger.Dbg(
                    TAG
                    , "DoCommand enter"
                    + "|outBuffer=" + outBuffer
                    + ", outOffset=" + outOffset
                    + ", outCount=" + outCount
                    + ", inBuffer=" + inBuffer
                    + ", inOffset=" + inOffset
                    + ", inCount=" + inCount
                    + ", timeout=" + timeout
                );
            }

            int iret = -1;

            if (Logger.DBG)
            {
                string soutBuffer = Utils.DumpToStr(outBuffer, outOffset, outCount);
                Logger.Dbg(TAG, "ReadData dump|outBuffer=" + soutBuffer);
            }

            int timeMark = Environment.TickCount;
            // timeMark is taken before the write so that the write's duration can be charged
            // against the caller's timeout.
            int outRes = WriteData(outBuffer, outOffset, outCount, 2000);

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ReadData debug|WriteData, outRes=" + outRes);
            }

            if (outRes > 0)
            {
                if (timeout > -1)
                {
                    // The reply gets only what remains: with timeout 500 and a write taking 120
                    // ms, ReadData gets 380. A write that runs over leaves 0, which ReadPackage
                    // still widens to 50 ms. A negative timeout passes through unchanged and means
                    // no limit.
                    timeout -= (Environment.TickCount - timeMark);
                    if (timeout < 0) { timeout = 0; }
                }
                int inRes = ReadData(inBuffer, inOffset, inCount, timeout);

                if (Logger.DBG)
                {
                    Logger.Dbg(TAG, "ReadData debug|ReadData, inRes=" + inRes);
                }

                iret = inRes;
            }

            if (Logger.DBG && iret > 0)
            {
                string sinBuffer = Utils.DumpToStr(inBuffer, inOffset, iret);
                Logger.Dbg(TAG, "ReadData dump|inBuffer=" + sinBuffer);
            }

            if (Logger.DBG)
            {
                Logger.Dbg(
                    TAG
                    , "DoCommand leave"
                    + "|iret=" + iret
                );
            }

            return iret;
        }
    }
}
