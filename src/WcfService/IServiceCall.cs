using System;
using System.Collections.Generic;
using System.Security.Authentication.ExtendedProtection;
using System.ServiceModel;

using EvdevanService;
using System.Net.Mail;

namespace WcfService
{
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IServiceCallback))]
    [ServiceKnownType(typeof(UsbStatus))]
    interface IServiceCall
    {
        [OperationContract]
        int UsbSoftReset(int devicesID);

        [OperationContract]
        int UsbSoftResetByPortChain(string portChain);

        [OperationContract]
        int UsbHardReset(int devicesID);

        [OperationContract]
        int UsbHardResetByPortChain(string portChain);

        [OperationContract]
        List<UsbStatus> GetUsbStatus();

        [OperationContract]
        int UsbRegisterListener();

        
        [OperationContract]
        int UsbUnregisterListener();

        [OperationContract]
        int SetLedStatus(int ledID, int status);


        [OperationContract]
        string ValidateConfiguration(String configFilePath);


        [OperationContract]
        int ExportConfiguration(String configFilePath);

        [OperationContract]
        int BoardConfiguration(String configFilePath);


        [OperationContract]
        String GetAmtConnectPort();


        [OperationContract]
        int GetAmtTransferStatus(int duration);


        [OperationContract]
        int KeepAlive();


    }

    [ServiceKnownType(typeof(UsbStatus))]
    interface IServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnChange(List<UsbStatus> usbTree);
    }
}
