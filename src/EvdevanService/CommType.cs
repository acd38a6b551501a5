using System.IO.Ports;
using System.Management;
using System.ServiceProcess;
using System.Timers;




namespace EvdevanService
{
    public enum CommType 
    { 
        None,
        SerialPort,
        IIC
    }

}
