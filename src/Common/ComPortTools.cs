/*
 * Builds a list of serial port names, using WMI Plug and Play queries to drop Bluetooth-enumerated
 * ports and then to take USB ports from device captions. Both WMI steps swallow every exception,
 * so a WMI failure leaves the earlier list as the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Management;

namespace BrakeCheckConnected.Common
{
    public class ComPortTools
    {
        public const string BrakeCheckId = "BRKUSB";

        public string[] GetPorts()
        {
            List<string> ports = new List<string>();
            ports.AddRange(SerialPort.GetPortNames());
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT PNPClass, PNPDeviceID, Name, HardwareID FROM Win32_PnPEntity WHERE (Name LIKE '%COM%' AND PNPDeviceID LIKE '%BTHENUM%' AND PNPClass = 'Ports') ");

                // A port name is removed when a Bluetooth port entity's Name contains it, ignoring
                // case; looping backwards keeps the indexes valid during removal.
                foreach (ManagementObject each in mos.Get())
                {
                    for (int i = ports.Count - 1; i >= 0; i--)
                    {
                        if (each["Name"].ToString().ToUpper().Contains(ports[i].ToUpper()))
                        {
                            ports.RemoveAt(i);
                        }
                    }
                }
            }
            catch (ManagementException)
            {
            }
            catch (Exception)
            {
            }
            try
            {
                 using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
                {
                    var portEntities = searcher.Get();
                    // Once this runs, the earlier list is dropped, so the result holds only names
                    // taken from USB captions.
                    ports.Clear();
                    foreach (var port in portEntities)
                    {
                        String descr = port["Caption"].ToString();
                        if (descr.ToLower().Contains("usb"))
                        {
                            // Takes the text after the last '(' minus the final character: for
                            // "USB Serial Device (COM3)", start 19 and length 24 - 18 - 2 = 4 give
                            // "COM3".
                            string resDesc = descr.Substring(descr.LastIndexOf("(") + 1, descr.Length - descr.LastIndexOf("(") - 2);
                            ports.Add(resDesc);
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
            return ports.ToArray();
        }
 
    }
}
