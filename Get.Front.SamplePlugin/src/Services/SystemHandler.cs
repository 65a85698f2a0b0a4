/*
 * Gathers hardware and load details of the Windows machine as display strings, through WMI
 * queries, performance counters and the .NET network and drive APIs. GetSystemInfo returns the
 * machine name with static facts: processor, RAM, OS, disks, network adapters, video, BIOS and
 * motherboard. GetCurrentSystemInfo returns a snapshot of CPU, RAM and disk usage plus
 * temperature. Each collector catches its own errors and yields "N/A" or an empty list, so one
 * failing source leaves the other entries intact. GetSystemInfo should run first, because it fills
 * TotalMemory, which the RAM usage figure is computed from.
 */
using Data.Helpers;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;

namespace Get.Front.SamplePlugin.Services;

public class SystemHandler : ISystemHandler
{
    /// <summary>
    /// Total physical memory in bytes, written only by GetMemoryInfo.
    /// </summary>
    private double TotalMemory { get; set; }

    public (string, Dictionary<string, string>) GetSystemInfo()
    {
        return CollectStaticInfo();
    }

    public Dictionary<string, string> GetCurrentSystemInfo()
    {
        return CollectDynamicInfo();
    }

    private Dictionary<string, string> CollectDynamicInfo()
    {
        // Building this takes at least one second, because GetCpuUsage sleeps between two samples.
        var dynamicInfo = new Dictionary<string, string>
        {
            {"CpuUsage", GetCpuUsage()},
            {"RamUsage", GetMemoryUsage()}
        };

        var diskUsages = GetDiskUsage();
        // Keys are numbered in enumeration order, for example DisksUsage[0] and DisksUsage[1];
        // only drives that are ready get a slot.
        int i = 0;
        foreach (var diskUsage in diskUsages)
        {
            dynamicInfo.Add($"DisksUsage[{i}]", diskUsage);
            i++;
        }
        dynamicInfo.Add("Temperature", GetTemperatureInfo());

        return dynamicInfo;
    }

    private (string,Dictionary<string, string>) CollectStaticInfo()
    {
        var staticInfo = new Dictionary<string, string>();

        string machineName = Environment.MachineName;

        staticInfo.Add("Processor", GetWmiInfo("Win32_Processor", "Name"));
        staticInfo.Add("RAM", GetMemoryInfo());
        staticInfo.Add("OS", GetWmiInfo("Win32_OperatingSystem", "Caption,Version"));

        var disks = GetDiskInfo();
        int i = 0;
        foreach (var disk in disks)
        {
            staticInfo.Add($"Disk[{i}]", disk);
            i++;
        }

        // The counter restarts, so network keys begin at Network[0]; adapters with blank text are
        // skipped without using up an index.
        i = 0;
        var networks = GetNetworkAdaptersInfo();
        foreach (var network in networks.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            staticInfo.Add($"Network[{i}]", network);
            i++;
        }

        staticInfo.Add("VideoController", GetWmiInfo("Win32_VideoController", "Name,AdapterRAM"));
        staticInfo.Add("Bios", GetWmiInfo("Win32_BIOS", "Manufacturer,Name,Version"));
        staticInfo.Add("Motherboard", GetWmiInfo("Win32_BaseBoard", "Product,Manufacturer,SerialNumber"));

        return (machineName,staticInfo);
    }

    private List<string> GetNetworkAdaptersInfo()
    {
        try
        {
            var adaptersInfo = new List<string>();

            var adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var adapter in adapters)
            {
                // Each adapter becomes one multi-line string; its IP addresses are appended to the
                // last line with no separator between them.
                string info = $"{adapter.Name} ({adapter.NetworkInterfaceType}) " +
                             $"[Status = {adapter.OperationalStatus}]:\n" +
                             $"  MAC: {adapter.GetPhysicalAddress()}\n";

                foreach (var ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    info += $"  IP: {ip.Address}";
                }

                adaptersInfo.Add(info);
            }

            return adaptersInfo;
        }
        catch
        {
            return new List<string>();
        }
    }

    private string GetMemoryInfo()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");

            foreach (ManagementObject moj in searcher.Get())
            {
                // The first result row is enough. Its byte count is kept for GetMemoryUsage; for
                // example, 17179869184 bytes gives "16.00 GB".
                TotalMemory = Convert.ToDouble(moj["TotalPhysicalMemory"]);
                return $"{TotalMemory / (1024.0 * 1024 * 1024):N2} GB";
            }
        }
        catch
        {
            return "N/A";
        }

        // Reached only when the query returns no rows.
        return "N/A RAM";
    }

    private List<string> GetDiskInfo()
    {
        try
        {
            var list = new List<string>();

            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject moj in searcher.Get())
            {
                double sizeInBytes = Convert.ToDouble(moj["Size"]);
                // Size is converted to double first, so the division keeps the fraction; for
                // example, 256060514304 bytes shows as 238.47 GB.
                list.Add($"{moj["Model"]}: {sizeInBytes / (1024 * 1024 * 1024):N2} GB");
            }
            return list;
        }
        catch
        {
            return new List<string>();
        }
    }

    private string GetCpuUsage()
    {
        try
        {
            using var cpuCounter = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total");
            // A processor-time counter's first NextValue has no earlier sample to compare with, so
            // a second reading is taken one second later, blocking the calling thread.
            cpuCounter.NextValue();
            Thread.Sleep(1000);
            return $"{cpuCounter.NextValue():N1}%";
        }
        catch
        {
            return "N/A";
        }
    }

    private string GetMemoryUsage()
    {
        try
        {
            using var ramCounter = new System.Diagnostics.PerformanceCounter("Memory", "Available MBytes");
            float availableMB = ramCounter.NextValue();
            // Available MBytes is set against the total taken from TotalMemory. For example, 16384
            // MB total with 4096 MB available reports 12288 MB used, or 75.0%.
            double totalMB = TotalMemory / (1024.0 * 1024);
            double usedMB = totalMB - availableMB;
            return $"{usedMB:N0} MB / {totalMB:N0} MB ({(usedMB / totalMB) * 100:N1}%)";
        }
        catch
        {
            return "N/A";
        }
    }

    private List<string> GetDiskUsage()
    {
        try
        {
            var drivesUsage = new List<string>();

            var drives = DriveInfo.GetDrives();

            foreach (var drive in drives)
            {
                if (drive.IsReady)
                {
                    // These sizes are long values, so the divisions truncate to whole gigabytes
                    // before N1 formatting; for example, 120.9 GB used prints as 120.0GB.
                    long usedSpace = drive.TotalSize - drive.TotalFreeSpace;
                    drivesUsage.Add($"{drive.Name}: {usedSpace / (1024 * 1024 * 1024):N1}GB / {drive.TotalSize / (1024 * 1024 * 1024):N1}GB");
                }
            }

            return drivesUsage;
        }
        catch
        {
            return new List<string>();
        }
    }

    private string GetWmiInfo(string className, string properties)
    {
        try
        {
            string info = "";
            // The same comma-separated list drives both the SELECT and the values read back.
            // Values from every returned row are joined with spaces, so "Caption,Version" yields
            // the caption, a space, then the version.
            var searcher = new ManagementObjectSearcher($"SELECT {properties} FROM {className}");
            foreach (ManagementObject moj in searcher.Get())
            {
                foreach (var prop in properties.Split(','))
                {
                    var value = moj[prop.Trim()];
                    if (value != null)
                    {
                        // AdapterRAM bytes become megabytes without a trailing space; for example,
                        // 4294967296 gives 4096 MB.
                        if (prop.Trim() == "AdapterRAM")
                        {
                            info += $"{Convert.ToDouble(value) / (1024 * 1024):N0} MB";
                        }
                        else
                        {
                            info += $"{value} ";
                        }
                    }
                }
            }
            return info.Trim();
        }
        catch
        {
            return "N/A";
        }
    }

    private string GetTemperatureInfo()
    {
        try
        {
            string temperature = "";
            using var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSAcpi_ThermalZoneTemperature");
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                // The WMI value is in tenths of a kelvin, so 3032 becomes (3032 - 2732) / 10 =
                // 30.0°C; readings from several thermal zones are joined with spaces.
                double currentTemp = (Convert.ToDouble(obj["CurrentTemperature"]) - 2732) / 10.0;
                temperature += $"{currentTemp:N1}°C ";
            }
            return temperature.Trim();
        }
        catch
        {
            return "N/A";
        }
    }
}
