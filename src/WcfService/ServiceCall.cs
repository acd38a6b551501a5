/*
 * Exposes the USB service to one WCF client session: each instance is created on the session's
 * first call, captures that client's duplex callback channel and registers itself with the
 * EvdevanService singleton, which returns the client index. Every request method follows one
 * pattern: set the in-call flag, forward to the singleton, log the full exception and rethrow only
 * its message as a FaultException, and clear the flag in finally. UsbRegisterListener and
 * UsbUnregisterListener toggle m_bCallback, which gates UsbEventCallback, the path the singleton
 * uses to push USB tree changes back to this client. Dispose unregisters and detaches the client
 * when WCF releases the session instance.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Evdevan.Utils;
using EvdevanService;

namespace WcfService
{
    /// <summary>
    /// PerSession gives each client session its own instance, and Multiple lets several calls on
    /// that session run on different threads at once, so the fields here can be touched
    /// concurrently.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ServiceCall : IServiceCall, IDisposable
    {
        private static readonly string TAG = "ServiceCall";

        /// <summary>
        /// Incoming message properties of the call that created the session; stored once in the
        /// constructor.
        /// </summary>
        private MessageProperties m_oMessageProperties;

        /// <summary>
        /// Client index handed out by AttachClient in the constructor; shown in the
        /// UsbEventCallback debug lines.
        /// </summary>
        private int m_iCallIndex = -1;
        public int Index { get { return m_iCallIndex; } }
        /// <summary>
        /// True between UsbRegisterListener and UsbUnregisterListener; UsbEventCallback delivers
        /// and retries only while it is set.
        /// </summary>
        private bool m_bCallback = false;
        private IServiceCallback m_oCallback;
        /// <summary>
        /// Set for the duration of each forwarded request; in this class it is read only for the
        /// debug log in UsbEventCallback.
        /// </summary>
        private bool m_bInCalling = false;

        /// <summary>
        /// Must run inside a WCF operation, since OperationContext.Current is only set during a
        /// call, and GetCallbackChannel needs a duplex contract. Attaching last means the singleton
        /// receives an instance whose callback channel is already captured.
        /// </summary>
        public ServiceCall()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "create enter|");
            }

            m_oMessageProperties = OperationContext.Current.IncomingMessageProperties;

            m_oCallback = OperationContext.Current.GetCallbackChannel<IServiceCallback>();

            m_iCallIndex = EvdevanService.EvdevanService.GetInstance().AttachClient(this);

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "create leave|");
            }
        }

        /// <summary>
        /// The finalizer only logs; deregistration from the singleton happens in Dispose.
        /// </summary>
        ~ServiceCall()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "destroy enter|");
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "destroy leave|");
            }
        }

        public void Dispose()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Dispose enter|");
            }

            // Unregistering first clears m_bCallback, so a retry loop in UsbEventCallback stops at
            // its next check before the client is detached.
            UsbUnregisterListener();
            EvdevanService.EvdevanService.GetInstance().DetachClient(this);

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Dispose leave|");
            }
        }

        public int UsbSoftReset(int devicesID)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbSoftReset enter|devicesID=" +
                        devicesID.ToString());
            }

            // The initial value is never returned: success overwrites it and any exception is
            // rethrown, so callers get either the singleton's code or a fault.
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            m_bInCalling = true;
            try
            {
                iret = EvdevanService.EvdevanService.GetInstance().UsbSoftReset(devicesID);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                // Only the message crosses the wire as a FaultException, which leaves the session
                // channel usable; the full stack trace stays in the local log.
                throw new FaultException(e.Message);
            }
            finally
            {
                // Cleared in finally so the flag resets on both success and failure.
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbSoftReset leave|iret=" +
                        iret.ToString());
            }

            return iret;
        }

        public int UsbSoftResetByPortChain(string portChain)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbSoftResetByPortChain enter|portChain=" + portChain);
            }

            int iret = Const.APP_ERR_INVALID_FUNCTION;
            m_bInCalling = true;
            try
            {
                // Same forwarding pattern as UsbSoftReset; the port-chain string is passed through
                // without checking.
                iret = EvdevanService.EvdevanService.GetInstance().UsbSoftResetByPortChain(portChain);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbSoftResetByPortChain leave|iret=" +
                        iret.ToString());
            }

            return iret;
        }

        public int UsbHardReset(int devicesID)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbHardReset enter|devicesID=" +
                        devicesID.ToString());
            }

            int iret = Const.APP_ERR_INVALID_FUNCTION;
            m_bInCalling = true;
            try
            {
                // Hard resets follow the same forwarding pattern as the soft ones, differing only
                // in which singleton method is called.
                iret = EvdevanService.EvdevanService.GetInstance().UsbHardReset(devicesID);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbHardReset leave|iret=" +
                        iret.ToString());
            }

            return iret;
        }

        public int UsbHardResetByPortChain(string portChain)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbHardResetByPortChain enter|portChain=" + portChain);
            }

            int iret = Const.APP_ERR_INVALID_FUNCTION;
            m_bInCalling = true;
            try
            {
                iret = EvdevanService.EvdevanService.GetInstance().UsbHardResetByPortChain(portChain);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbHardResetByPortChain leave|iret=" +
                        iret.ToString());
            }

            return iret;
        }

        public List<UsbStatus> GetUsbStatus()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetUsbStatus enter|");
            }

            // A null result from the singleton is passed straight to the client.
            List<UsbStatus> oret = null;
            m_bInCalling = true;
            try
            {
                oret = EvdevanService.EvdevanService.GetInstance().GetUsbStatus();
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                // Concatenating a List uses its default ToString, so this log line shows the type
                // name, not the devices.
                Logger.Dbg(TAG, "GetUsbStatus leave|oret=" +
                        oret);
            }

            return oret;
        }

        public int SetLedStatus(int ledID, int status)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "SetLedStatus enter|ledID=" +
                        ledID.ToString() + ", status=" + status.ToString());
            }

            int iret = Const.APP_ERR_INVALID_FUNCTION;
            m_bInCalling = true;
            try
            {
                // ledID and status are forwarded unchanged; no range check happens here.
                iret = EvdevanService.EvdevanService.GetInstance().SetLedStatus(ledID, status);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "SetLedStatus leave|iret=" +
                        iret.ToString());
            }

            return iret;
        }

        public string ValidateConfiguration(string configFilePath)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ValidateConfiguration enter|configFilePath=" +
                        configFilePath);
            }

            string sret = string.Empty;
            m_bInCalling = true;
            try
            {
                // The result string is returned and logged exactly as the singleton produced it.
                sret = EvdevanService.EvdevanService.GetInstance().ValidateConfiguration(configFilePath);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ValidateConfiguration leave|sret=" + sret);
            }

            return sret;
        }

        public int ExportConfiguration(string configFilePath)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ExportConfiguration enter|configFilePath=" +
                        configFilePath);
            }

            int iret = Const.APP_ERR_INVALID_FUNCTION;
            m_bInCalling = true;
            try
            {
                // Export and board configuration pass the file path to the singleton unchanged;
                // this class opens no file itself.
                iret = EvdevanService.EvdevanService.GetInstance().ExportConfiguration(configFilePath);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ExportConfiguration leave|iret=" +
                        iret.ToString());
            }

            return iret;
        }

        public int BoardConfiguration(string configFilePath)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "BoardConfiguration enter|configFilePath=" + configFilePath);
            }

            int iret = Const.APP_ERR_INVALID_FUNCTION;
            m_bInCalling = true;
            try
            {
                iret = EvdevanService.EvdevanService.GetInstance().BoardConfiguration(configFilePath);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "BoardConfiguration leave|iret=" +
                        iret.ToString());
            }

            return iret;
        }

        public int UsbRegisterListener()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbRegisterListener enter|");
            }

            int iret = Const.APP_ERR_INVALID_FUNCTION;
            m_bInCalling = true;
            try
            {
                // The flag is set before registering, so an event the singleton sends as soon as
                // registration completes already finds delivery enabled in UsbEventCallback.
                m_bCallback = true;
                // Passes this instance, so the singleton can later call UsbEventCallback on it.
                iret = EvdevanService.EvdevanService.GetInstance().UsbRegisterListener(this);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbRegisterListener leave|iret=" +
                        iret.ToString());
            }

            return iret;
        }

        public int UsbUnregisterListener()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbUnregisterListener enter|");
            }

            int iret = Const.APP_ERR_INVALID_FUNCTION;
            m_bInCalling = true;
            try
            {
                // Clearing the flag before unregistering ends any pending retry loop in
                // UsbEventCallback at its next check, even while the singleton still holds this
                // listener.
                m_bCallback = false;
                iret = EvdevanService.EvdevanService.GetInstance().UsbUnregisterListener(this);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbUnregisterListener leave|iret=" +
                        iret.ToString());
            }

            return iret;
        }

        /* 此接口用过服务主动调用客户端，客户端不能同时阻在调用此接口和自身主动调用服务，否则下次再调此回调客户端就会抛异常 */
        public void UsbEventCallback(List<UsbStatus> usbTree)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbEventCallback enter|usbTree=" +
                        usbTree);
            }

            // The lock serialises deliveries to this client: a second event waits until the first
            // has been delivered or delivery is turned off.
            lock (this)
            {
                bool logicRet = false;
                // Loops until OnChange succeeds or m_bCallback is cleared; if the flag is already
                // false on entry, nothing is sent. While a client keeps failing and stays
                // registered, the calling thread remains here, retrying once a second.
                while (m_bCallback && !logicRet)
                {
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "UsbEventCallback debug|ClientIndex=" + Index.ToString() + ", InCalling=" + m_bInCalling.ToString());
                    }

                    {
                        // Monitor locks are reentrant, so taking the same lock again on this
                        // thread succeeds at once.
                        lock (this)
                        {
                            if (Logger.DBG)
                            {
                                Logger.Dbg(TAG, "UsbEventCallback debug|callback bgn, ClientIndex="+ Index.ToString());
                            }

                            try
                            {
                                // When no callback channel was captured, the null-conditional call
                                // does nothing and the loop still ends as delivered.
                                m_oCallback?.OnChange(usbTree);
                                logicRet = true;
                            }
                            catch (Exception)
                            {
                                // Any failure of the client call is swallowed; the one-second
                                // pause paces the next attempt.
                                ServiceCall.Sleep(1000);
                            }

                            if (Logger.DBG)
                            {
                                Logger.Dbg(TAG, "UsbEventCallback debug|callback end, ClientIndex=" + Index.ToString());
                            }
                        }
                    }
                }
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbEventCallback leave|");
            }
        }

        /// <summary>
        /// Pauses the current thread and ignores any exception Thread.Sleep raises, such as an
        /// interrupt, so the retry loop carries on.
        /// </summary>
        private static void Sleep(int milliSecond)
        {
            try
            {
                System.Threading.Thread.Sleep(milliSecond);
            }
            catch (Exception)
            {
            }
        }

        public string GetAmtConnectPort()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetAmtConnectPort enter|");
            }

            string sret = string.Empty;
            m_bInCalling = true;
            try
            {
                // Returns the singleton's port string as is.
                sret = EvdevanService.EvdevanService.GetInstance().GetAmtConnectPort();
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetAmtConnectPort leave|sret=" + sret);
            }

            return sret;
        }

        public int GetAmtTransferStatus(int duration)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetAmtTransferStatus enter|duration=" +
                        duration.ToString());
            }

            // Defaults to Const.UNKNOWN rather than an APP_ERR code; as elsewhere, it is replaced
            // by the singleton's result or the method throws.
            int iret = Const.UNKNOWN;
            m_bInCalling = true;
            try
            {
                // duration is forwarded unchanged; its unit and meaning are decided by the
                // singleton.
                iret = EvdevanService.EvdevanService.GetInstance().GetAmtTransferStatus(duration);
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
                throw new FaultException(e.Message);
            }
            finally
            {
                m_bInCalling = false;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetAmtTransferStatus leave|iret=" +
                        iret.ToString());
            }

            return iret;
        }

        /// <summary>
        /// Answers at once with APP_ERR_SUCCESS without touching the singleton or m_bInCalling.
        /// </summary>
        public int KeepAlive()
        {
            return Const.APP_ERR_SUCCESS;
        }
    }
}
