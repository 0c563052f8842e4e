/*
 * Gathers device and locale details once, on the first read of Instance, and exposes them as
 * read-only properties. ReadInfo pulls hardware values through the generic WMI helper, reads a
 * cached GUID file from the temp folder, the product UUID, the registry machine GUID and the
 * processor ID, and turns the raw values into strings such as "16GB" or "version-architecture".
 * Most lookups catch their own failures, so a missing source leaves its property null, empty or
 * zero instead of failing the read. GetCPUId, GetMachineGUID and GetMacByNetworkInterface are
 * public and can also be called again on their own.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Management;
using System.Windows.Shell;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace DLLErrorSetup.Help
{
    public class LocalInfoReader
    {
        private static LocalInfoReader localInfoReader = null;
        private LocalInfoReader()
        {
        }

        /// <summary>
        /// ReadInfo runs inside the getter, so the first caller pays for all the WMI and registry
        /// queries. Later reads return the same filled object.
        /// </summary>
        public static LocalInfoReader Instance
        {
            get
            {
                if (localInfoReader == null)
                {
                    localInfoReader = new LocalInfoReader();
                    // 初始化生产环境禁止注销注释
                    localInfoReader.ReadInfo();
                }
                return localInfoReader;
            }
        }

        #region 实现代码
        public string MACAddress
        {
            get; private set;
        }
        public string IPAddress
        {
            get; private set;
        }
        public string TimeZone
        {
            get; private set;
        }
        public string Language
        {
            get; private set;
        }
        public string Country
        {
            get; private set;
        }
        public long UpdateTime
        {
            get; private set;
        }
        public long InstallTime
        {
            get; private set;
        }


        public string Category
        {
            get { return "desk"; }
        }

        public string OS
        {
            get { return "Windows"; }
        }

        public string OSVersion
        {
            get; private set;
        }
        public string DeviceBrand
        {
            get; private set;
        }
        public string DeviceModels
        {
            get; private set;
        }
        public string PhysicalMemory
        {
            get; private set;
        }
        public int ScreenHeight
        {
            get; private set;
        }
        public int ScreenWidth
        {
            get; private set;
        }

        public string ScreenResolution { get; private set; }
        public string Guid { get; private set; } = null;
        public string Uuid { get; private set; } = null;
        public string MachineGUID { get; private set; } = null;
        public string CpuId { get; set; } = null;
        /// <summary>
        /// Builds a WQL SELECT for one property, with a WHERE clause only when a condition is
        /// given, and returns the first non-null value cast to T. It returns default(T) in three
        /// cases: no instance has a value, the query raises ManagementException, or the cast fails.
        /// The cast is an unboxing conversion, so T must match the boxed WMI type exactly. Asking
        /// for long where the value is UInt64 would return 0.
        /// </summary>
        private T ReadByWMI<T>(string wmiScope, string wmiObjName, string wmiObjProperty, string condition = null)
        {
            var queryStr = string.IsNullOrWhiteSpace(condition) ? $"Select {wmiObjProperty} FROM {wmiObjName}" : $"Select {wmiObjProperty} FROM {wmiObjName} where {condition}";
            try
            {
                using (var info = new ManagementObjectSearcher(wmiScope, queryStr))
                using (var collection = info.Get())
                {
                    var result = default(T);
                    foreach (ManagementObject obj in collection)
                    {
                        var value = obj[wmiObjProperty];
                        obj.Dispose();
                        if (value == null)
                            continue;
                        result = (T)value;
                        return result;
                    }
                    return result;
                }
            }
            catch (ManagementException ex)
            {
                Console.WriteLine("查询失败");
                return default(T);
            }
            catch (InvalidCastException castEx)
            {
                Console.WriteLine("转换值失败");
                return default(T);
            }
        }

        private void ReadInfo()
        {
            var manufacturer = ReadByWMI<string>("root\\cimv2", "Win32_Computersystem", "Manufacturer");
            var model = ReadByWMI<string>("root\\cimv2", "Win32_Computersystem", "Model");
            var totalMemory = ReadByWMI<UInt64>("root\\cimv2", "Win32_Computersystem", "TotalPhysicalMemory");
            var screenHeight = ReadByWMI<UInt32>("root\\cimv2", "Win32_DesktopMonitor", "ScreenHeight");
            var screenWidth = ReadByWMI<UInt32>("root\\cimv2", "Win32_DesktopMonitor", "ScreenWidth");

            var cultureInfo = System.Globalization.CultureInfo.CurrentUICulture;
            var regionCode = cultureInfo.Name;
            var languageCode = cultureInfo.TwoLetterISOLanguageName;
            // BaseUtcOffset ignores daylight saving and formats as a TimeSpan. For example, UTC+8
            // gives "08:00:00" and UTC-5 gives "-05:00:00".
            var timezone = System.TimeZoneInfo.Local.BaseUtcOffset.ToString();
            var osVersion = ReadByWMI<string>("root\\cimv2", "Win32_OperatingSystem", "Version");
            var arch = ReadByWMI<string>("root\\cimv2", "Win32_OperatingSystem", "OSArchitecture");
            var mac = ReadByWMI<string>("root\\cimv2", "Win32_NetworkAdapterConfiguration", "MacAddress", "IPEnabled  = true and MacAddress is not null");
            var ips = ReadByWMI<string[]>("root\\cimv2", "Win32_NetworkAdapterConfiguration ", "IPAddress", "IPEnabled  = true and MacAddress is not null");
            MACAddress = GetMacByNetworkInterface();
            // Guid is read only if the file already exists in the temp folder. A read error leaves
            // Guid null.
            if (File.Exists(Path.Combine(Path.GetTempPath(), "Guid.xml")))
            {
                try
                {
                    Guid = File.ReadAllText(Path.Combine(Path.GetTempPath(), "Guid.xml"));
                }
                catch (Exception ex)
                {

                }
            }
            try
            {
                // 创建查询对象
                SelectQuery query = new SelectQuery("select * from Win32_ComputerSystemProduct");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            // Only the first product instance is used. A missing UUID throws
                            // NullReferenceException, which the catch below absorbs, leaving Uuid
                            // null.
                            Uuid = obj["UUID"].ToString();
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {

            }

            MachineGUID = GetMachineGUID();
            CpuId = GetCPUId();

            // The WMI IPAddress property is an array per adapter; only its first entry is kept. If
            // no enabled adapter reports addresses, IPAddress stays null.
            if (ips != null && ips.Length > 0)
            {
                IPAddress = ips[0];
            }
            // OSVersion is set only when both the version and the architecture were found;
            // otherwise it remains null.
            if (osVersion != null && arch != null)
            {
                OSVersion = osVersion + "-" + arch;
            }

            TimeZone = timezone;
            Language = languageCode;
            Country = regionCode;
            // A missing monitor entry yields 0 from the WMI helper, so both screen sizes can be 0.
            ScreenHeight = (int)screenHeight;
            ScreenWidth = (int)screenWidth;
            // The first two divisions are integer divisions on UInt64; only the last is floating
            // point before rounding up. Example: 17,054,220,288 bytes, divided by 1024 twice,
            // gives 16264; 16264 / 1024.0 is about 15.88, which rounds up to "16GB". If no value
            // was read, the result is "0GB".
            PhysicalMemory = Math.Ceiling(totalMemory / 1024 / 1024 / 1024.0).ToString() + "GB";
            DeviceModels = model;
            DeviceBrand = manufacturer;
        }

        /// <summary>
        /// Returns the ProcessorId of the first processor instance. It returns "" when there are no
        /// instances, or when the property is null and ToString throws into the catch.
        /// </summary>
        public string GetCPUId()
        {//显示处理器ID
            try
            {

                using (ManagementClass management = new ManagementClass("Win32_Processor"))
                using (ManagementObjectCollection collection = management.GetInstances())
                {
                    string str = null;
                    foreach (ManagementObject obj in collection)
                    {
                        str = obj.Properties["ProcessorId"].Value.ToString();
                        return str;
                    }
                    return "";
                }
            }
            catch (Exception)
            {

                return "";
            }
        }

        /// <summary>
        /// Reads MachineGuid from both the 64-bit and the 32-bit registry views. The fallback value
        /// "default" marks a missing value. If the Cryptography key is absent, OpenSubKey returns
        /// null and the following call throws into the catch, which returns "".
        /// </summary>
        public string GetMachineGUID()
        {
            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey localKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                RegistryKey cryptographyKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", RegistryKeyPermissionCheck.ReadSubTree);
                RegistryKey cryptographyKey32 = localKey32.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", RegistryKeyPermissionCheck.ReadSubTree);
                object currentMachineGuid = cryptographyKey.GetValue("MachineGuid", "default");
                object currentMachineGuid32 = cryptographyKey32.GetValue("MachineGuid", "default");
                cryptographyKey.Close();
                cryptographyKey32.Close();
                localKey.Close();
                localKey32.Close();
                cryptographyKey.Dispose();
                cryptographyKey32.Dispose();
                localKey.Dispose();
                localKey32.Dispose();
                cryptographyKey = null;
                cryptographyKey32 = null;
                localKey = null;
                localKey32 = null;
                
                // The 64-bit view is preferred; the 32-bit value is used only when the first one
                // is missing or null.
                if (currentMachineGuid!=null&&currentMachineGuid.ToString()!="default")
                {
                    return currentMachineGuid.ToString();
                }
                else if (currentMachineGuid32 != null && currentMachineGuid32.ToString() != "default")
                {
                    return currentMachineGuid32.ToString();
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {

                return "";
            }
        }

        /// <summary>
        /// Walks the interfaces that are up and formats each physical address as colon-separated
        /// hex, for example bytes 00 1A 2B 3C 4D 5E become "00:1A:2B:3C:4D:5E". The first six hex
        /// digits are checked against the prefix list: a listed prefix clears the result and the
        /// search continues, while the first unlisted address wins. Interfaces with no physical
        /// address produce "" and are skipped. If nothing is kept, the product UUID is returned in
        /// its place, so MACAddress may not hold a MAC.
        /// </summary>
        public string GetMacByNetworkInterface()
        {
            string macAddress = string.Empty;
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                string[] invalidMacPrefixes = { "000569", "000C29", "005056", "001C14", "001C42", "0003FF", "000F4B", "00163E", "080027" };
                foreach (var nif in interfaces)
                {
                    if (nif.OperationalStatus == OperationalStatus.Up)
                    {
                        macAddress = BitConverter.ToString(nif.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":");
                        if (!string.IsNullOrEmpty(macAddress))
                        {
                            // An address shorter than three bytes makes Substring throw. The outer
                            // catch then returns that short string without trying the UUID
                            // fallback.
                            string macPrefix = macAddress.Replace(":", "").Substring(0, 6);
                            if (!invalidMacPrefixes.Contains(macPrefix))
                            {
                                break;
                            }
                            else
                            {
                                macAddress = string.Empty;
                            }
                        }
                    }
                }
                if (string.IsNullOrEmpty(macAddress))
                {
                    // 创建查询对象
                    SelectQuery query = new SelectQuery("select * from Win32_ComputerSystemProduct");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            using (obj)
                            {
                                macAddress = obj["UUID"].ToString();
                            }
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {

            }
            return macAddress;
        }

        #endregion
    }
}
