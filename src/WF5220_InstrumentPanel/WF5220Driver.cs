/*
 * Drives one instrument over Modbus, using either a TCP socket or an RTU serial line. The
 * constructor picks the transport and it stays fixed for the object's lifetime. Callers construct
 * the driver, call Connect, then issue reads and writes. Each read or write passes through a
 * connection check on the live TcpClient or SerialPort and then goes to whichever Modbus master
 * Connect created. The module helpers turn a module number into register addresses and scale the
 * raw words, and they always address slave 1. Dispose releases the masters, the serial port and
 * the socket.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.Device;

namespace WF5220_InstrumentPanel
{
    /// <summary>
    /// Owns the socket or serial port and the Modbus master built on it, so instances should be
    /// disposed once they are no longer needed.
    /// </summary>
    public class WF5220Driver : IDisposable
    {
        private TcpClient _tcpClient;
        private ModbusIpMaster _modbusMaster;
        private string _ipAddress;
        private string _comPort;
        private int _port;
        private int _baudrate;

        /// <summary>
        /// Set once by the constructor. It decides which pair of fields is used: the TCP client and
        /// IP master, or the serial port and RTU master.
        /// </summary>
        private Mode _mode = Mode.NONE;

        private SerialPort _serialPort;
        private IModbusSerialMaster _modbusRTUMaster;

        /// <summary>
        /// Looks only at the transport of the current mode, so it is false before Connect has
        /// created that transport.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                switch (_mode)
                {
                    case Mode.TCP: return _tcpClient?.Connected ?? false;
                    case Mode.RTU: return _serialPort?.IsOpen ?? false;
                    default: return false;
                }
            }
        }

        public enum Mode
        {
            NONE, RTU, TCP
        }

        /// <summary>
        /// The meaning of the two arguments depends on the mode. For TCP they are the host and TCP
        /// port, and for RTU they are the COM port name and baud rate. Nothing is opened here, and
        /// Mode.NONE is rejected with an exception.
        /// </summary>
        public WF5220Driver(string ip_com, int port_baud, Mode mode)
        {
            if (_mode != Mode.NONE)
            {
                throw new InvalidOperationException("Driver already in different mode");
            }

            _mode = mode;
            switch (_mode)
            {
                case Mode.RTU:
                    _comPort = ip_com;
                    _baudrate = port_baud;
                    break;
                case Mode.TCP:
                    _ipAddress = ip_com;
                    _port = port_baud;
                    break;
                default:
                    throw new InvalidOperationException("Unsupported mode selected");
            }
        }

        // Connect to the Modbus slave
        public void Connect()
        {
            // A failed TCP connect surfaces as InvalidOperationException, with the socket error
            // kept as the inner exception.
            if (Mode.TCP == _mode)
            {
                try
                {
                    // Connect to the Modbus TCP slave
                    _tcpClient = new TcpClient();
                    _tcpClient.Connect(_ipAddress, _port);

                    // Create the Modbus IP master
                    _modbusMaster = ModbusIpMaster.CreateIp(_tcpClient);

                    Console.WriteLine($"Connected to Modbus server at {_ipAddress}:{_port}");
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Failed to connect to Modbus server.", ex);
                }
            }
            else if (_mode == Mode.RTU)
            {
                // Uses 8 data bits, no parity and one stop bit, with one-second read and write
                // timeouts and RTS/CTS handshaking. RTS and DTR are asserted.
                _serialPort = new SerialPort(_comPort, _baudrate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000,
                    Handshake = Handshake.RequestToSend,
                    RtsEnable = true,
                    DtrEnable = true
                };

                // Errors from opening the port are not wrapped, so they reach the caller as
                // SerialPort throws them.
                _serialPort.Open();

                _modbusRTUMaster = ModbusSerialMaster.CreateRtu(_serialPort);
            }
        }
        /// <summary>
        /// Reads the RTD mode from holding register 0x13EE over either transport.
        /// </summary>
        public ushort ReadRTDMode(byte slaveId)
        {
            ushort regstart = 0x13EE;
            ushort regquantity = 1;

            // Reads one register and returns element 0 of the result.
            return ReadHoldingRegisters(slaveId, regstart, regquantity)[0];
        }

        // Method to read holding registers
        public ushort[] ReadHoldingRegisters(byte slaveId, ushort startAddress, ushort numberOfPoints)
        {
            // The guard shared by every transport-level method: an unconnected driver throws
            // instead of reaching a master that may still be null.
            if (!IsConnected || _mode == Mode.NONE)
            {
                throw new InvalidOperationException("Not connected to Modbus server.");
            }

            // Mode decides which master carries the request, and both take the same slave, address
            // and count arguments.
            if (_mode == Mode.TCP)
            {
                return _modbusMaster.ReadHoldingRegisters(slaveId, startAddress, numberOfPoints);
            }
            else if (_mode == Mode.RTU)
            {
                return _modbusRTUMaster.ReadHoldingRegisters(slaveId, startAddress, numberOfPoints);
            }
            else
            {
                return null;
            }
        }

        // Method to write a single holding register
        public void WriteSingleRegister(byte slaveId, ushort registerAddress, ushort value)
        {
            if (!IsConnected || _mode == Mode.NONE)
            {
                throw new InvalidOperationException("Not connected to Modbus server.");
            }

            if (_mode == Mode.TCP)
            {
                _modbusMaster.WriteSingleRegister(slaveId, registerAddress, value);

            }
            else if (_mode == Mode.RTU)
            {
                _modbusRTUMaster.WriteSingleRegister(slaveId, registerAddress, value);
            }
        }

        // Method to read input registers
        public ushort[] ReadInputRegisters(byte slaveId, ushort startAddress, ushort numberOfPoints)
        {
            if (!IsConnected || _mode == Mode.NONE)
            {
                throw new InvalidOperationException("Not connected to Modbus server.");
            }

            if (_mode == Mode.TCP)
            {
                return _modbusMaster.ReadInputRegisters(slaveId, startAddress, numberOfPoints);
            }

            if (_mode == Mode.RTU)
            {
                return _modbusRTUMaster.ReadInputRegisters(slaveId, startAddress, numberOfPoints);

            }

            return null;

        }

        // Method to read 12 coils
        public bool[] ReadCoils(byte slaveId, ushort startAddress)
        {
            // The count is fixed at 12, so the returned array covers startAddress through
            // startAddress + 11.
            if (!IsConnected || _mode == Mode.NONE)
            {
                throw new InvalidOperationException("Not connected to Modbus");
            }

            if (_mode == Mode.TCP)
            {
                return _modbusMaster.ReadCoils(slaveId, startAddress, 12);
            }

            if (_mode == Mode.RTU)
            {
                return _modbusRTUMaster.ReadCoils(slaveId, startAddress, 12);
            }

            return null;
        }

        public void WriteSingleCoil(byte slaveId, ushort startAddress, bool state)
        {
            if (!IsConnected || _mode == Mode.NONE)
            {
                throw new InvalidOperationException("Not connected to Modbus");
            }

            if (_mode == Mode.TCP)
            {
                _modbusMaster.WriteSingleCoil(slaveId, startAddress, state);
            }

            if(_mode == Mode.RTU)
            {

                _modbusRTUMaster.WriteSingleCoil(slaveId, startAddress, state);
            }


        }

        /// <summary>
        /// Reads input registers and returns the values in address order. Counts up to 125 go out
        /// as a single request.
        /// </summary>
        public ushort[] ReadAllMeasurements(byte slaveId, ushort startAddress = 0, ushort numberOfPoints = 256)
        {
            if (!IsConnected || _mode == Mode.NONE)
            {
                throw new InvalidOperationException("Not connected to Modbus server.");
            }

            // Modbus limits to 125 registers per request, so handle larger requests in batches
            if (numberOfPoints > 125)
            {
                List<ushort> allData = new List<ushort>();
                ushort remainingPoints = numberOfPoints;
                ushort currentAddress = startAddress;

                while (remainingPoints > 0)
                {
                    // Each pass requests at most 125 registers. With the defaults (start 0, count
                    // 256) the reads are 125 at address 0, 125 at address 125 and 6 at address
                    // 250, for 256 values in total.
                    ushort pointsToRead = (ushort)(remainingPoints > 125 ? 125 : remainingPoints);
                    ushort[] data = ReadInputRegisters(slaveId, currentAddress, pointsToRead);
                    allData.AddRange(data);
                    currentAddress += pointsToRead;
                    remainingPoints -= pointsToRead;
                }

                return allData.ToArray();
            }
            else
            {
                return ReadInputRegisters(slaveId, startAddress, numberOfPoints);
            }
        }

        public double[] ReadModuleCellVoltages(ushort moduleNbr)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Not Connected!");
            }
            // Each module takes a 16-register block starting at input register 2, and its 12 cell
            // words open the block. Module 3 reads registers 50 to 61.
            ushort[] cellData = ReadInputRegisters(1, (ushort)(2 + 16 * moduleNbr), 12);

            double[] cellVoltages = new double[12];
            for (int i = 0; i < 12; i++)
            {
                // Raw words are in units of 0.1 mV, so 36512 becomes 3.6512.
                cellVoltages[i] = Convert.ToDouble(cellData[i]) / 10000;

            }

            return cellVoltages;
        }

        public double[] ReadModuleTemperatures(ushort moduleNbr)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Not Connected!");
            }

            // The three temperature words follow the 12 cell words in the module's block. Module 0
            // reads registers 14 to 16, and module 1 reads registers 30 to 32.
            ushort[] tempReadings = ReadInputRegisters(1, (ushort)(14 + 16 * moduleNbr), 3);

            double[] tempVoltages = new double[3];
            for (int i = 0; i < 3; i++)
            {
                // Raw value is signed hundredths; 2534 gives 25.34 and 0xFE0C gives -5.00.
                tempVoltages[i] = Convert.ToDouble((short)tempReadings[i]) / 100;

            }

            return tempVoltages;
        }

        /// <summary>
        /// Each module's discharge bits live in holding register 1 + module number, after the loop
        /// period in holding 0; bit 0 is the first cell. Only the low 12 bits are reported,
        /// although SetDischargeCoil accepts cells up to 15.
        /// </summary>
        public bool[] ReadDischargeCoils(ushort moduleNbr)
        {
            // Relies on ReadHoldingRegisters for the connection check. Module 2 reads holding
            // register 3.
            ushort[] dischargeCoils = ReadHoldingRegisters(1, (ushort)(1 + moduleNbr), 1);

            bool[] resultFlags = new bool[12];
            // Check if the bit is set for each bit position
            for (int i = 0; i < resultFlags.Length; i++)
            {
                // Tests bit i of the word. A register value of 0x0005 gives true for cells 0 and 2
                // and false for the rest.
                resultFlags[i] = (dischargeCoils[0] & (1 << i)) != 0;
            }

            return resultFlags;
        }

        /// <summary>
        /// Changes one cell's discharge bit with a read-modify-write of the module's holding
        /// register, so the other cells' bits keep their current values.
        /// </summary>
        public void SetDischargeCoil(ushort moduleNbr, uint cell, bool state)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Not Connected!");
            }

            // Limits the shift to the 16 bits of one register.
            if (cell >= 16)
            {
                throw new ArgumentOutOfRangeException(nameof(cell), "Cell index must be < 16");

            }

            // read current holding register for the module
            ushort[] regs = ReadHoldingRegisters(1, (ushort)(1 + moduleNbr), 1);
            ushort currentVal = regs[0];

            // compute bit position: LSB = first cell
            ushort mask = (ushort)(1 << (int)cell);

            // apply the requested bit state
            ushort updated = state
                ? (ushort)(currentVal | mask)  // set bit
                : (ushort)(currentVal & ~mask);  // clear bit

            // only write if something changed
            if (updated != currentVal)
            {
                // write back the new 16-bit value
                WriteSingleRegister(1, (ushort)(1 + moduleNbr), updated);
            }


        }

        /// <summary>
        /// The null-conditional calls skip any object that was never created, so Dispose can be
        /// called before Connect or in either mode.
        /// </summary>
        public void Dispose()
        {
            _modbusMaster?.Dispose();
            _modbusRTUMaster?.Dispose();
            _serialPort?.Dispose();
            _tcpClient?.Close();
        }
    }
}
