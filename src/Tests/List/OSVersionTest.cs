/*
 * Checks the local Windows installation against the configured parameters by reading
 * Win32_OperatingSystem and Win32_QuickFixEngineering through WMI. CheckParams validates parameter
 * names and values before a run. DoSlave takes the operating system instance and runs one check
 * per parameter kind (Allowed, Forbidden, Version, SystemDrive, OSArchitecture, HotFixID),
 * skipping any whose parameter is absent or blank. Each check that runs appends a
 * TestParamsResult, and on a mismatch it sets the shared overall result to Failed. Values are
 * lists split on comma or semicolon. Allowed, Version, SystemDrive and OSArchitecture pass when
 * any entry matches, Forbidden passes only when none matches, and HotFixID passes only when every
 * listed ID is installed.
 */
using System;
using System.Linq;
using System.Management;
using System.Collections.Generic;
using EVVOLOR.Base;
using EVVOLOR.Base.Tests;
using EVVOLOR.Base.Properties;

namespace EVVOLOR.Tests.List
{
    [Serializable]
    public class OSVersionTest : BaseTest
    {
        /// <summary>
        /// Splits every list-valued parameter, so "win7;win10" and "win7,win10" both give the two
        /// entries "win7" and "win10".
        /// </summary>
        readonly char[] separators;
        /// <summary>
        /// Maps short codes to the text searched for in the WMI Caption. WinOSFunc looks codes up
        /// exactly and case-sensitively, so "win10P" is found here, while "WIN10P" falls through to
        /// the generic name rules.
        /// </summary>
        Dictionary<string, string> OSNames = new Dictionary<string, string>();
        /// <summary>
        /// Holds the only values CheckParams accepts for OSArchitecture. Entries are trimmed before
        /// lookup, so "32; 64" is valid and "x64" is not.
        /// </summary>
        Dictionary<string, string> OSArchitectureNames = new Dictionary<string, string>();

        public OSVersionTest(TestParameterCollection parameters) : base(parameters)
        {
            OSNames = new Dictionary<string, string>();
            OSNames.Add("win7", "Windows 7");
            OSNames.Add("win7P", "Windows 7 Professional");
            OSNames.Add("win7E", "Windows 7 Enterprise");
            OSNames.Add("win8", "Windows 8.1");
            OSNames.Add("win8P", "Windows 8.1 Pro");
            OSNames.Add("win8E", "Windows 8.1 Enterprise");
            OSNames.Add("win10", "Windows 10");
            OSNames.Add("win10P", "Windows 10 Pro");
            OSNames.Add("win10E", "Windows 10 Enterprise");
            OSNames.Add("win2008", "Windows Server 2008");
            OSNames.Add("win2008S", "Windows Server 2008 Standard");
            OSNames.Add("win2008D", "Windows Server 2008 Datacenter");
            OSNames.Add("win2012", "Windows Server 2012");
            OSNames.Add("win2012S", "Windows Server 2012 Standard");
            OSNames.Add("win2012D", "Windows Server 2012 Datacenter");
            OSNames.Add("win2016", "Windows Server 2016");
            OSNames.Add("win2016S", "Windows Server 2016 Standard");
            OSNames.Add("win2016D", "Windows Server 2016 Datacenter");

            // Keys and values are identical; only the keys are ever read, by the ContainsKey check
            // in CheckParams.
            OSArchitectureNames.Add("32", "32");
            OSArchitectureNames.Add("64", "64");

            separators = new char[] { ',', ';' };
        }

        public override string TestType
        {
            get { return "OSVersion"; }
        }

        /// <summary>
        /// Overrides the base value of 0, so the slave start of this test is reported at 50
        /// percent.
        /// </summary>
        public override int StartProgressPercent
        {
            get { return 50; }
        }

        public override TestResult DoSlave(TestArgument arg)
        {
            // Starts as Successfull. The check methods only ever set the overall status to Failed
            // and never set it back, so a single failing check fails the whole test.
            var currTestResult = new TestResult() { StartDate = DateTime.Now, TestStatus = TestStatusEnum.Successfull };
            ManagementObject queryObj = null;

            try
            {
                // Keeps the last instance the query returns. Any exception from the query is
                // swallowed and leaves queryObj null.
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem"))
                {
                    foreach (var item in searcher.Get())
                    {
                        queryObj = (ManagementObject)item;
                    }
                }
            }
            catch
            {
            }

            // Without an operating system instance none of the checks below can run.
            if (queryObj == null)
            {
                // Returns with no parameter results and without EndDate set.
                currTestResult.TestStatus = TestStatusEnum.Failed;
                return currTestResult;
            }

            // Allowed is checked before Forbidden, and each call adds its own result, so a caption
            // can pass Allowed and still fail Forbidden.
            WinOSFunc(currTestResult, queryObj, true);
            WinOSFunc(currTestResult, queryObj, false);
            VersionOSFunc(currTestResult, queryObj);
            SystemDriveFunc(currTestResult, queryObj);
            OSArchitectureFunc(currTestResult, queryObj);
            // Runs its own WMI query and does not use the operating system instance.
            HotFixFunc(currTestResult);

            return currTestResult;
        }

        /// <summary>
        /// Starts from the base errors for empty names. The value checks below run only when the
        /// name and count guard passes, and each bad list adds at most one error.
        /// </summary>
        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            List<string> overralErrors = base.CheckParams(parameters);
            var allowedParameters = new[] {
                "Allowed",
                "Forbidden",
                "HotFixID",
                "OSArchitecture",
                "SystemDrive",
                "Version"
            };

            // One combined guard. A null or empty collection, more than six entries, a name
            // outside the list (case ignored), or a repeated name such as "Version" with "VERSION"
            // all produce the same single error listing the six names, and the method returns
            // before any value checks.
            if (parameters == null || parameters.Count == 0 || parameters.Count > allowedParameters.Length ||
                Parameters.Any(rr => !allowedParameters.Select(s => s.ToLower()).Contains(rr.Name.ToLower())) ||
                Parameters.GroupBy(rr => rr.Name.ToLower()).Any(rr => rr.Count() > 1))
            {
                overralErrors.Add(string.Format(Resources.Error_CommandWrongParams, TestType, string.Join(",", allowedParameters)));
                return overralErrors;
            }

            // SingleOrDefault cannot see two matches here, because the guard above has already
            // returned on repeated names.
            var allowedParam = Parameters.Where(x => x.Name.ToLower() == "allowed").SingleOrDefault();
            var forbiddenParam = Parameters.Where(x => x.Name.ToLower() == "forbidden").SingleOrDefault();
            var OSArchitectureParam = Parameters.Where(x => x.Name.ToLower() == "osarchitecture").SingleOrDefault();

            if (OSArchitectureParam != null)
            {
                if (!string.IsNullOrEmpty(OSArchitectureParam.Value?.Trim()))
                {
                    // A blank value passes validation. Otherwise each trimmed entry must be
                    // exactly "32" or "64": "64; 32" passes, while "64bit" adds one error.
                    var rows = OSArchitectureParam.Value.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries);
                    if (rows.Any(row => !OSArchitectureNames.ContainsKey(row.Trim())))
                    {
                        overralErrors.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "OSArchitecture", TestType));
                    }
                }
            }

            if (allowedParam != null)
            {
                if (!string.IsNullOrEmpty(allowedParam.Value?.Trim()))
                {
                    var rows = allowedParam.Value.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries);
                    // Only the "win" prefix is checked, case-insensitively. "winXP" therefore
                    // passes validation without being an OSNames key, and WinOSFunc later matches
                    // it through the generic "windows xp" rule.
                    if (rows.Any(row => !row.Trim().ToLower().StartsWith("win")))
                    {
                        overralErrors.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "Allowed", TestType));
                    }
                }
            }

            if (forbiddenParam != null)
            {
                if (!string.IsNullOrEmpty(forbiddenParam.Value?.Trim()))
                {
                    var rows = forbiddenParam.Value.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries);
                    // Forbidden entries follow the same "win"-prefix rule as Allowed.
                    if (rows.Any(row => !row.Trim().ToLower().StartsWith("win")))
                    {
                        overralErrors.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "Forbidden", TestType));
                    }
                }
            }

            return overralErrors;
        }

        /// <summary>
        /// Every listed ID must be installed. The comparison lowers and trims each entry, so case
        /// is ignored. For example, with "KB1;KB2" and only KB1 installed, the result is Failed
        /// with Value "Not found: KB2".
        /// </summary>
        void HotFixFunc(TestResult testResult)
        {
            var HotFixIDParam = Parameters.Where(x => x.Name.ToLower() == "hotfixid").FirstOrDefault();

            if (HotFixIDParam != null)
            {
                if (!string.IsNullOrEmpty(HotFixIDParam.Value?.Trim()))
                {
                    var testParamsResultE = new TestParamsResult(HotFixIDParam.Name) { StartDate = DateTime.Now };
                    var rows = HotFixIDParam.Value.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries);
                    var computerHotFixID = new List<string>();

                    // If the query fails, the list stays empty and every listed ID is then
                    // reported as not found.
                    try
                    {
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_QuickFixEngineering"))
                        {
                            foreach (ManagementObject queryObj in searcher.Get())
                            {
                                // Installed IDs are lowered for the case-insensitive comparison.
                                // An instance with a null HotFixID adds a null entry.
                                computerHotFixID.Add(queryObj["HotFixID"]?.ToString().ToLower());
                            }
                        }
                    }
                    catch
                    {
                        // ce nema hotfixu bude sam error
                    }

                    var notFound = rows.Where(r => !computerHotFixID.Contains(r.ToLower().Trim())).ToList();
                    if (notFound.Any())
                    {
                        testResult.TestStatus = TestStatusEnum.Failed;
                        testParamsResultE.TestStatus = TestStatusEnum.Failed;
                        testParamsResultE.Value = "Not found: " + string.Join(",", notFound);
                    }
                    else
                    {
                        testParamsResultE.TestStatus = TestStatusEnum.Successfull;
                        // On success the raw parameter value is stored, not the list of installed
                        // IDs.
                        testParamsResultE.Value = HotFixIDParam.Value;
                    }

                    testParamsResultE.EndDate = DateTime.Now;
                    testResult.ParamsResult.Add(testParamsResultE);
                }
            }
        }
        /// <summary>
        /// Passes when the lowered WMI OSArchitecture text contains any entry, so "64" matches a
        /// value such as "64-bit". Entries are trimmed but not lowered.
        /// </summary>
        void OSArchitectureFunc(TestResult testResult, ManagementObject queryObj)
        {
            var OSarchitectureParam = Parameters.Where(x => x.Name.ToLower() == "osarchitecture").FirstOrDefault();
            if (OSarchitectureParam != null)
            {
                if (!string.IsNullOrEmpty(OSarchitectureParam.Value?.Trim()))
                {
                    var testParamsResultE = new TestParamsResult(OSarchitectureParam.Name) { StartDate = DateTime.Now };
                    var rows = OSarchitectureParam.Value.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries);


                    var computerValue = queryObj["OSArchitecture"].ToString().ToLower();
                    if (rows.Any<string>(a => computerValue.Contains(a.Trim())))
                    {
                        testParamsResultE.TestStatus = TestStatusEnum.Successfull;
                        // Both branches store the computer's value, so the report shows what was
                        // found whether the check passed or failed.
                        testParamsResultE.Value = computerValue;
                    }
                    else
                    {
                        testResult.TestStatus = TestStatusEnum.Failed;
                        testParamsResultE.TestStatus = TestStatusEnum.Failed;
                        testParamsResultE.Value = computerValue;
                    }

                    testParamsResultE.EndDate = DateTime.Now;
                    testResult.ParamsResult.Add(testParamsResultE);
                }
            }
        }
        void SystemDriveFunc(TestResult testResult, ManagementObject queryObj)
        {
            var systemdriveParam = Parameters.Where(x => x.Name.ToLower() == "systemdrive").FirstOrDefault();
            if (systemdriveParam != null)
            {
                if (!string.IsNullOrEmpty(systemdriveParam.Value?.Trim()))
                {
                    var testParamsResultE = new TestParamsResult(systemdriveParam.Name) { StartDate = DateTime.Now };
                    var rows = systemdriveParam.Value.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries);


                    var computerValue = queryObj["SystemDrive"].ToString();
                    // Colons are removed and case is ignored on both sides, so the entries "c",
                    // "C:" and " c: " all match a system drive of "C:".
                    if (rows.Any<string>(a => computerValue.Replace(":", "").ToLower() == a.Replace(":", "").ToLower().Trim()))
                    {
                        testParamsResultE.TestStatus = TestStatusEnum.Successfull;
                        testParamsResultE.Value = computerValue;
                    }
                    else
                    {
                        testResult.TestStatus = TestStatusEnum.Failed;
                        testParamsResultE.TestStatus = TestStatusEnum.Failed;
                        testParamsResultE.Value = computerValue;
                    }

                    testParamsResultE.EndDate = DateTime.Now;
                    testResult.ParamsResult.Add(testParamsResultE);
                }
            }
        }
        void VersionOSFunc(TestResult testResult, ManagementObject queryObj)
        {
            var versionParam = Parameters.Where(x => x.Name.ToLower() == "version").FirstOrDefault();
            if (versionParam != null)
            {
                if (!string.IsNullOrEmpty(versionParam.Value?.Trim()))
                {
                    var testParamsResultE = new TestParamsResult(versionParam.Name) { StartDate = DateTime.Now };
                    var rows = versionParam.Value.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries);


                    var computerValue = queryObj["Version"].ToString();
                    // A case-sensitive prefix match on the raw Version string. "6.1" accepts
                    // "6.1.7601", and "6." accepts every version starting with 6.
                    if (rows.Any<string>(a => computerValue.StartsWith(a.Trim())))
                    {
                        testParamsResultE.TestStatus = TestStatusEnum.Successfull;
                        testParamsResultE.Value = computerValue;
                    }
                    else
                    {
                        testResult.TestStatus = TestStatusEnum.Failed;
                        testParamsResultE.TestStatus = TestStatusEnum.Failed;
                        testParamsResultE.Value = computerValue;
                    }

                    testParamsResultE.EndDate = DateTime.Now;
                    testResult.ParamsResult.Add(testParamsResultE);
                }
            }
        }
        /// <summary>
        /// Shared by Allowed and Forbidden: isAllowed selects the parameter and flips the outcome
        /// at the end. Entries are tried in order until one matches the lowered, trimmed WMI
        /// Caption.
        /// </summary>
        void WinOSFunc(TestResult testResult, ManagementObject queryObj, bool isAllowed)
        {
            var allowedParam = Parameters.Where(x => x.Name.ToLower() == (isAllowed ? "allowed" : "forbidden")).FirstOrDefault();
            if (allowedParam != null)
            {
                if (!string.IsNullOrEmpty(allowedParam.Value?.Trim()))
                {
                    var testParamsResultE = new TestParamsResult(allowedParam.Name) { StartDate = DateTime.Now };
                    var rows = allowedParam.Value.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries);
                    var result = rows.Select(r => r.Trim());

                    var computerCaption = queryObj["Caption"].ToString();
                    var success = false;
                    foreach (var item in result)
                    {
                        string value;
                        // Known codes match when the caption contains the mapped name, e.g.
                        // "win10P" needs "windows 10 pro". A known code that misses goes straight
                        // to the next entry without trying the generic rules.
                        if (OSNames.TryGetValue(item, out value))
                        {
                            if (!computerCaption.Trim().ToLower().Contains(value.ToLower()))
                            {
                                continue;
                            }

                            success = true;
                            break;
                        }

                        // Unmapped entries starting with lowercase "wins" are read as server
                        // names: "wins2019" looks for "windows server 2019". A miss again moves on
                        // to the next entry.
                        if (item.StartsWith("wins"))
                        {
                            var possibleServerNameValue = "windows server " + item.Replace("wins", "");
                            if (!computerCaption.Trim().ToLower().Contains(possibleServerNameValue))
                            {
                                continue;
                            }

                            success = true;
                            break;
                        }

                        // Any other entry has each lowercase "win" removed and is prefixed with
                        // "windows ", so "win11" looks for "windows 11". Replace is
                        // case-sensitive, so "Win11" looks for "windows win11".
                        var possibleOtherNameValue = "windows " + item.Replace("win", "");
                        if (computerCaption.Trim().ToLower().Contains(possibleOtherNameValue.Trim().ToLower()))
                        {
                            success = true;
                            break;
                        }
                    }

                    // Allowed passes when some entry matched, and Forbidden passes when none did.
                    // For example, Forbidden "win7" against the caption "Microsoft Windows 10 Pro"
                    // finds no "windows 7" and so passes.
                    if (isAllowed ? success : !success)
                    {
                        testParamsResultE.TestStatus = TestStatusEnum.Successfull;
                        testParamsResultE.Value = computerCaption;
                    }
                    else
                    {
                        testResult.TestStatus = TestStatusEnum.Failed;
                        testParamsResultE.TestStatus = TestStatusEnum.Failed;
                        testParamsResultE.Value = computerCaption;
                    }

                    testParamsResultE.EndDate = DateTime.Now;
                    testResult.ParamsResult.Add(testParamsResultE);
                }
            }
        }
    }
}
