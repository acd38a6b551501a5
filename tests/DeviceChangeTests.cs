/*
 * Checks that two kinds of listener receive the USB tree when a device line is added to or removed
 * from devices.txt in the service folder. One listener is a WCF callback client and the other is a
 * named-pipe client. The test also checks that once both have unregistered, neither receives
 * anything more. It only edits the file and waits on the Listener queue and on the pipe's callback
 * stream.
 */
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    [Collection("service")]
    public class DeviceChangeTests
    {
        private readonly RunningService m_oService;

        public DeviceChangeTests(RunningService service) { m_oService = service; }

        [Fact]
        public async Task ListenersGetTheTreeWhenADeviceIsPluggedOrUnplugged()
        {
            var devices = Path.Combine(m_oService.Folder, "devices.txt");
            var original = File.ReadAllText(devices);
            var listener = new Listener();
            var client = m_oService.Connect(listener);
            try
            {
                using (var pipe = new PipeClient())
                {
                    Assert.Equal(0, client.UsbRegisterListener());
                    // Registering is followed by a first tree, and any tree passes here.
                    Assert.NotNull(listener.Trees.Take(t => true, 10000));
                    Assert.Equal("0", pipe.Call(4, "").Text);
                    Assert.Contains("PortChain:1-3\n", pipe.ReadCallback().Text);

                    File.WriteAllText(devices, original + "device 1-3 class=00 vid=1234 pid=5678 interfaces=03 desc=\"Plugged Device\" product=\"Plugged\"\n");
                    // Take drops the trees that came before the edit, so the wait ends only on a
                    // tree in which port 1-3 holds the new device.
                    Assert.NotNull(listener.Trees.Take(t => HardwareTests.Flatten(t).Any(x => x.PortChain == "1-3" && x.DeviceDescription == "Plugged Device"), 15000));
                    Assert.Contains("PortChain:1-3\nMcu:-1\nPin:-1\nPhysicalPath:\nVendorID:0000\nProductID:0000\nDeviceDescription:Plugged Device\nConnectionStatus:1\n", pipe.ReadCallback().Text);

                    File.WriteAllText(devices, original);
                    Assert.NotNull(listener.Trees.Take(t => HardwareTests.Flatten(t).Any(x => x.PortChain == "1-3" && x.ConnectionStatus == 0), 15000));
                    Assert.Contains("PortChain:1-3\nMcu:-1\nPin:-1\nPhysicalPath:\nVendorID:0000\nProductID:0000\nDeviceDescription:\nConnectionStatus:0\n", pipe.ReadCallback().Text);

                    Assert.Equal(0, client.UsbUnregisterListener());
                    Assert.Equal("0", pipe.Call(5, "").Text);
                    var next = Task.Run(() => pipe.ReadCallback());
                    File.WriteAllText(devices, original + "device 1-3 class=00 vid=1234 pid=5678 interfaces=03 desc=\"Plugged Device\"\n");
                    // After unregistering, no tree comes within 6 seconds, so Take returns null.
                    // The pipe read started before the edit must still be waiting 100 ms after
                    // that.
                    Assert.Null(listener.Trees.Take(t => true, 6000));
                    Assert.NotSame(next, await Task.WhenAny(next, Task.Delay(100)));
                }
            }
            finally
            {
                ((IClientChannel)client).Abort();
                // The next tests see the sample devices again once the service has refreshed.
                File.WriteAllText(devices, original);
                await Task.Delay(3000);
            }
        }
    }
}
