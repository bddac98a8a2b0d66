/*
 * Finds serial ports that belong to a given USB vendor and product pair. It queries WMI Plug and
 * Play entities whose name contains (COM, keeps those whose device ID contains both normalized
 * IDs, and extracts the COMn name from the friendly name. Results are sorted by port number, so
 * COM10 follows COM9 instead of COM1. PortExists checks a name against the system's current serial
 * port names.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace com_management
{
    /// <summary>
    /// Record equality is by value, so entries with the same port and friendly name compare equal.
    /// ToString produces the displayed text, for example "COM3 - USB Serial Device (COM3)".
    /// </summary>
    public sealed record ComPortInfo(string PortName, string FriendlyName)
    {
        public override string ToString() => $"{PortName} - {FriendlyName}";
    }

    public static class ComPortManager
    {
        private const string Source = nameof(ComPortManager);

        /// <summary>
        /// Example: "0x266" becomes "266" and then "0266". Blank input, non-hex characters or more
        /// than four digits yield null.
        /// </summary>
        private static string NormalizeHex4(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            value = value.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(2);

            if (!Regex.IsMatch(value, "^[0-9a-fA-F]{1,4}$"))
                return null;

            return value.ToUpperInvariant().PadLeft(4, '0');
        }

        private static string ExtractComPortName(string friendlyName)
        {
            // Only the first (COMn) occurrence in the name is used.
            Match m = Regex.Match(friendlyName, @"\((COM\d+)\)");
            if (!m.Success)
                return null;
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Names without a parseable number sort last through int.MaxValue, and so do numbers too
        /// large for int.TryParse.
        /// </summary>
        private static int ExtractComNumber(string com)
        {
            Match m = Regex.Match(com, @"COM(\d+)");
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out int n))
                return int.MaxValue;
            return n;
        }

        /// <summary>
        /// Lists the Plug and Play devices with a "(COMn)" name whose PNPDeviceID holds the given
        /// vendor and product IDs, so "0x2341" matches VID_2341. Ordered by port number.
        /// </summary>
        public static IReadOnlyList<ComPortInfo> ListPorts(string targetVid, string targetPid)
        {
            // If normalization returns null, the prefix stands alone as "VID_", which any device
            // ID containing VID_ matches.
            string vid = "VID_" + NormalizeHex4(targetVid);
            string pid = "PID_" + NormalizeHex4(targetPid);
            var ports = new List<ComPortInfo>();

            using (var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
            {
                foreach (ManagementObject device in searcher.Get())
                {
                    string name = device["Name"]?.ToString() ?? "";
                    string deviceId = device["PNPDeviceID"]?.ToString() ?? "";
                    if (!deviceId.Contains(vid, StringComparison.OrdinalIgnoreCase) ||
                        !deviceId.Contains(pid, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string portName = ExtractComPortName(name);
                    if (portName != null)
                        ports.Add(new ComPortInfo(portName, name));
                }
            }

            // OrderBy is stable, so entries with the same port number keep the order WMI returned
            // them in.
            return ports.OrderBy(p => ExtractComNumber(p.PortName)).ToList();
        }

        public static bool PortExists(string portName)
        {
            if (string.IsNullOrWhiteSpace(portName))
                return false;

            // Compares case-insensitively against SerialPort.GetPortNames, without consulting WMI.
            return SerialPort.GetPortNames()
                .Any(p => string.Equals(p, portName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
