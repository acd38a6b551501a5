/*
 * Drives a running service through a WCF client in one xUnit test: keep-alive, configuration
 * validation and export, replacing the live configuration with a valid file and rejecting an
 * invalid one, then AMT port and transfer-status queries, with every file kept in the fixture's
 * folder.
 */
using System.IO;
using System.ServiceModel;
using WcfService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit hands one shared RunningService fixture to each class in this collection and runs them
    /// one at a time.
    /// </summary>
    [Collection("service")]
    public class WcfTests
    {
        private readonly RunningService m_oService;

        public WcfTests(RunningService service) { m_oService = service; }

        [Fact]
        public void ConfigurationAndAmtCallsAnswerAWcfClient()
        {
            var client = m_oService.Connect();
            Assert.Equal(0, client.KeepAlive());

            var config = Path.Combine(m_oService.Folder, "config.xml");
            Assert.Equal("", client.ValidateConfiguration(config));

            var export = Path.Combine(m_oService.Folder, "export.xml");
            Assert.Equal(0, client.ExportConfiguration(export));
            Assert.Equal(File.ReadAllText(config), File.ReadAllText(export));
            // Exporting again onto the existing export.xml is expected to return 1 instead of 0.
            Assert.Equal(1, client.ExportConfiguration(export));

            // A valid file is copied over the live configuration and loaded.
            var board = Path.Combine(m_oService.Folder, "board.xml");
            File.WriteAllText(board, File.ReadAllText(config).Replace("<PIN>31</PIN>", "<PIN>32</PIN>"));
            Assert.Equal(0, client.BoardConfiguration(board));
            Assert.Contains("<PIN>32</PIN>", File.ReadAllText(config));
            // Loading PIN 31 back restores config.xml, so the check after the rejected file still
            // expects the original PIN.
            File.WriteAllText(board, File.ReadAllText(config).Replace("<PIN>32</PIN>", "<PIN>31</PIN>"));
            Assert.Equal(0, client.BoardConfiguration(board));

            File.WriteAllText(board, "<Config><Bad/></Config>");
            // An invalid file must fault and leave config.xml as it was.
            Assert.Throws<FaultException>(() => client.BoardConfiguration(board));
            Assert.Contains("<PIN>31</PIN>", File.ReadAllText(config));

            Assert.Equal("COM1", client.GetAmtConnectPort());
            Assert.Equal(Const.NOTRANSFER, client.GetAmtTransferStatus(0));
            Assert.Equal(Const.UNKNOWN, client.GetAmtTransferStatus(-1));
            // A second with no key at the console.
            System.Threading.Thread.Sleep(1100);
            Assert.Equal(Const.NOTRANSFER, client.GetAmtTransferStatus(1));
            ((IClientChannel)client).Abort();
        }
    }
}
