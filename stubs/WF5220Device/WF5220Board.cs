// Stand-in for the WF5220 battery-monitor board, which this machine does not have. It serves the
// panel's register map as Modbus slave 1 (function codes 01, 03, 04, 05, 06) over TCP on
// 127.0.0.1 and over RTU on a serial port, and simulates nothing but the measurement counter.
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Modbus.Device;

namespace WF5220Device
{
    public class WF5220Board : IDisposable
    {
        /// <summary>
        /// Holding 0 is the loop period in ms, 1 + N channel N's discharge bits, 0x13EE the RTD
        /// mode.
        /// </summary>
        public readonly ushort[] Holding = new ushort[0x10000];

        /// <summary>
        /// Input 0 and 1 are the counter, low word first; channel N's cells start at 2 + 16 * N and
        /// its RTDs at 14 + 16 * N.
        /// </summary>
        public readonly ushort[] Input = new ushort[0x10000];

        public readonly bool[] Coils = new bool[0x10000];

        private readonly object _lock = new object();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private TcpListener _listener;
        private SerialPort _serialPort;

        public WF5220Board()
        {
            Holding[0] = 1000;
            _ = CountMeasurementsAsync(_cts.Token);
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) and returns the port.
        /// </summary>
        public int ServeTcp(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AcceptAsync(_cts.Token);
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Opens the serial port (8N1) and answers slave id 1 on it until disposed.
        /// </summary>
        public void ServeRtu(string portName, int baudrate)
        {
            _serialPort = new SerialPort(portName, baudrate, Parity.None, 8, StopBits.One);
            _serialPort.Open();
            _ = Task.Run(ServeSerialPort);
        }

        public void Dispose()
        {
            _cts.Cancel();
            _listener?.Stop();
            _serialPort?.Dispose();
        }

        /// <summary>
        /// Adds 1 to the counter once per period, the period being read from holding 0 each time.
        /// </summary>
        private async Task CountMeasurementsAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(Math.Max(1, (int)Holding[0]), token);
                lock (_lock)
                {
                    uint counter = (((uint)Input[1] << 16) | Input[0]) + 1;
                    Input[0] = (ushort)counter;
                    Input[1] = (ushort)(counter >> 16);
                }
            }
        }

        private async Task AcceptAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client = await _listener.AcceptTcpClientAsync(token);
                _ = Task.Run(() => ServeTcpClient(client));
            }
        }

        /// <summary>
        /// Answers each request behind the MBAP header it came with; the unit id is not checked.
        /// </summary>
        private void ServeTcpClient(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[7];
                while (stream.ReadAtLeast(header, header.Length, false) == header.Length)
                {
                    byte[] request = new byte[((header[4] << 8) | header[5]) - 1];
                    stream.ReadExactly(request);
                    byte[] response = Answer(request);
                    header[4] = (byte)((response.Length + 1) >> 8);
                    header[5] = (byte)(response.Length + 1);
                    stream.Write([.. header, .. response]);
                }
            }
        }

        /// <summary>
        /// Every request used here is 8 bytes: slave id, function code, two words and the CRC. A
        /// frame with a bad CRC or for another slave gets no answer, and what follows is dropped.
        /// </summary>
        private void ServeSerialPort()
        {
            byte[] frame = new byte[8];
            while (!_cts.IsCancellationRequested)
            {
                for (int read = 0; read < frame.Length; )
                    read += _serialPort.Read(frame, read, frame.Length - read);
                if (frame[0] != 1 || Crc16.Compute(frame, frame.Length) != 0)
                {
                    _serialPort.DiscardInBuffer();
                    continue;
                }

                byte[] response = [1, .. Answer(frame[1..6]), 0, 0];
                Crc16.Append(response);
                _serialPort.Write(response, 0, response.Length);
            }
        }

        /// <summary>
        /// Answers one request PDU. An unknown function code gets exception 01, a read of no or
        /// too many points 03, and one past the end of the map 02.
        /// </summary>
        private byte[] Answer(byte[] request)
        {
            byte function = request[0];
            if (function != 1 && function != 3 && function != 4 && function != 5 && function != 6)
                return new byte[] { (byte)(function | 0x80), 1 };

            int address = (request[1] << 8) | request[2];
            ushort value = (ushort)((request[3] << 8) | request[4]);
            lock (_lock)
            {
                if (function == 5)
                    Coils[address] = value == 0xFF00;
                if (function == 6)
                    Holding[address] = value;
                if (function == 5 || function == 6)
                    return request;

                if (value == 0 || value > (function == 1 ? 2000 : 125))
                    return new byte[] { (byte)(function | 0x80), 3 };
                if (address + value > 0x10000)
                    return new byte[] { (byte)(function | 0x80), 2 };

                byte[] response;
                if (function == 1)
                {
                    response = new byte[2 + (value + 7) / 8];
                    for (int i = 0; i < value; i++)
                    {
                        if (Coils[address + i])
                            response[2 + i / 8] |= (byte)(1 << (i % 8));
                    }
                }
                else
                {
                    ushort[] table = function == 3 ? Holding : Input;
                    response = new byte[2 + 2 * value];
                    for (int i = 0; i < value; i++)
                    {
                        response[2 + 2 * i] = (byte)(table[address + i] >> 8);
                        response[3 + 2 * i] = (byte)table[address + i];
                    }
                }
                response[0] = function;
                response[1] = (byte)(response.Length - 2);
                return response;
            }
        }
    }
}
