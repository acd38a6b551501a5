/*
 * Checks through the WCF contract that the USB tree matches the sample devices and the shipped
 * configuration. It also checks that reset and LED calls reach the simulated hardware. Each test
 * connects its own client and aborts it at the end. The effects of the calls show up in the
 * service's console output, which the shared RunningService collects. AssertOutput looks only at
 * text written after its calls began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using WcfService;
using Xunit;

namespace Tests
{
    [Collection("service")]
    public class HardwareTests
    {
        private readonly RunningService m_oService;

        public HardwareTests(RunningService service) { m_oService = service; }

        public static IEnumerable<UsbStatus> Flatten(IEnumerable<UsbStatus> tree)
        {
            // Lists a tree depth first, each node before its descendants. A controller with one
            // root hub holding two ports gives the controller, the root hub, then the two ports.
            return tree.SelectMany(x => new[] { x }.Concat(Flatten(x.Childs)));
        }

        /// <summary>Runs the calls, then waits for the given lines, in order, in the output they wrote.</summary>
        private void AssertOutput(Action calls, params string[] lines)
        {
            // Taking the length before the calls keeps output from earlier tests and calls out of
            // the search.
            int mark = m_oService.OutputLength;
            calls();
            bool found = RunningService.WaitFor(() =>
            {
                var text = m_oService.OutputSince(mark);
                int at = 0;
                foreach (var line in lines)
                {
                    // Each search starts where the previous line was found, so the lines must
                    // appear in the given order.
                    at = text.IndexOf(line, at);
                    if (at < 0) { return false; }
                }
                return true;
            }, 10000);
            Assert.True(found, "expected " + string.Join(" / ", lines) + " in: " + m_oService.OutputSince(mark));
        }

        [Fact]
        public void TheUsbTreeShowsPortsHubsStatusesAndTheConfiguredIds()
        {
            var client = m_oService.Connect();
            var tree = client.GetUsbStatus();
            ((IClientChannel)client).Abort();

            var controller = Assert.Single(tree);
            Assert.Equal(Const.USB_TYPE_CONTROLLER, controller.DeviceType);
            Assert.Equal("Intel(R) USB 3.0 eXtensible Host Controller", controller.DeviceDescription);
            var rootHub = Assert.Single(controller.Childs);
            Assert.Equal(Const.USB_TYPE_ROOT_HUB, rootHub.DeviceType);
            Assert.Equal(new[] { "1-1", "1-2", "1-3", "1-4" }, rootHub.Childs.Select(x => x.PortChain));

            var hub = rootHub.Childs[1];
            Assert.Equal(Const.USB_TYPE_HUB, hub.DeviceType);
            Assert.Equal(Const.NORMAL, hub.Status);
            Assert.Equal(new[] { "1-2-1", "1-2-2", "1-2-3", "1-2-4" }, hub.Childs.Select(x => x.PortChain));

            // Each node is keyed by its port chain and device type joined with a slash.
            // ToDictionary throws on a repeated key, so every such pair in the tree must be
            // unique.
            var all = Flatten(tree).ToDictionary(x => x.PortChain + "/" + x.DeviceType);
            var keyboard = all["1-1/" + Const.USB_TYPE_DEVICE];
            Assert.Equal("USB Input Device", keyboard.DeviceDescription);
            Assert.Equal(1, keyboard.ConnectionStatus);
            Assert.Equal(Const.NORMAL, keyboard.Status);
            // The id, MCU and pin match the ID, MCU and PIN of the shipped configuration's USB
            // entries.
            Assert.Equal(new[] { 1, 1, 10 }, new[] { keyboard.DeviceID, keyboard.Mcu, keyboard.Pin });
            Assert.Equal(new[] { 2, 1, 11 }, new[] { all["1-2-1/4"].DeviceID, all["1-2-1/4"].Mcu, all["1-2-1/4"].Pin });
            Assert.Equal(new[] { 3, 2, 20 }, new[] { all["1-4/4"].DeviceID, all["1-4/4"].Mcu, all["1-4/4"].Pin });
            // A device with no interface descriptors is in error; an empty port is unknown.
            Assert.Equal(Const.ERROR, all["1-2-3/4"].Status);
            // An empty port still appears in the tree, with connection status 0 and id -1.
            Assert.Equal(0, all["1-3/4"].ConnectionStatus);
            Assert.Equal(Const.UNKNOWN, all["1-3/4"].Status);
            Assert.Equal(-1, all["1-3/4"].DeviceID);
        }

        [Fact]
        public void ASoftResetDisablesAndEnablesTheDevice()
        {
            var client = m_oService.Connect();
            AssertOutput(() => Assert.Equal(0, client.UsbSoftReset(1)),
                "USB 1-1 USB\\VID_046D&PID_C31C\\1-1: disabled", "USB 1-1 USB\\VID_046D&PID_C31C\\1-1: enabled");
            AssertOutput(() => Assert.Equal(0, client.UsbSoftResetByPortChain("1-2-1")),
                "USB 1-2-1 USB\\VID_0781&PID_5567\\4C530001: disabled", "USB 1-2-1 USB\\VID_0781&PID_5567\\4C530001: enabled");

            // A reset returns 0 on success and 1 for the empty port 1-3 and for the hub 1-2.
            Assert.Equal(1, client.UsbSoftResetByPortChain("1-3"));
            Assert.Equal(1, client.UsbSoftResetByPortChain("1-2"));
            // An id that is not configured has no port chain: the reset fails with an error code.
            Assert.Equal(1, client.UsbSoftReset(9));
            ((IClientChannel)client).Abort();
        }

        [Fact]
        public void TheSerialMcuSetsLedsAndCutsPower()
        {
            var client = m_oService.Connect();
            AssertOutput(() =>
            {
                // The serial MCU reports each pin change as a COM2 line, and LED 1 acts on pin 30.
                Assert.Equal(0, client.SetLedStatus(1, Const.LED_FLASH));
                Assert.Equal(0, client.SetLedStatus(1, Const.LED_OFF));
            }, "COM2: pin 30 flash", "COM2: pin 30 off");
            Assert.Equal(1, client.SetLedStatus(9, Const.LED_ON));

            // A hard reset switches the port's pin off and then on, and port 1-2-1 is on pin 11.
            AssertOutput(() => Assert.Equal(0, client.UsbHardResetByPortChain("1-2-1")), "COM2: pin 11 off", "COM2: pin 11 on");
            Assert.Equal(1, client.UsbHardResetByPortChain("1-3"));
            Assert.Equal(1, client.UsbHardReset(9));
            ((IClientChannel)client).Abort();
        }

        [Fact]
        public void TheIicMcuSetsLedsAndCutsPower()
        {
            var client = m_oService.Connect();
            // USB id 3 and LED 2 are both on MCU 2, whose changes appear as IIC MCU lines rather
            // than COM2 lines.
            AssertOutput(() => Assert.Equal(0, client.UsbHardReset(3)), "IIC MCU: pin 20 off", "IIC MCU: pin 20 on");
            AssertOutput(() => Assert.Equal(0, client.SetLedStatus(2, Const.LED_ON)), "IIC MCU: pin 31 on");
            ((IClientChannel)client).Abort();
        }
    }
}
