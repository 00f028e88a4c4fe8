/*
 * Tests CheckRegistry and NETVersion against registry entries that each test writes itself.
 * CheckRegistry looks for a key, optionally a value in it, and optionally that value's data. Ok
 * true requires all given parts to exist and match, and Ok false expects the opposite. NETVersion
 * reads the Release of v4\Full and the Version of v3.5. Dispose runs after each test and removes
 * whatever either test created.
 */
using System;
using EVVOLOR.Base.Tests;
using Microsoft.Win32;
using Xunit;

namespace EVVOLOR.Base.UnitTests
{
    /// <summary>
    /// Writes keys into Mono's registry and removes them afterwards. Each key is written inside
    /// using, which flushes it, so the check finds it under any spelling of its path.
    /// </summary>
    public class RegistryTests : IDisposable
    {
        private const string Key = @"Software\EVVOLORUnitTests";
        private const string Ndp = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

        public void Dispose()
        {
            // false means a missing key is not an error, so Dispose works whichever test ran.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            Registry.LocalMachine.DeleteSubKeyTree(Ndp + @"\v4", false);
            Registry.LocalMachine.DeleteSubKeyTree(Ndp + @"\v3.5", false);
            // NDP itself is deleted only when it is left empty, so entries that existed before
            // survive.
            using (var ndp = Registry.LocalMachine.OpenSubKey(Ndp))
            {
                if (ndp != null && ndp.SubKeyCount == 0)
                {
                    Registry.LocalMachine.DeleteSubKey(Ndp);
                }
            }
        }

        [Fact]
        public void CheckRegistryComparesKeyValueAndDataWithOk()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue("Name", "Data");
            }
            var path = @"HKEY_CURRENT_USER\" + Key;

            Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("CheckRegistry", "Key", path, "Ok", "true").TestStatus);
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("CheckRegistry", "Key", path, "Ok", "false").TestStatus);
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("CheckRegistry", "Key", path + "Absent", "Ok", "true").TestStatus);
            // An absent key fails with Ok true and passes with Ok false.
            Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("CheckRegistry", "Key", path + "Absent", "Ok", "false").TestStatus);

            Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("CheckRegistry", "Key", path, "Value", "Name", "Ok", "true").TestStatus);
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("CheckRegistry", "Key", path, "Value", "Name", "Ok", "false").TestStatus);
            var result = Checks.Slave("CheckRegistry", "Key", path, "Value", "Other", "Ok", "true");
            // A missing value is marked on the result entry named "VALUE".
            Assert.Equal(TestStatusEnum.Failed, result.Status("VALUE"));
            Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("CheckRegistry", "Key", path, "Value", "Other", "Ok", "false").TestStatus);

            Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("CheckRegistry", "Key", path, "Value", "Name", "Data", "Data", "Ok", "true").TestStatus);
            result = Checks.Slave("CheckRegistry", "Key", path, "Value", "Name", "Data", "Other", "Ok", "true");
            // Data that differs from the stored string is marked on the entry named "DATA".
            Assert.Equal(TestStatusEnum.Failed, result.Status("DATA"));
            Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("CheckRegistry", "Key", path, "Value", "Name", "Data", "Other", "Ok", "false").TestStatus);
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("CheckRegistry", "Key", path, "Value", "Name", "Data", "Data", "Ok", "false").TestStatus);
        }

        [Fact]
        public void NetVersionReadsTheReleaseAndTheOlderKeys()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Ndp + @"\v4\Full"))
            {
                // The Release is written as a DWORD; for this value the check reports version
                // 4.8.0, as the assertions show.
                key.SetValue("Release", 528040, RegistryValueKind.DWord);
            }

            var result = Checks.Slave("NETVersion", "Allowed", "4.7");
            Assert.Equal(TestStatusEnum.Successfull, result.TestStatus);
            Assert.Equal("Allowable Framework version 4.8.0 is installed.", result.ParamsResult[0].Value);
            // With 4.8.0 installed, Allowed 4.7 passes and 4.8.1 fails, so Allowed acts as a
            // minimum here.
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("NETVersion", "Allowed", "4.8.1").TestStatus);
            result = Checks.Slave("NETVersion", "NotAllowed", "4.8");
            Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
            // The forbidden message quotes the parameter, "4.8", not the installed "4.8.0".
            Assert.Equal("Forbidden Framework version 4.8 installed.", result.ParamsResult[0].Value);

            // Before the v3.5 key exists, 3.5 is not found. Once Version is written, the check
            // passes and reports the full version string.
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("NETVersion", "Allowed", "3.5").TestStatus);
            using (var key = Registry.LocalMachine.CreateSubKey(Ndp + @"\v3.5"))
            {
                key.SetValue("Version", "3.5.30729.4926");
            }
            result = Checks.Slave("NETVersion", "Allowed", "3.5");
            Assert.Equal(TestStatusEnum.Successfull, result.TestStatus);
            Assert.Equal("Allowable Framework version 3.5.30729.4926 is installed.", result.ParamsResult[0].Value);
        }
    }
}
