using System;
using System.Threading;

namespace WF5220Device
{
    /// <summary>
    /// "tcp PORT" or "rtu SERIALPORT [BAUD]": serves the board stand-in until the process is
    /// stopped, seeded with cells near 3.6 V and RTDs near 25 °C.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var board = new WF5220Board();
            var random = new Random();
            for (int channel = 0; channel < 16; channel++)
            {
                for (int i = 0; i < 12; i++)
                    board.Input[2 + 16 * channel + i] = (ushort)random.Next(35500, 36500);
                for (int k = 0; k < 4; k++)
                    board.Input[14 + 16 * channel + k] = (ushort)random.Next(2400, 2600);
            }

            if (args[0] == "rtu")
                board.ServeRtu(args[1], args.Length > 2 ? int.Parse(args[2]) : 115200);
            else
                board.ServeTcp(int.Parse(args[1]));
            Console.WriteLine($"WF5220 stand-in: Modbus {args[0]} on {args[1]}, Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
