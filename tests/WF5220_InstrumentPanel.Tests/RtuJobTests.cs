/*
 * Runs the driver's RTU mode against the board over two ptys linked by socat, checking each write
 * in the board's arrays and each read against values seeded there.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WF5220Device;
using Xunit;

namespace WF5220_InstrumentPanel.Tests
{
    public class RtuJobTests
    {
        /// <summary>
        /// The panel's default protocol over socat's linked pair of ptys, the board on one end and
        /// the driver with its own port settings (which need the ttyshim) on the other. The coil
        /// calls take the serial master's overloads, which carry the slave id.
        /// </summary>
        [Fact]
        public void RtuJobRunsOverASerialLink()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string boardEnd = Path.Combine(folder, "board");
            string panelEnd = Path.Combine(folder, "panel");
            using Process socat = Process.Start("socat", $"pty,raw,echo=0,link={boardEnd} pty,raw,echo=0,link={panelEnd}");
            try
            {
                // The board opens its end only once socat has made both links, waiting at most 5
                // s.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(boardEnd) && File.Exists(panelEnd), 5000));
                using var board = new WF5220Board();
                board.ServeRtu(boardEnd, 115200);
                board.Holding[0x13EE] = 1;
                board.Holding[1 + 3] = 0x0001;
                for (int i = 0; i < 12; i++)
                    board.Input[2 + 16 * 3 + i] = (ushort)(36000 + i);
                board.Input[0] = 7;

                var driver = new WF5220Driver(panelEnd, 115200, WF5220Driver.Mode.RTU);
                driver.Connect();
                Assert.True(driver.IsConnected);
                // Holding 0 is the loop period: 60000 ms applies from the board's next wait, so
                // only the 1000 ms tick already running can still raise the counter from 7 to 8.
                driver.WriteSingleRegister(1, 0, 60000);
                Assert.Equal(60000, board.Holding[0]);
                Assert.Equal(1, driver.ReadRTDMode(1));

                double[] cells = driver.ReadInputRegisters(1, 2 + 16 * 3, 12).Select(d => d / 10000.0).ToArray();
                ushort[] counter = driver.ReadInputRegisters(1, 0, 2);
                // Channel 3's cells start at input 50: 36000 / 10000 = 3.6 and 36011 / 10000 =
                // 3.6011.
                Assert.Equal(3.6, cells[0], 6);
                Assert.Equal(3.6011, cells[11], 6);
                Assert.InRange(((uint)counter[1] << 16) | counter[0], 7u, 8u);

                ushort discharge = driver.ReadHoldingRegisters(1, 1 + 3, 1)[0];
                // Setting bit 5 on 0x0001 gives 0x0021, so bit 0 survives the read-modify-write.
                driver.WriteSingleRegister(1, 1 + 3, (ushort)(discharge | (1 << 5)));
                Assert.Equal(0x0021, board.Holding[1 + 3]);

                driver.WriteSingleCoil(1, 20, true);
                // Coil 20 should be index 5 (20 − 15), alone among the first 12.
                Assert.Equal(new[] { 5 }, Enumerable.Range(0, 12).Where(i => driver.ReadCoils(1, 15)[i]));

                driver.Dispose();
                Assert.False(driver.IsConnected);
            }
            finally
            {
                // This runs on failure too, so socat does not outlive the test.
                socat.Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
