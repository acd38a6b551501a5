/*
 * Checks what the service's configuration validation answers for the shipped config.xml and for
 * copies of it with one piece of text swapped. Every test of ConfigTests shares one
 * InitializedService. It runs the static Init once with the shipped XML and schema. Its Validate
 * writes each XML text to a new file and returns ValidateConfiguration's string, which is empty
 * when the file is accepted. Uninit runs after the class's last test.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The service's own Init with the shipped config.xml and config.xsd, then stopped.</summary>
    public class InitializedService : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own temporary folder, and Validate names every file after a new
        /// GUID, so one call doesn't write over another's file.
        /// </summary>
        public readonly string Folder = Repo.NewFolder();
        /// <summary>
        /// The shipped text is read once and only ever copied with Replace, so every test starts
        /// from the same unchanged file.
        /// </summary>
        public readonly string Config = File.ReadAllText(Path.Combine(Repo.Root, "src", "config.xml"));

        public InitializedService()
        {
            EvdevanService.EvdevanService.Init(Path.Combine(Repo.Root, "src", "config.xml"), Path.Combine(Repo.Root, "src", "config.xsd"));
        }

        public string Validate(string xml)
        {
            var file = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, xml);
            return EvdevanService.EvdevanService.GetInstance().ValidateConfiguration(file);
        }

        public void Dispose()
        {
            EvdevanService.EvdevanService.Uninit();
        }
    }

    public class ConfigTests : IClassFixture<InitializedService>
    {
        private readonly InitializedService m_oService;

        public ConfigTests(InitializedService service) { m_oService = service; }

        /// <summary>
        /// Fails the test when oldText is not in the shipped config, so a change to that file
        /// breaks the test at once instead of validating an unchanged copy. Replace swaps every
        /// occurrence, not only the first. The longer oldText values below carry the next line and
        /// its indentation, so they match only where that line follows.
        /// </summary>
        private string With(string oldText, string newText)
        {
            Assert.Contains(oldText, m_oService.Config);
            return m_oService.Config.Replace(oldText, newText);
        }

        [Fact]
        public void TheShippedFileIsValid()
        {
            Assert.Equal("", m_oService.Validate(m_oService.Config));
        }

        [Fact]
        public void TheSchemaMessageComesBackForAFileItRefuses()
        {
            // An element the schema does not allow, put in place of PIN, gives a message that
            // names that element.
            var message = m_oService.Validate(With("<PIN>30</PIN>", "<Colour>red</Colour>"));
            Assert.Contains("Colour", message);
            // A file that is not well-formed XML gives the reader's message.
            Assert.NotEqual("", m_oService.Validate("<Config>"));
        }

        [Fact]
        public void EachValueTheParserRefusesIsNamed()
        {
            // Each row holds the text to find, its replacement and the start of the expected
            // message, and only that start is compared. The CheckBits row expects a message that
            // names the field Parity.
            var cases = new[]
            {
                new[] { "<Name>COM2</Name>", "<Name>LPT2</Name>", "Name can't be LPT2" },
                new[] { "<Name>COM1</Name>", "<Name>COM0</Name>", "Name can't be COM0" },
                new[] { "<Speed>115200</Speed>", "<Speed>1234</Speed>", "Speed can't be 1234" },
                new[] { "<Speed>100</Speed>", "<Speed>400</Speed>", "Speed can't be 400" },
                new[] { "<DataBits>8</DataBits>", "<DataBits>9</DataBits>", "DataBits can't be 9" },
                new[] { "<StopBits>1</StopBits>", "<StopBits>4</StopBits>", "StopBits can't be 4" },
                new[] { "<CheckBits>0</CheckBits>", "<CheckBits>5</CheckBits>", "Parity can't be 5" },
                new[] { "<ID>2</ID>", "<ID>two</ID>", "ID can't be two" },
                new[] { "<PIN>30</PIN>", "<PIN>256</PIN>", "PIN can't be 256" },
                new[] { "<MCU>2</MCU>", "<MCU>-1</MCU>", "MCU can't be -1" },
                new[] { "<PhysicalPath>1-4</PhysicalPath>", "<PhysicalPath>\" \"</PhysicalPath>", "PhysicalPath can't be \" \"" },
            };
            foreach (var c in cases)
            {
                Assert.StartsWith(c[2], m_oService.Validate(With(c[0], c[1])));
            }
        }

        [Fact]
        public void DuplicatesAndUnknownMcusAreRefused()
        {
            // Only the first line of each message is compared. The PhysicalPath row shows that a
            // quoted value with a trailing space counts as a repeat of 1-1. The last two rows
            // point a USB entry on pin 20 and an LED entry on pin 31 at MCU 9, which is not
            // configured.
            Assert.Equal("Find repeated McuCfg, id=1", m_oService.Validate(With("<ID>2</ID>\n      <IIC>", "<ID>1</ID>\n      <IIC>")).Split('\n')[0]);
            Assert.Equal("Find repeated UsbCfg, id=1", m_oService.Validate(With("<ID>2</ID>\n      <MCU>1</MCU>\n      <PIN>11</PIN>", "<ID>1</ID>\n      <MCU>1</MCU>\n      <PIN>11</PIN>")).Split('\n')[0]);
            Assert.Equal("Find repeated USB PhysicalPath, PhysicalPath=1-1", m_oService.Validate(With("<PhysicalPath>1-4</PhysicalPath>", "<PhysicalPath>\"1-1 \"</PhysicalPath>")).Split('\n')[0]);
            Assert.Equal("Find repeated LedCfg, id=1", m_oService.Validate(With("<ID>2</ID>\n      <MCU>2</MCU>\n      <PIN>31</PIN>", "<ID>1</ID>\n      <MCU>2</MCU>\n      <PIN>31</PIN>")).Split('\n')[0]);
            Assert.Equal("No find Mcu, id=9", m_oService.Validate(With("<MCU>2</MCU>\n      <PIN>20</PIN>", "<MCU>9</MCU>\n      <PIN>20</PIN>")).Split('\n')[0]);
            Assert.Equal("No find Mcu, id=9", m_oService.Validate(With("<MCU>2</MCU>\n      <PIN>31</PIN>", "<MCU>9</MCU>\n      <PIN>31</PIN>")).Split('\n')[0]);
        }

        [Fact]
        public void AnEmptyPathIsAFileNameError()
        {
            // These are called on the instance directly, since no file is written, and an empty
            // path and null both give the same message.
            Assert.Equal("File Name Error.", EvdevanService.EvdevanService.GetInstance().ValidateConfiguration(""));
            Assert.Equal("File Name Error.", EvdevanService.EvdevanService.GetInstance().ValidateConfiguration(null));
        }
    }
}
