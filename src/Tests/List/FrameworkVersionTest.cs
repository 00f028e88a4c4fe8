/*
 * Decides whether the .NET Framework versions installed on the machine meet an "Allowed" list and
 * avoid a "NotAllowed" list. Each list is a comma- or semicolon-separated string of versions.
 * DoSlave runs CheckVersions once per key. Each run first maps the Release value under the v4 Full
 * registry key to a 4.5+ version string, then falls back to scanning the older version subkeys
 * under the NDP key in HKEY_LOCAL_MACHINE. Versions are compared by removing dots and comparing
 * the numeric prefixes of their common length. CheckParams validates parameter names and values so
 * that every list entry is numeric.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVVOLOR.Base;
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Tests;
using Microsoft.Win32;

namespace EVVOLOR.Tests.List
{
    [Serializable]
    public class FrameworkVersionTest : BaseTest
    {
        #region .ctor

        public FrameworkVersionTest(TestParameterCollection parameters)
            : base(parameters)
        {
        }

        #endregion .ctor

        #region BaseTest Members

        public override string TestType
        {
            get
            {
                return "NETVersion";
            }
        }

        public override int StartProgressPercent
        {
            get
            {
                return 50;
            }
        }

        public override TestResult DoSlave(TestArgument arg)
        {
            var _result = new TestResult() { StartDate = DateTime.Now };

            // Starts true so that an absent "Allowed" parameter cannot fail the test, because
            // CheckVersions leaves the ref flag untouched when its key is missing.
            var allowedTrue = true;
            var allowed = CheckVersions(ref allowedTrue, "Allowed", true);
            if (allowed != null)
            {
                _result.ParamsResult.Add(allowed);
            }

            // Starts false for the same reason, so an absent "NotAllowed" parameter counts as no
            // forbidden version found.
            var deniedTrue = false;
            var notAllowed = CheckVersions(ref deniedTrue, "NotAllowed", false);
            if (notAllowed != null)
            {
                _result.ParamsResult.Add(notAllowed);
            }

            _result.EndDate = DateTime.Now;
            // Passes only when no forbidden version matched and an allowed one did, or when the
            // corresponding list was not given.
            _result.TestStatus = !deniedTrue && allowedTrue ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
            return _result;
        }

        /// <summary>
        /// Returns null when the key is absent or its value is empty. Otherwise it sets the ref
        /// flag to whether any listed version matched, trying the 4.5+ check before the
        /// older-version scan. The entry's status is inverted for the forbidden list, so a match
        /// there fails.
        /// </summary>
        private TestParamsResult CheckVersions(ref bool versionIsInstalled, string key, bool allowed)
        {
            var param = Parameters
                .Where(x => x.Name.ToUpper() == key.ToUpper())
                .FirstOrDefault()?
                .Value;

            if (!string.IsNullOrEmpty(param))
            {
                var allowedResult = new TestParamsResult(key) { StartDate = DateTime.Now };
                // RemoveEmptyEntries makes "4.5,,4.6;" yield just two entries.
                var allowedNetVersionsArray = param.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                string message;
                versionIsInstalled = Check45AndlaterVersions(allowedNetVersionsArray, allowed, out message);
                if (!versionIsInstalled)
                {
                    versionIsInstalled = Check40AndOlderVersions(allowedNetVersionsArray, allowed, out message);
                }
                allowedResult.EndDate = DateTime.Now;
                if (allowed)
                {
                    allowedResult.TestStatus = versionIsInstalled ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
                }
                else
                {
                    allowedResult.TestStatus = !versionIsInstalled ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
                }
                allowedResult.Value = message;
                return allowedResult;
            }
            return null;
        }

        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            var list = base.CheckParams(parameters);
            // Allowed names are compared case-sensitively here, and each of the two names may
            // appear at most once.
            if ((parameters == null) ||
                ((parameters.Count != 2) && (parameters.Count != 1)) ||
                (parameters.Any(p => p.Name != "Allowed" && p.Name != "NotAllowed")) ||
                (parameters.Count(p => p.Name == "Allowed") > 1) ||
                (parameters.Count(p => p.Name == "NotAllowed") > 1))
            {
                list.Add(string.Format(Resources.Error_CommandWrongParams, TestType, "Allowed or NotAllowed"));
            }
            else
            {
                var error = "";

                var keyAllowed = Parameters
                            .Where(x => x.Name.ToUpper() == "Allowed".ToUpper())
                            .FirstOrDefault()?
                            .Value;
                if (keyAllowed != null)
                {
                    error = ParameterValueValidate(keyAllowed, "Allowed".ToUpper(), false);
                }
                if (!string.IsNullOrEmpty(error))
                {
                    list.Add(error);
                }

                error = "";
                var keyNotAllowed = Parameters
                            .Where(x => x.Name.ToUpper() == "NotAllowed".ToUpper())
                            .FirstOrDefault()?
                            .Value;
                if (keyNotAllowed != null)
                {
                    error = ParameterValueValidate(keyNotAllowed, "NotAllowed".ToUpper(), false);
                }
                if (!string.IsNullOrEmpty(error))
                {
                    list.Add(error);
                }
            }
            return list;
        }

        #endregion BaseTest Members

        private const string SUBKEY = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

        /// <summary>
        /// Returns "-1" when the key is missing, or when the Release value is absent or not an int,
        /// because the cast then throws and the exception is caught.
        /// </summary>
        private string Get45PlusVersion()
        {
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(SUBKEY))
            {
                if (ndpKey != null)
                {
                    var get45 = ndpKey.GetValueNames().Where(x => x == "Release");
                    if (get45 != null)
                    {
                        try
                        {
                            return GetVersionOfRelease((int)ndpKey.GetValue("Release"));
                        }
                        catch
                        {
                            return "-1";
                        }
                    }
                }
                return "-1";
            }
        }

        /// <summary>
        /// Thresholds are tested from highest to lowest, so the first match wins. For example,
        /// 461900 is below 528040 but at least 461808, which gives "4.7.2". Any value below 378389
        /// gives "-1".
        /// </summary>
        private string GetVersionOfRelease(int releaseKey)
        {
            if (releaseKey >= 528040)
                return "4.8.0";
            if (releaseKey >= 461808)
                return "4.7.2";
            if (releaseKey >= 461308)
                return "4.7.1";
            if (releaseKey >= 460798)
                return "4.7.0";
            if (releaseKey >= 394802)
                return "4.6.2";
            if (releaseKey >= 394254)
                return "4.6.1";
            if (releaseKey >= 393295)
                return "4.6.0";
            if (releaseKey >= 379893)
                return "4.5.2";
            if (releaseKey >= 378675)
                return "4.5.1";
            if (releaseKey >= 378389)
                return "4.5.0";
            return "-1";
        }

        /// <summary>
        /// Returns true on the first list entry that matches the installed 4.5+ version. With the
        /// allowed list, a match means the installed version is at least the entry. With the
        /// forbidden list, it means the prefixes are equal. The message is set either way.
        /// </summary>
        private bool Check45AndlaterVersions(string[] listAllowedNetVersions, bool allowed, out string message)
        {
            string version = Get45PlusVersion();
            // Removing the dots turns "4.7.2" into "472", while "-1" stays "-1", which is the
            // sentinel for no 4.5+ version.
            string checkingVersion = version.Replace(".", "");
            if (checkingVersion != "-1")
            {
                foreach (var allowedVersion in listAllowedNetVersions)
                {
                    var arraySource = allowedVersion.Replace(".", "");
                    // Only the common prefix length is compared: with "472" installed and entry
                    // "4.6", the length is 2, giving 47 against 46, which passes as allowed but
                    // not as forbidden.
                    var minLength = arraySource.Length > checkingVersion.Length ? checkingVersion.Length : arraySource.Length;
                    var intAllowedVersion = ParseKey(arraySource, minLength);
                    var intVersion = ParseKey(checkingVersion, minLength);
                    // Entries whose prefix is below 45, such as "4.0" giving 40, are skipped here
                    // and handled by the older-version scan.
                    if (intAllowedVersion >= 45)
                    {
                        if (allowed && intVersion >= intAllowedVersion || !allowed && intVersion == intAllowedVersion)
                        {
                            message = allowed ?
                                string.Format(Resources.TestResult_AllowedFrameworkIsInstalled, version) :
                                string.Format(Resources.TestResult_ForbiddenFrameworkIsInstalled, allowedVersion);
                            return true;
                        }
                    }
                }
            }
            message = allowed ?
                Resources.TestResult_NoneOfAllowableFrameworkIsntInstalled :
                Resources.TestResult_NoneOfForbiddenFrameworkIsntInstalled;
            return false;
        }

        /// <summary>
        /// Looks at every subkey of NDP whose name starts with "v", except "v4", which the 4.5+
        /// check covers. It returns on the first subkey whose version equals a list entry by
        /// prefix. Equality is used for both lists here.
        /// </summary>
        private bool Check40AndOlderVersions(string[] listAllowedNetVersions, bool allowed, out string message)
        {
            bool result = false;
            string versionString = "";
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                var localKeys = ndpKey.GetSubKeyNames();
                foreach (var versionKeyName in localKeys)
                {
                    if ((versionKeyName != "v4") && (versionKeyName.StartsWith("v")))
                    {
                        using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
                        {
                            result = CompareParameterWithOlderVersion(versionKey, listAllowedNetVersions, out versionString);
                        }
                        if (result)
                        {
                            message =allowed ?
                                string.Format(Resources.TestResult_AllowedFrameworkIsInstalled, versionString) :
                                string.Format(Resources.TestResult_ForbiddenFrameworkIsInstalled, versionString);

                            return result;
                        }
                    }
                }
            }
            message = allowed ?
                Resources.TestResult_NoneOfAllowableFrameworkIsntInstalled :
                Resources.TestResult_NoneOfForbiddenFrameworkIsntInstalled;
            return false;
        }

        /// <summary>
        /// Reads the key's "Version" value and matches it against the list by equal numeric prefix.
        /// For example, "3.5.30729" becomes "3530729", and entry "3.5" becomes "35", so comparing
        /// 35 with 35 is a match. When the key has no Version value, it descends into a subkey
        /// instead.
        /// </summary>
        private bool CompareParameterWithOlderVersion(RegistryKey versionKey, string[] listAllowedNetVersions, out string version)
        {
            string versionName = (string)versionKey.GetValue("Version", "");
            string checkingVersion = versionName.Replace(".", "");
            if (!string.IsNullOrEmpty(checkingVersion))
            {
                foreach (var compareVersion in listAllowedNetVersions)
                {
                    var sourceArray = compareVersion.Replace(".", "");
                    var minLength = sourceArray.Length > checkingVersion.Length ? checkingVersion.Length : sourceArray.Length;
                    if (minLength > 0 && !string.IsNullOrEmpty(checkingVersion) && ParseKey(checkingVersion, minLength) == ParseKey(sourceArray, minLength))
                    {
                        version = versionName;
                        return true;
                    }
                }
            }
            else
            {
                var names = versionKey.GetSubKeyNames();
                foreach (var name in names)
                {
                    using (RegistryKey subKey = versionKey.OpenSubKey(name))
                    {
                        // The return inside the loop means only the first subkey is examined,
                        // whatever its outcome.
                        return CompareParameterWithOlderVersion(subKey, listAllowedNetVersions, out version);
                    }
                }
            }
            version = versionName;
            return false;
        }

        /// <summary>
        /// Parses the first length characters, returning -1 when they are not a number, so "4x"
        /// with length 2 gives -1.
        /// </summary>
        private long ParseKey(string version, int length)
        {
            if (long.TryParse(version.Substring(0, length), out long key))
            {
                return key;
            }
            return -1;
        }

        /// <summary>
        /// Returns an empty string when the value is valid, otherwise an error message. After its
        /// dots are removed, every entry must parse as a positive long, so "4.7.2" passes as 472,
        /// while "v4" and "0" are rejected. A value made only of separators, such as ",;", has no
        /// entries and gets its own error.
        /// </summary>
        private string ParameterValueValidate(string value, string key, bool isParameterFromRegistry)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Format(isParameterFromRegistry ? Resources.Error_CommandParameterEmptyString : Resources.Error_CommandParameterEmptyString, key, TestType);
            }
            var array = value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (array.Any())
            {
                foreach (var allowedValue in array)
                {
                    var allowedValueString = allowedValue.Replace(".", "");
                    if (!long.TryParse(allowedValueString, out long value64) || (value64 <= 0))
                    {
                        return string.Format(Resources.Error_CommandParameterContainsNotAllowedSymbols, key, TestType);
                    }
                }
            }
            else
            {
                return string.Format(Resources.Error_CommandParameterDoesntContainValidValues, key, TestType);
            }
            return "";
        }
    }
}
