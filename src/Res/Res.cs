/*
 * Holds the fixed English text the program shows or throws. This covers parameter names paired
 * with messages for unsupported processors, missing or repeated configuration entries and invalid
 * field values. It also holds the command help and unsupported-command replies, the command log
 * format, USB status labels and configuration validation errors.
 */
using System;

namespace Res
{
    /// <summary>
    /// Format strings take their argument as {0}; the ParamName entries name the parameter the
    /// matching message refers to.
    /// </summary>
    public class Res
    {
        public static readonly String ExceptionParamName_NotSupported = "NotSupported";

        /// <summary>
        /// The service start-up check fills this with the Name of the first unsupported processor,
        /// giving Not supported Processor, Processor=&lt;name&gt;.
        /// </summary>
        public static readonly String ExceptionMessage_NotSupported_Processor = "Not supported Processor, Processor={0}";

        public static readonly String ExceptionParamName_Find = "Find";

        public static readonly String ExceptionMessage_Find_NoFindMcu = "No find Mcu, id={0}";

        public static readonly String ExceptionParamName_Repeated = "Repeated";

        public static readonly String ExceptionMessage_Repeated_FindMcu = "Find repeated McuCfg, id={0}";

        public static readonly String ExceptionMessage_Repeated_FindAmt = "Find repeated AmtCfg, id={0}";

        public static readonly String ExceptionMessage_Repeated_FindUsb = "Find repeated UsbCfg, id={0}";

        /// <summary>
        /// Unlike the id-based repeated messages above, this and the two PIN messages carry the
        /// duplicated value itself.
        /// </summary>
        public static readonly String ExceptionMessage_Repeated_FindUsbPhysicalPath = "Find repeated USB PhysicalPath, PhysicalPath={0}";

        public static readonly String ExceptionMessage_Repeated_FindUsbPIN = "Find repeated USB PIN, PIN={0}";

        public static readonly String ExceptionMessage_Repeated_FindLed = "Find repeated LedCfg, id={0}";

        public static readonly String ExceptionMessage_Repeated_FindLedPIN = "Find repeated LED PIN, PIN={0}";
        
        public static readonly String ExceptionParamName_Name = "Name";

        public static readonly String ExceptionMessage_Name_Error = "Name can't be {0}";
        
        public static readonly String ExceptionParamName_Speed = "Speed";

        public static readonly String ExceptionMessage_Speed_Error = "Speed can't be {0}";

        public static readonly String ExceptionParamName_DataBits = "DataBits";

        public static readonly String ExceptionMessage_DataBits_Error = "DataBits can't be {0}";

        public static readonly String ExceptionParamName_StopBits = "StopBits";

        public static readonly String ExceptionMessage_StopBits_Error = "StopBits can't be {0}";

        public static readonly String ExceptionParamName_Parity = "Parity";

        public static readonly String ExceptionMessage_Parity_Error = "Parity can't be {0}";

        public static readonly String ExceptionParamName_PIN = "PIN";

        public static readonly String ExceptionMessage_PIN_Error = "PIN can't be {0}";

        public static readonly String ExceptionParamName_ID = "ID";

        public static readonly String ExceptionMessage_ID_Error = "ID can't be {0}";

        public static readonly String ExceptionParamName_MCU = "MCU";

        public static readonly String ExceptionMessage_MCU_Error = "MCU can't be {0}";

        public static readonly String ExceptionParamName_PhysicalPath = "PhysicalPath";

        public static readonly String ExceptionMessage_PhysicalPath_Error = "PhysicalPath can't be {0}";

        /// <summary>
        /// Each command sits on its own CRLF-terminated line, followed by the arguments it takes.
        /// The last line lists the status codes 0 off, 1 on and 2 flash.
        /// </summary>
        public static readonly String AmtHelpMessage =
                                                     "evdevanGetAmtConnectPort\r\n"
                                                   + "evdevanGetAmtTransferStatus duration\r\n"
                                                   + "evdevanExportConfiguration ConfigFile\r\n"
                                                   + "evdevanValidateConfiguration ConfigFile\r\n"
                                                   + "evdevanBoardConfiguration ConfigFile\r\n"
                                                   + "evdevanGetUSBStatus\r\n"
                                                   + "evdevanUSBHardReset id\r\n"
                                                   + "evdevanUSBHardResetByPortChain PortChain\r\n"
                                                   + "evdevanUSBSoftReset id\r\n"
                                                   + "evdevanUSBSoftResetByPortChain PortChain\r\n"
                                                   + "evdevanSetLedStatus id status[0:Off, 1:On, 2:Flash]\r\n";

        public static readonly String AmtUnsupportMessage = "Unsupported Command.";

        /// <summary>
        /// {0} is the command and {1} its result, written on two CRLF-separated lines.
        /// </summary>
        public static readonly String AmtCmdWinAppLogFmt = "Command: {0}\r\nResult: {1}";

        /// <summary>
        /// These are the text labels for USB device states, from Normal through Unknown.
        /// </summary>
        public static readonly String UsbStatusNormal = "Normal";

        public static readonly String UsbStatusConnected = "Connected";

        public static readonly String UsbStatusError = "Error";

        public static readonly String UsbStatusDisconnected = "Disconnected";

        public static readonly String UsbStatusInvalid = "Invalid";

        public static readonly String UsbStatusUnknown = "Unknown";

        public static readonly String SdkUnsupportMessage = "Unsupported API.";

        /// <summary>
        /// These are the messages for configuration validation: one for an unknown failure and one
        /// for a bad file name.
        /// </summary>
        public static readonly String ValidateConfiguration_Error_Unknown = "Unknown Error.";

        public static readonly String ValidateConfiguration_Error_FileName = "File Name Error.";
    }
}
