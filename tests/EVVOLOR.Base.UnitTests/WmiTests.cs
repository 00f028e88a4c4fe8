/*
 * Checks read machine facts from a WMI_DATA XML file, and these tests drive them through that
 * file. Each test writes elements named after WMI classes, with attributes for their properties,
 * through Machine. It then runs a check with Checks.Slave, passing name/value argument pairs, and
 * reads the overall status and the per-parameter results. xUnit builds a new instance for each
 * test, so each test gets its own temp file, and Dispose clears the variable and deletes the file
 * afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Tests;
using Xunit;

namespace EVVOLOR.Base.UnitTests
{
    /// <summary>
    /// The five checks that read WMI, each against a WMI_DATA file that describes a Windows
    /// machine. WMI_DATA is one setting of the process, so these tests share one class and run
    /// one after another.
    /// </summary>
    public class WmiTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the empty file now, and Machine overwrites it each time it is
        /// called.
        /// </summary>
        private readonly string _file = Path.GetTempFileName();

        public void Dispose()
        {
            // Clearing the variable keeps a later test from reading a file that is about to be
            // deleted.
            Environment.SetEnvironmentVariable("WMI_DATA", null);
            File.Delete(_file);
        }

        private void Machine(string instances)
        {
            // A second call replaces the whole machine, which OSVersionMatchesEachForm uses to
            // switch operating systems.
            File.WriteAllText(_file, "<Wmi>" + instances + "</Wmi>");
            Environment.SetEnvironmentVariable("WMI_DATA", _file);
        }

        [Fact]
        public void CheckHddComparesTheVolumeWithEachLimit()
        {
            // Size 536870912000 bytes is 512000 × 1048576, and FreeSpace 107374182400 is 102400 ×
            // 1048576. The limits below are those numbers in megabytes, so a limit equal to the
            // disk passes.
            Machine("<Win32_LogicalDisk Caption=\"A:\" Size=\"0\" FileSystem=\"FAT\" /><Win32_LogicalDisk Caption=\"C:\" Size=\"536870912000\"" +
                " FreeSpace=\"107374182400\" FileSystem=\"NTFS\" DriveType=\"3\" Compressed=\"False\" />");

            // The lower-case volume "c" still finds "C:". FileSystem accepts a comma list, and
            // results come back in argument order, so index 2 is FileSystem and index 4 is
            // DriveType.
            var result = Checks.Slave("CheckHDD", "Volume", "c", "Size", "512000", "FreeSpace", "102400",
                "FileSystem", "NTFS,FAT32", "DriveType", "3", "CompressionAllowed", "false");
            Assert.Equal(TestStatusEnum.Successfull, result.TestStatus);
            Assert.Equal(6, result.ParamsResult.Count);
            Assert.All(result.ParamsResult, p => Assert.Equal(TestStatusEnum.Successfull, p.TestStatus));
            Assert.Equal("File system of disk is \"NTFS\".", result.ParamsResult[2].Value);
            Assert.Equal("Drive type \"Local Disk\" corresponds to requirement.", result.ParamsResult[4].Value);

            // The limit is one megabyte over the size, so Size fails and the whole check fails,
            // while FreeSpace still passes.
            result = Checks.Slave("CheckHDD", "Volume", "C", "Size", "512001", "FreeSpace", "102400");
            Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
            Assert.Equal(TestStatusEnum.Failed, result.Status("SIZE"));
            Assert.Equal(TestStatusEnum.Successfull, result.Status("FREESPACE"));

            // Drive A has FAT, which is not the required FAT32.
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("CheckHDD", "Volume", "A", "FileSystem", "FAT32").TestStatus);

            // With no D element, the check gives one result, which is the not-found message.
            result = Checks.Slave("CheckHDD", "Volume", "D");
            Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
            Assert.Equal(Resources.TestResult_DiskNotFound, Assert.Single(result.ParamsResult).Value);
        }

        [Fact]
        public void CheckHddParams()
        {
            // Errors returns the messages for bad arguments. A volume of two letters and a
            // negative size are each rejected.
            Assert.Equal(new[] { string.Format(Resources.Error_ParameterMustContainOneChar, "Volume", "CheckHDD") },
                Checks.Errors("CheckHDD", "Volume", "CC"));
            Assert.Equal(new[] { string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "Size", "CheckHDD") },
                Checks.Errors("CheckHDD", "Volume", "C", "Size", "-1"));
        }

        [Fact]
        public void CheckMemoryComparesMegabytesWithKilobytes()
        {
            // The values are kilobytes: 8388608 KB is 8192 MB, and FreeVirtualMemory 1048576 KB is
            // 1024 MB.
            Machine("<Win32_OperatingSystem TotalVisibleMemorySize=\"8388608\" FreePhysicalMemory=\"4194304\"" +
                " TotalVirtualMemorySize=\"16777216\" FreeVirtualMemory=\"1048576\" />");

            // The zero limit for available physical memory produces no result, so only the
            // physical memory entry is returned.
            var result = Checks.Slave("CheckMemory", "PhysicalMemmory", "8192", "AvailablePhysicalMemmory", "0");
            Assert.Equal(TestStatusEnum.Successfull, result.TestStatus);
            Assert.Equal("PHYSICALMEMMORY", Assert.Single(result.ParamsResult).Name);

            // A limit of 1025 MB is one over the 1024 MB free, so that entry fails.
            result = Checks.Slave("CheckMemory", "PhysicalMemmory", "8192", "AvailableVirtualMemmory", "1025");
            Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
            Assert.Equal(TestStatusEnum.Successfull, result.Status("PHYSICALMEMMORY"));
            Assert.Equal(TestStatusEnum.Failed, result.Status("AVAILABLEVIRTUALMEMMORY"));
        }

        [Fact]
        public void OSVersionMatchesEachForm()
        {
            Machine("<Win32_OperatingSystem Caption=\"Microsoft Windows 10 Pro\" Version=\"10.0.19045\" SystemDrive=\"C:\"" +
                " OSArchitecture=\"64-bit\" /><Win32_QuickFixEngineering HotFixID=\"KB5001716\" />");

            // Allowed and Forbidden take semicolon lists, and HotFixID takes a comma list. Version
            // "10.0" matches "10.0.19045", "64" matches "64-bit", and the lower-case hotfix ID
            // matches the stored one.
            var result = Checks.Slave("OSVersion", "Allowed", "win10", "Forbidden", "wins2019;winxp", "Version", "10.0",
                "SystemDrive", "c", "OSArchitecture", "64", "HotFixID", "kb5001716");
            Assert.Equal(TestStatusEnum.Successfull, result.TestStatus);
            Assert.Equal(6, result.ParamsResult.Count);
            Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("OSVersion", "Allowed", "win10P").TestStatus);

            // The installed hotfix matches and the second one does not, so the HotFixID result at
            // index 1 names only the missing ID.
            result = Checks.Slave("OSVersion", "Allowed", "win7", "HotFixID", "KB5001716,KB0000001");
            Assert.Equal(TestStatusEnum.Failed, result.Status("Allowed"));
            Assert.Equal("Not found: KB0000001", result.ParamsResult[1].Value);

            // Both the version and the architecture differ from the machine.
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("OSVersion", "Version", "6.1", "OSArchitecture", "32").TestStatus);

            Machine("<Win32_OperatingSystem Caption=\"Microsoft Windows Server 2019 Standard\" />");
            // The same form passes when listed in Allowed and fails when listed in Forbidden.
            Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("OSVersion", "Allowed", "winxp;wins2019").TestStatus);
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("OSVersion", "Forbidden", "wins2019").TestStatus);

            Machine("<Win32_OperatingSystem Caption=\"Microsoft Windows XP Professional\" />");
            Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("OSVersion", "Allowed", "winxp").TestStatus);
        }

        [Fact]
        public void CheckComputerIdRefusesABlacklistedSerialNumber()
        {
            Machine("<Win32_BIOS SerialNumber=\"ABC123\" Manufacturer=\"Dell Inc.\" />");

            // The serial number ABC123 matches the listed "abc123" despite the different case, so
            // the check fails.
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("CheckComputerID", "InvalidBiosSerialNumber", "XYZ;abc123").TestStatus);
            var result = Checks.Slave("CheckComputerID", "InvalidBiosSerialNumber", "XYZ", "InvalidBiosManufacturer", "HP");
            Assert.Equal(TestStatusEnum.Successfull, result.TestStatus);
            Assert.Equal(2, result.ParamsResult.Count);
        }

        [Fact]
        public void WindowsPerformanceIndexComparesScores()
        {
            Machine("<Win32_WinSAT CPUScore=\"7.9\" MemoryScore=\"5.5\" DiskScore=\"8.1\" WinSPRLevel=\"5.5\" />");

            // A minimum equal to the score passes, as for CPU 7.9, and so does one below the
            // score, as for HDD 8 against 8.1.
            var result = Checks.Slave("WindowsPerformanceIndex", "CPU", "7.9", "HDD", "8");
            Assert.Equal(TestStatusEnum.Successfull, result.TestStatus);
            Assert.Equal(2, result.ParamsResult.Count);

            // RAM 6 is above the MemoryScore of 5.5.
            result = Checks.Slave("WindowsPerformanceIndex", "CPU", "7", "RAM", "6");
            Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
            Assert.Equal(TestStatusEnum.Successfull, result.Status("CPU"));
            Assert.Equal(TestStatusEnum.Failed, result.Status("RAM"));

            // The data has no graphics score, so a minimum of 1 fails.
            result = Checks.Slave("WindowsPerformanceIndex", "GRAPHICS", "1");
            Assert.Equal(TestStatusEnum.Failed, result.Status("GRAPHICS"));

            // A minimum with a dot decimal means the same where the culture writes a comma.
            var culture = Thread.CurrentThread.CurrentCulture;
            // German culture writes 7,9, so "7.9" must still be read with a dot.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("WindowsPerformanceIndex", "CPU", "7.9").TestStatus);
            }
            finally
            {
                // The culture is restored in finally so that a failed assert does not leave German
                // culture on this thread for later tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
