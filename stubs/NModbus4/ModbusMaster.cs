// Stand-in for the NModbus4 package (namespace Modbus.Device), which the NuGet registry here does
// not serve. A small Modbus master written from WF5220Driver's calls and the public Modbus
// protocol: function codes 01, 03, 04, 05 and 06, over TCP (MBAP header) and RTU (CRC-16).
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus.Device
{
    public interface IModbusSerialMaster : IDisposable
    {
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
    }

    /// <summary>
    /// Thrown when the slave answers with an exception response.
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte exceptionCode)
            : base($"Modbus exception response to function code {functionCode}: exception code {exceptionCode}.")
        {
        }
    }

    /// <summary>
    /// Builds the request PDUs and reads the response PDUs; the transports add their framing.
    /// </summary>
    public abstract class ModbusMaster : IDisposable
    {
        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] data = Read(slaveAddress, 1, startAddress, numberOfPoints);
            bool[] coils = new bool[numberOfPoints];
            for (int i = 0; i < coils.Length; i++)
                coils[i] = (data[i / 8] & (1 << (i % 8))) != 0;
            return coils;
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ToRegisters(Read(slaveAddress, 3, startAddress, numberOfPoints));

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ToRegisters(Read(slaveAddress, 4, startAddress, numberOfPoints));

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
            => Transact(slaveAddress, 5, coilAddress, value ? (ushort)0xFF00 : (ushort)0);

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
            => Transact(slaveAddress, 6, registerAddress, value);

        public abstract void Dispose();

        /// <summary>
        /// Sends one request PDU (slave id apart) and returns the response PDU.
        /// </summary>
        protected abstract byte[] Exchange(byte slaveAddress, byte[] request);

        /// <summary>
        /// Every request used here is a function code and two big-endian words; the response
        /// starts with the same code, or with it plus 0x80 and an exception code.
        /// </summary>
        private byte[] Transact(byte slaveAddress, byte function, ushort address, ushort value)
        {
            byte[] response = Exchange(slaveAddress, new[] { function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value });
            if (response[0] == (function | 0x80))
                throw new SlaveException(function, response[1]);
            if (response[0] != function)
                throw new IOException($"Response to function code {function} has function code {response[0]}.");
            return response;
        }

        /// <summary>
        /// A read's response is its code, a byte count and that many bytes of data.
        /// </summary>
        private byte[] Read(byte slaveAddress, byte function, ushort startAddress, ushort numberOfPoints)
        {
            byte[] response = Transact(slaveAddress, function, startAddress, numberOfPoints);
            return response[2..(2 + response[1])];
        }

        private static ushort[] ToRegisters(byte[] data)
        {
            ushort[] registers = new ushort[data.Length / 2];
            for (int i = 0; i < registers.Length; i++)
                registers[i] = (ushort)((data[2 * i] << 8) | data[2 * i + 1]);
            return registers;
        }
    }

    /// <summary>
    /// Modbus TCP: each PDU goes behind a 7-byte MBAP header (transaction id, protocol 0, length,
    /// unit id), and the answer must carry the same transaction id.
    /// </summary>
    public class ModbusIpMaster : ModbusMaster
    {
        private readonly TcpClient _tcpClient;
        private ushort _transactionId;

        private ModbusIpMaster(TcpClient tcpClient)
        {
            _tcpClient = tcpClient;
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient) => new ModbusIpMaster(tcpClient);

        public override void Dispose() => _tcpClient.Dispose();

        protected override byte[] Exchange(byte slaveAddress, byte[] request)
        {
            NetworkStream stream = _tcpClient.GetStream();
            _transactionId++;
            byte[] frame = new byte[7 + request.Length];
            frame[0] = (byte)(_transactionId >> 8);
            frame[1] = (byte)_transactionId;
            frame[5] = (byte)(request.Length + 1);
            frame[6] = slaveAddress;
            request.CopyTo(frame, 7);
            stream.Write(frame);

            byte[] header = new byte[7];
            stream.ReadExactly(header);
            if (header[0] != frame[0] || header[1] != frame[1])
                throw new IOException("Modbus TCP response carries another transaction id.");
            byte[] response = new byte[((header[4] << 8) | header[5]) - 1];
            stream.ReadExactly(response);
            return response;
        }
    }

    /// <summary>
    /// Modbus RTU: slave id, PDU and CRC-16 on the serial port; the answer must come from the
    /// same slave with a good CRC, within the port's ReadTimeout.
    /// </summary>
    public class ModbusSerialMaster : ModbusMaster, IModbusSerialMaster
    {
        private readonly SerialPort _serialPort;

        private ModbusSerialMaster(SerialPort serialPort)
        {
            _serialPort = serialPort;
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort) => new ModbusSerialMaster(serialPort);

        public override void Dispose() => _serialPort.Dispose();

        protected override byte[] Exchange(byte slaveAddress, byte[] request)
        {
            byte[] frame = new byte[request.Length + 3];
            frame[0] = slaveAddress;
            request.CopyTo(frame, 1);
            Crc16.Append(frame);
            _serialPort.DiscardInBuffer();
            _serialPort.Write(frame, 0, frame.Length);

            // Slave id, function code and one more byte tell the length of the rest: an exception
            // code and the CRC, a byte count, its data and the CRC, or a write's echo.
            byte[] response = new byte[3];
            ReadFully(response, 0, 3);
            int rest = (response[1] & 0x80) != 0 ? 2 : response[1] <= 4 ? response[2] + 2 : 5;
            Array.Resize(ref response, 3 + rest);
            ReadFully(response, 3, rest);

            if (response[0] != slaveAddress || Crc16.Compute(response, response.Length) != 0)
                throw new IOException("Modbus RTU response with a wrong slave id or CRC.");
            return response[1..^2];
        }

        private void ReadFully(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = _serialPort.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }
    }
}
