/*
 * Defines the node types of the USB device tree. DeviceCore carries the parent and child links,
 * identity strings, port location and raw USB descriptors, and UsbDevice, UsbHub and
 * HostController specialise it. Trees are rooted at HostController nodes. DeviceManager matches
 * UsbDevice and non-root UsbHub nodes by PortChain, and uses DriverKey and LocationInformation to
 * find a device to disable or enable. Clear recursively empties a subtree: it detaches the
 * children and restores each field it names to its construction default.
 */
using System;
using System.Collections.Generic;

namespace Hardware
{
    /**
     * <summary>USB设备基类</summary>
     */
    public class DeviceCore
    {
        /// <summary>
        /// 父设备或上一级设备，后者要求值需置空
        /// </summary>
        public DeviceCore ParentDevice { get; set; }
        /// <summary>
        /// 子设备或下一级设备
        /// </summary>
        public List<DeviceCore> ChildDevices { get; set; } = new List<DeviceCore>();
        /// <summary>
        /// 是否HUB设备类型
        /// </summary>
        public bool IsHub { get; set; }
        /// <summary>
        /// 设备路径
        /// </summary>
        public string DevicePath { get; set; } = string.Empty;
        /// <summary>
        /// 驱动器键，亦可称设备ID，为设备操作上下文传值
        /// </summary>
        public string DriverKey { get; set; } = string.Empty;
        /// <summary>
        /// 描述内容
        /// </summary>
        public string DeviceDescription { get; set; } = string.Empty;
        /// <summary>
        /// 端口号，该值一定要忠实于USB HUB/控制终端接收时返回的顺序
        /// </summary>
        public int PortNo { get; set; } = -1;
        /// <summary>
        /// 端口链路，生成方法为：若为根HUB，则为端口，结合设备实现或自定义串联起来的字符串
        /// </summary>
        public string PortChain { get; set; } = string.Empty;
        /// <summary>
        /// 用于显示设备在总线的具体位置信息。
        /// </summary>
        public string LocationInformation { get; set; } = string.Empty;
        /// <summary>
        /// 是否连接中。true：是，false：否。
        /// </summary>
        public bool IsConnected { get; set; }
        /// <summary>
        /// 状态信息
        /// </summary>
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// 速度数据信息
        /// </summary>
        public string Speed { get; set; } = string.Empty;
        /// <summary>
        /// 厂商信息
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;
        /// <summary>
        /// 设备实例ID
        /// </summary>
        public string InstanceId { get; set; } = string.Empty;
        /// <summary>
        /// 序列号
        /// </summary>
        public string SerialNumber { get; set; } = string.Empty;
        /// <summary>
        /// 产品描述
        /// </summary>
        public string Product { get; set; } = string.Empty;
        /// <summary>
        /// 容器ID。示例值：{C750421E-AF86-9314-C2BA-4674DA735A33}
        /// </summary>
        public string ContainerID { get; set; } = string.Empty;
        /// <summary>
        /// 设备描述内容列表
        /// </summary>
        public List<Win32API.UsbConfigurationDescriptor> ConfigurationDescriptor { get; } = new List<Win32API.UsbConfigurationDescriptor>();
        /// <summary>
        /// 接口描述内容列表
        /// </summary>
        public List<Win32API.UsbInterfaceDescriptor> InterfaceDescriptor { get; } = new List<Win32API.UsbInterfaceDescriptor>();
        /// <summary>
        /// 功能端点描述内容列表
        /// </summary>
        public List<Win32API.UsbEndpointDescriptor> EndpointDescriptor { get; } = new List<Win32API.UsbEndpointDescriptor>();
        /// <summary>
        /// HID描述符列表
        /// </summary>
        public List<Win32API.HidDescriptor> HidDescriptor { get; } = new List<Win32API.HidDescriptor>();
        /// <summary>
        /// 设备信息. <see cref="Win32API.UsbDeviceDescriptor"/>
        /// </summary>
        public Win32API.UsbDeviceDescriptor DeviceDescriptor { get; set; }
        /// <summary>
        /// usb连接信息
        /// </summary>
        public Win32API.UsbNodeConnectionInformationEx NodeConnectionInfo { get; set; }
        /// <summary>
        /// 释放设备内容数据
        /// </summary>
        public virtual void Clear()
        {
            // Detaches this node from its parent first. The parent's own child list is not touched
            // here, so a node leaves that list only when the parent's Clear empties it.
            ParentDevice = null;
            // ChildDevices has a public setter and may be null. Each child's subtree is cleared
            // depth-first before the list is emptied.
            if (ChildDevices != null)
            {
                foreach (var item in ChildDevices)
                {
                    item.Clear();
                }
                ChildDevices.Clear();
            }
            // The descriptor lists are getter-only and initialised at construction, so they are
            // never null and are cleared in place rather than replaced.
            DeviceDescriptor = null;
            ConfigurationDescriptor.Clear();
            InterfaceDescriptor.Clear();
            EndpointDescriptor.Clear();
            HidDescriptor.Clear();

            // Strings go back to string.Empty rather than null, matching their initializers, so
            // IsNullOrEmpty checks such as those in DeviceManager.Reset see a cleared node as
            // having no driver key or location.
            DevicePath = string.Empty;
            DriverKey = string.Empty;
            DeviceDescription = string.Empty;
            ContainerID = string.Empty;

            IsHub = false;
            // -1 is the construction default meaning no port number has been assigned.
            PortNo = -1;
            PortChain = string.Empty;
            LocationInformation = string.Empty;

            IsConnected = false;

            Status = string.Empty;
            Speed = string.Empty;
            Manufacturer = string.Empty;
            InstanceId = string.Empty;
            SerialNumber = string.Empty;
            Product = string.Empty;
        }
    }

    /**
     * <summary>USB设备类</summary>
     */
    public class UsbDevice : DeviceCore
    {
        public override void Clear()
        {
            base.Clear();
        }
    }

    /**
     * <summary>USB HUB类</summary>
     */
    public class UsbHub : DeviceCore
    {
        /// <summary>
        /// 支持端口数
        /// </summary>
        public int PortCount { get; set; } = -1;
        /// <summary>
        /// 主机供电
        /// </summary>
        public bool IsBusPowered { get; set; }
        /// <summary>
        /// 是否根HUB。即连接在主机上的HUB
        /// </summary>
        public bool IsRootHub { get; set; }

        /// <summary>
        /// 详细信息
        /// </summary>
        public Win32API.UsbNodeInformation NodeInformation { get; set; }
        /// <summary>
        /// Resets the hub-specific fields after the base clear; NodeInformation becomes a fresh
        /// default value.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            PortCount = -1;
            IsBusPowered = false;
            IsRootHub = false;
            NodeInformation = new Win32API.UsbNodeInformation();
        }
    }

    /**
     * <summary>主机控制终端</summary>
     */
    public class HostController : DeviceCore
    {
        /// <summary>
        /// Public field set to the host-controller interface GUID at construction, and set to it
        /// again by Clear.
        /// </summary>
        public Guid Guid = new Guid(Win32API.GUID_DEVINTERFACE_USB_HOST_CONTROLLER);
        public Guid InterfaceClassGuid { get; set; } = Guid.Empty;
        public override void Clear()
        {
            base.Clear();
            InterfaceClassGuid = Guid.Empty;
            Guid = new Guid(Win32API.GUID_DEVINTERFACE_USB_HOST_CONTROLLER);
        }
    }

}
