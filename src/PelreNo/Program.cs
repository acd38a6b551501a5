/*
 * Runs the program as a Windows service. On start it refuses unsupported processors, loads
 * config.xml with config.xsd from the program folder, opens a WCF host and subscribes to device
 * changes from two sources: service-control device events and WMI plug-in and plug-out watchers.
 * Control device events restart a one-shot two-second timer, so a burst of them collapses into one
 * TimeoutEventHandler run. The WMI callback rescans PnP devices and runs the same handler at once,
 * but only when the service reports a change. That handler clears the device tree and forwards the
 * event to both the service and the named-pipe agent; OnStop tears all of this down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceModel;
using System.ServiceProcess;
using EvdevanService;
using Hardware;
using Evdevan.Utils;
using USB;

namespace PelreNo
{
    /// <summary>
    /// Hands the single ServiceMain instance to the service control manager. ServiceBase.Run blocks
    /// until the service stops.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ServiceMain() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }

    public class ServiceMain : ServiceBase
    {
        private static readonly String TAG = "ServiceMain";

        private System.ComponentModel.IContainer components = null;

        private ServiceHost m_oServiceHost = null;
        /// <summary>
        /// Owns the two WMI watchers; OnStart attaches them and OnStop removes them.
        /// </summary>
        private WmiUsb m_oWmiUsb = new WmiUsb();
        /// <summary>
        /// Storing the delegate keeps it referenced for the service's lifetime, so the garbage
        /// collector cannot reclaim it while it is registered as the control handler.
        /// </summary>
        private Win32API.ServiceControlHandlerEx m_oEventHandle;
        private IntPtr m_pStatusHandle = IntPtr.Zero;
        private IntPtr m_pNotifyHandle = IntPtr.Zero;
        /// <summary>
        /// This is a one-shot 2000 ms timer, because AutoReset is turned off in the constructor.
        /// Each Stop then Start in EventHandler restarts the full interval.
        /// </summary>
        private System.Timers.Timer m_oTimer = new System.Timers.Timer(2000);
        

        public ServiceMain()
        {
            // This must run before WinAppLogger.Init, which reads the ServiceName it sets.
            InitializeComponent();

            m_oTimer.AutoReset = false;
            m_oTimer.Elapsed += TimeoutEventHandler;

            // Logger flags are read here, before OnStart, so every Logger.DBG check in OnStart
            // already reflects the configuration.
            Logger.Init(null);
            WinAppLogger.Init(ServiceName);
        }

        protected override void OnStart(string[] args)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "OnStart enter|args=" + (args == null ? null : args.ToString()));
                foreach (string arg in args)
                {
                    Logger.Dbg(TAG, "OnStart debug|arg=" + arg );
                }
            }

            // With its default argument the filter returns processors that fail the vendor check,
            // so any such processor aborts start-up with a NotSupportedException naming the first
            // one. If the WMI query fails, the list is empty and start-up continues.
            List<WmiApi.ProcessorInfo> infos = WmiApi.FilterIntelProcessor();
            if (infos.Any())
            {
                throw new NotSupportedException(String.Format(Res.Res.ExceptionMessage_NotSupported_Processor, infos[0].Name));
            }

            // Closes a host left from an earlier start before a new one replaces it.
            if (m_oServiceHost != null)
            {
                m_oServiceHost.Close();
            }

            String cfgFile = System.Windows.Forms.Application.StartupPath + "\\config.xml";
            String xsdFile = System.Windows.Forms.Application.StartupPath + "\\config.xsd";
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "OnStart debug|xml=" + cfgFile + ", xsd=" + xsdFile);
            }
            EvdevanService.EvdevanService.Init(cfgFile, xsdFile);

            m_oServiceHost = new ServiceHost(typeof(WcfService.ServiceCall));
            if (m_oServiceHost != null)
            {
                m_oServiceHost.Open();
            }

            m_oEventHandle = new Win32API.ServiceControlHandlerEx(EventHandler);
            // The control handler is registered first because the status handle it returns is what
            // device notifications are registered against.
            m_pStatusHandle = DeviceManager.RegisterServiceCtrlHandler(ServiceName, m_oEventHandle);
            m_pNotifyHandle = DeviceManager.RegisterDeviceNotification(m_pStatusHandle);

            // Creation and deletion events both go to the same callback, with WMI polling every
            // three seconds.
            m_oWmiUsb.AddUSBEventWatcher(new EventArrivedEventHandler(USBEventHandlerCallBack)
                                        , new EventArrivedEventHandler(USBEventHandlerCallBack)
                                        , new TimeSpan(0, 0, 3));
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "OnStart leave|");
            }
        }

        protected override void OnStop()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "OnStop enter|");
            }

            if (m_oWmiUsb != null)
            {
                m_oWmiUsb.RemoveUSBEventWatcher();
            }
            DeviceManager.UnregisterNotification(m_pNotifyHandle);

            if (m_oServiceHost != null)
            {
                m_oServiceHost.Close();
            }
            EvdevanService.EvdevanService.Uninit();

            // Stopping the timer cancels any refresh still waiting on the two-second interval.
            m_oTimer.Stop();

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "OnStop leave|");
            }
        }

        protected override void OnPause()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "OnPause enter|");
            }

            base.OnPause();

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "OnPause leave|");
            }
        }

        protected override void OnContinue()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "OnContinue enter|");
            }

            base.OnContinue();
            
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "OnContinue leave|");
            }
        }

        /// <summary>
        /// This runs on a timer thread after the two-second wait, or directly from the WMI callback
        /// with null arguments. Each consumer is called in its own try, so a failure in one is
        /// logged through Logger.Err and does not skip the other.
        /// </summary>
        public void TimeoutEventHandler(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "TimeoutEventHandler enter|source=" + (source == null ? null : source.ToString()) + ", e=" + (e == null ? null : e.ToString()));
            }

            try
            {
                DeviceManager.ClearDeviceTree();
                EvdevanService.EvdevanService.GetInstance().DoDeviceEvent(null);
            }
            catch (Exception ex)
            {
                Logger.Err(TAG, ex.ToString());
            }

            try
            {
                NamedPipeAgent.GetInstance().DoDeviceEvent(null);
            }
            catch (Exception ex)
            {
                Logger.Err(TAG, ex.ToString());
            }
            
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "TimeoutEventHandler leave|");
            }
        }

        private void USBEventHandlerCallBack(Object sender, EventArrivedEventArgs e)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "USBEventHandlerCallBack enter|");
            }
            ManagementEventWatcher pluginwatcher = null;
            // Both event classes select the watcher that fired. Any other class leaves it null,
            // and the callback only logs.
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                pluginwatcher = sender as ManagementEventWatcher;
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                pluginwatcher = sender as ManagementEventWatcher;
            }
            if (pluginwatcher != null)
            {
                // The firing watcher stays stopped through the rescan and a further 200 ms, so no
                // events reach this callback from it in that time.
                pluginwatcher.Stop();
                if (Logger.DBG)
                {
                    Logger.Dbg(TAG, "USBEventHandlerCallBack debug|find a device event");
                }

                bool bDeviceChanged = false;
                try
                {
                    // Zero IDs and an empty GUID select every PnP entity whose ID carries a
                    // VID_xxxx&PID_xxxx pair.
                    List<PnPEntityInfo> oPnPEntityInfos = WmiUsb.GetPNPDeviceList(0, 0, Guid.Empty);
                    if (Logger.DBG && oPnPEntityInfos.Any())
                    {
                        foreach (PnPEntityInfo pnpei in oPnPEntityInfos)
                        {
                            Logger.Dbg(TAG, "RefreshPnPEntityInfos debug|WhoPnPEntity, pnpeis=" + (pnpei == null? null : pnpei.ToString()));
                        }
                    }
                    // Only a change reported by the service clears its cached entity list and
                    // triggers a refresh. An exception in the scan is logged and treated as no
                    // change.
                    if (EvdevanService.EvdevanService.GetInstance().IsDeviceChanged(oPnPEntityInfos))
                    {
                        EvdevanService.EvdevanService.GetInstance().ClearPnPEntityInfos();
                        bDeviceChanged = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Err(TAG, ex.ToString());
                }
                
                if(bDeviceChanged)
                {
                    // Stops the timer so a pending control-event refresh does not repeat the run
                    // made here synchronously.
                    m_oTimer.Stop();
                    TimeoutEventHandler(null, null);
                }

                Sleep(200);
                pluginwatcher.Start();
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "USBEventHandlerCallBack leave|");
            }
        }

        /// <summary>
        /// This is the callback for the registered control handler, and it returns CR_SUCCESS for
        /// every control code, known or not. PAUSE, CONTINUE and INTERROGATE only log, STOP and
        /// SHUTDOWN call Stop (which runs OnStop), and unknown codes are logged as errors.
        /// </summary>
        public Int32 EventHandler(
            Int32 control,
            Int32 eventType,
            IntPtr eventData,
            IntPtr context)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "EventHandler enter|control=" + control.ToString() + ", eventType=" + eventType.ToString() + ", eventData=" + eventData.ToString() + ", context=" + context.ToString());
            }

            int iRet = Win32API.CR_SUCCESS;
            switch (control)
            {
                case Win32API.SERVICE_CONTROL_STOP:
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "EventHandler debug|STOP");
                    }
                    Stop();
                    break;

                case Win32API.SERVICE_CONTROL_PAUSE:
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "EventHandler debug|PAUSE");
                    }
                    break;

                case Win32API.SERVICE_CONTROL_CONTINUE:
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "EventHandler debug|CONTINUE");
                    }
                    break;

                case Win32API.SERVICE_CONTROL_INTERROGATE:
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "EventHandler debug|INTERROGATE");
                    }
                    break;

                case Win32API.SERVICE_CONTROL_SHUTDOWN:
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "EventHandler debug|SHUTDOWN");
                    }
                    Stop();
                    break;

                case Win32API.SERVICE_CONTROL_DEVICEEVENT:
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "EventHandler debug|DEVICEEVENT");
                    }
                    // Stop then Start restarts the two-second countdown, so events less than two
                    // seconds apart produce one TimeoutEventHandler run. For example, events at 0
                    // s, 1 s and 1.5 s lead to a single run at 3.5 s.
                    m_oTimer.Stop();
                    m_oTimer.Start();
                    break;

                default:
                    Logger.Err(TAG, "EventHandler error|control=" + control.ToString());
                    break;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "EventHandler leave|iret=" + iRet.ToString());
            }

            return iRet;
        }

        /// <summary>
        /// Ignores any exception from Thread.Sleep, so an interrupt or bad value cannot escape the
        /// WMI callback.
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

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = Settings.ServiceName;
        }
    }
}
