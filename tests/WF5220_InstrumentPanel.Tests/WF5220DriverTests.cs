/*
 * Tests the driver over Modbus TCP against a board on a free loopback port: each test seeds the
 * board's arrays, calls the driver, and checks the results or the registers the driver wrote.
 * ConnectOverTcp builds and connects each driver, and the using declarations dispose it before the
 * board.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using WF5220Device;
using Xunit;

namespace WF5220_InstrumentPanel.Tests
{
    public class WF5220DriverTests
    {
        /// <summary>
        /// The panel's connect and one poll of channel 2 (ConnectAsync, ReadModbusData).
        /// </summary>
        [Fact]
        public void TcpJobReadsTheSelectedChannel()
        {
            using var board = new WF5220Board();
            using WF5220Driver driver = ConnectOverTcp(board);
            board.Holding[0x13EE] = 1;
            for (int i = 0; i < 12; i++)
                board.Input[2 + 16 * 2 + i] = (ushort)(36500 + i);
            // Channel 2's RTDs start at input 46; 2534 / 100 = 25.34, and 0xFE0C read as a short
            // is −500, so −5.00.
            board.Input[14 + 16 * 2] = 2534;
            board.Input[15 + 16 * 2] = 0xFE0C;
            // Counter = 0x0001 << 16 | 0x0005 = 65541; the tick already under way may add 1 before
            // the period write of 60000 takes effect.
            board.Input[0] = 0x0005;
            board.Input[1] = 0x0001;

            Assert.True(driver.IsConnected);
            driver.WriteSingleRegister(1, 0, 60000);
            Assert.Equal(60000, board.Holding[0]);
            Assert.Equal(1, driver.ReadRTDMode(1));

            double[] cells = driver.ReadInputRegisters(1, 2 + 16 * 2, 12).Select(d => d / 10000.0).ToArray();
            double[] rtds = driver.ReadInputRegisters(1, 14 + 16 * 2, 4).Select(d => (double)(short)d / 100).ToArray();
            ushort[] counter = driver.ReadInputRegisters(1, 0, 2);

            Assert.Equal(3.65, cells[0], 6);
            Assert.Equal(3.6511, cells[11], 6);
            Assert.Equal(new[] { 25.34, -5.00 }, rtds[..2]);
            Assert.InRange(((uint)counter[1] << 16) | counter[0], 65541u, 65542u);

            driver.Dispose();
            Assert.False(driver.IsConnected);
        }

        [Fact]
        public void ModuleReadingsComeFromTheModulesOwnBlock()
        {
            using var board = new WF5220Board();
            using WF5220Driver driver = ConnectOverTcp(board);
            // Module 1's block is channel 1's: cells at 18 to 29, RTDs from 30.
            board.Input[18] = 36500;
            board.Input[29] = 41999;
            board.Input[30] = 2534;
            board.Input[31] = 0xFE0C;

            double[] cells = driver.ReadModuleCellVoltages(1);
            Assert.Equal(3.65, cells[0], 6);
            Assert.Equal(4.1999, cells[11], 6);
            // Input 32 is left at 0, which gives the third reading of 0.0.
            Assert.Equal(new[] { 25.34, -5.00, 0.0 }, driver.ReadModuleTemperatures(1));
        }

        /// <summary>
        /// Module 0's bits are in holding 1, beside the loop period in holding 0.
        /// </summary>
        [Fact]
        public void DischargeCoilChangesOnlyItsBitOfTheModulesRegister()
        {
            using var board = new WF5220Board();
            using WF5220Driver driver = ConnectOverTcp(board);
            // Bit 2 is preset so the first write must OR bit 0 into it: 0x0004 | 0x0001 = 0x0005.
            board.Holding[1] = 0x0004;

            driver.SetDischargeCoil(0, 0, true);
            Assert.Equal(0x0005, board.Holding[1]);
            // Holding 0 keeps the 1000 set by the board's constructor, so the write went to
            // holding 1 only.
            Assert.Equal(1000, board.Holding[0]);
            Assert.Equal(new[] { 0, 2 }, Enumerable.Range(0, 12).Where(i => driver.ReadDischargeCoils(0)[i]));

            driver.SetDischargeCoil(0, 2, false);
            Assert.Equal(0x0001, board.Holding[1]);
            Assert.Equal(1000, board.Holding[0]);
            // A 16-bit register has bits 0 to 15, and bit 16 is expected to throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => driver.SetDischargeCoil(0, 16, true));
        }

        /// <summary>
        /// The board refuses a read of more than 125 registers, so this passes only in batches.
        /// </summary>
        [Fact]
        public void ReadAllMeasurementsReturnsAllRegistersInOrder()
        {
            using var board = new WF5220Board();
            using WF5220Driver driver = ConnectOverTcp(board);
            // Inputs 0 and 1 are the ticking counter, so only 2 to 255 are seeded and compared.
            for (int i = 2; i < 256; i++)
                board.Input[i] = (ushort)(1000 + i);

            ushort[] all = driver.ReadAllMeasurements(1);
            Assert.Equal(256, all.Length);
            Assert.Equal(board.Input[2..256], all[2..]);
        }

        [Fact]
        public void CoilWrittenIsReadBackAmongTwelve()
        {
            using var board = new WF5220Board();
            using WF5220Driver driver = ConnectOverTcp(board);

            driver.WriteSingleCoil(1, 20, true);
            // Coil 20 should be index 5 (20 − 15) and alone among the first 12.
            Assert.Equal(new[] { 5 }, Enumerable.Range(0, 12).Where(i => driver.ReadCoils(1, 15)[i]));
        }

        [Fact]
        public void DriverRefusesCallsItCannotServe()
        {
            Assert.Throws<InvalidOperationException>(() => new WF5220Driver("127.0.0.1", 502, WF5220Driver.Mode.NONE));

            // A listener started on port 0 and stopped at once leaves a free port with nothing
            // listening, so Connect is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var driver = new WF5220Driver("127.0.0.1", port, WF5220Driver.Mode.TCP);
            // Calls before Connect are expected to throw rather than reach the network.
            Assert.Throws<InvalidOperationException>(() => driver.ReadHoldingRegisters(1, 0, 1));
            var refused = Assert.Throws<InvalidOperationException>(() => driver.Connect());
            Assert.Equal("Failed to connect to Modbus server.", refused.Message);
            Assert.False(driver.IsConnected);
        }

        /// <summary>
        /// ServeTcp(0) returns the port the board took; the caller owns and disposes the driver.
        /// </summary>
        private static WF5220Driver ConnectOverTcp(WF5220Board board)
        {
            var driver = new WF5220Driver("127.0.0.1", board.ServeTcp(0), WF5220Driver.Mode.TCP);
            driver.Connect();
            return driver;
        }
    }
}
