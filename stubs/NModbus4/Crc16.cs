namespace Modbus.Device
{
    /// <summary>
    /// The CRC-16 that closes a Modbus RTU frame (polynomial 0xA001, start 0xFFFF), sent low byte
    /// first. Run over a whole frame, CRC included, it gives 0.
    /// </summary>
    internal static class Crc16
    {
        public static ushort Compute(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Writes the CRC of all bytes but the last two into those two.
        /// </summary>
        public static void Append(byte[] frame)
        {
            ushort crc = Compute(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }
    }
}
