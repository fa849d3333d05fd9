/*
 * Lists the serial ports the system reports and labels each with a description and a virtual flag
 * taken from WMI Plug and Play entries. GetAvailablePorts takes the names from
 * SerialPort.GetPortNames and, for each name, runs two separate WMI queries through
 * GetPortDescription and IsVirtualPort. Both queries match the device whose Name contains the port
 * name in brackets. Both lookups swallow any WMI error and fall back to a fixed value, so a WMI
 * failure never stops the list from being built.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;

namespace PelneNex.Core.Communication
{
    /// <summary>
    /// Information about a COM port
    /// </summary>
    public class PortInfo
    {
        public string PortName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// True when IsVirtualPort matched a keyword; ToString shows it as [USB], otherwise as
        /// [PHYS].
        /// </summary>
        public bool IsVirtual { get; set; }

        /// <summary>
        /// Get list of available COM ports with descriptions
        /// </summary>
        public static List<PortInfo> GetAvailablePorts()
        {
            var ports = new List<PortInfo>();
            // The result keeps the order of this array, and an empty array gives an empty list.
            string[] portNames = SerialPort.GetPortNames();

            foreach (string portName in portNames)
            {
                var portInfo = new PortInfo
                {
                    PortName = portName,
                    Description = GetPortDescription(portName),
                    IsVirtual = IsVirtualPort(portName)
                };

                ports.Add(portInfo);
            }

            return ports;
        }

        private static string EscapeWql(string value)
        {
            // Lets the port name sit inside the single-quoted WQL literal: each backslash is
            // doubled and each single quote becomes backslash-quote, while null becomes an empty
            // string.
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static string GetPortDescription(string portName)
        {
            try
            {
                // Matched with its brackets, as a port's device is named "... (COM1)", so "COM1" does
                // not match "(COM10)"; the first entry with a description wins.
                string query = $"SELECT Name, Description FROM Win32_PnPEntity WHERE Name LIKE '%({EscapeWql(portName)})%'";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    // Entries are tried in the order WMI returns them; within one entry the
                    // Description is preferred over the Name, and the first entry that has either
                    // one decides the result.
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string name = obj["Name"]?.ToString() ?? "";
                        string desc = obj["Description"]?.ToString() ?? "";

                        if (!string.IsNullOrEmpty(desc))
                            return desc;
                        if (!string.IsNullOrEmpty(name))
                            return name;
                    }
                }
            }
            catch { }

            // Reached when nothing matched, when every matching entry had an empty Name and
            // Description, or when the query threw.
            return "Serial Port";
        }

        private static bool IsVirtualPort(string portName)
        {
            try
            {
                // Name and Description are selected too: the keyword test below reads them.
                string query = $"SELECT PNPClass, Name, Description FROM Win32_PnPEntity WHERE Name LIKE '%({EscapeWql(portName)})%'";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string pnpClass = obj["PNPClass"]?.ToString() ?? "";
                        // Only Ports or USB class entries are examined; their Name or Description
                        // must then contain a keyword, compared in lower case, so a Description of
                        // "USB Serial Device" returns true.
                        if (pnpClass.Contains("Ports") || pnpClass.Contains("USB"))
                        {
                            // Check for COM0COM specific names
                            string name = obj["Name"]?.ToString() ?? "";
                            string desc = obj["Description"]?.ToString() ?? "";
                            if (name.ToLower().Contains("usb") ||
                                name.ToLower().Contains("serial") ||
                                desc.ToLower().Contains("usb") ||
                                desc.ToLower().Contains("serial") ||
                                desc.ToLower().Contains("com0com") ||
                                desc.ToLower().Contains("virtual"))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        public override string ToString()
        {
            string type = IsVirtual ? "[USB]" : "[PHYS]";
            return $"{type} {PortName} - {Description}";
        }
    }
}
