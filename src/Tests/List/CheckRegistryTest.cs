/*
 * Checks the registry for a key, a value name under it and that value's data. Ok true requires
 * them to exist; Ok false requires them to be absent. DoSlave fills the hive table, reads Key,
 * Value, Data and Ok through GetParamValue, opens the key with GetRootKey, and then descends one
 * level at a time, stopping at the first parameter left blank. It adds one result entry per level
 * reached, innermost first. Any exception, including an Ok that is missing or not a boolean, ends
 * in a failed result. CheckParams validates Ok and Key and asks for Value only when Data is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using EVVOLOR.Base;
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Tests;

namespace EVVOLOR.Tests.List
{
    [Serializable]
    public class CheckRegistryTest : BaseTest
    {
        public override int StartProgressPercent => 50;
        public override string TestType => "CheckRegistry";

        private readonly string allParametersString;
        private readonly List<string> allowedParameters;
        /// <summary>
        /// Maps full hive names and their short forms to hives. It is filled by DoSlave, and
        /// GetRootKey returns on the first of these names it finds inside the key path.
        /// </summary>
        private Dictionary<string, RegistryHive> registryHiveDictionary = new Dictionary<string, RegistryHive>();

        public CheckRegistryTest(TestParameterCollection parameters) : base(parameters)
        {
            allowedParameters = new List<string>
            {
                "Key",
                "Value",
                "Data",
                "OK"
            };

            allParametersString = string.Join(", ", allowedParameters);
        }

        public override TestResult DoSlave(TestArgument arg)
        {
            registryHiveDictionary.Add("HKEY_CLASSES_ROOT", RegistryHive.ClassesRoot);
            registryHiveDictionary.Add("HKEY_CURRENT_USER", RegistryHive.CurrentUser);
            registryHiveDictionary.Add("HKEY_LOCAL_MACHINE", RegistryHive.LocalMachine);
            registryHiveDictionary.Add("HKEY_USERS", RegistryHive.Users);
            registryHiveDictionary.Add("HKEY_CURRENT_CONFIG", RegistryHive.CurrentConfig);
            registryHiveDictionary.Add("HKEY_DYN_DATA", RegistryHive.DynData);
            registryHiveDictionary.Add("HKEY_PERFORMANCE_DATA", RegistryHive.PerformanceData);
            registryHiveDictionary.Add("HKCR", RegistryHive.ClassesRoot);
            registryHiveDictionary.Add("HKCU", RegistryHive.CurrentUser);
            registryHiveDictionary.Add("HKLM", RegistryHive.LocalMachine);
            registryHiveDictionary.Add("HKUS", RegistryHive.Users);
            registryHiveDictionary.Add("HKCC", RegistryHive.CurrentConfig);
            registryHiveDictionary.Add("HKDD", RegistryHive.DynData);
            registryHiveDictionary.Add("HKPD", RegistryHive.PerformanceData);

            var ret = new TestResult();
            ret.StartDate = DateTime.Now;
            var successfull = true;

            try
            {
                var keyName = GetParamValue("Key");
                var valueName = GetParamValue("Value");
                var dataValue = GetParamValue("Data");
                // GetParamValue returns an empty string for a missing Ok, which bool.Parse
                // rejects, so the catch below fails the test with no entries. The name lookup
                // ignores case, so "Ok" also finds "OK".
                var ok = bool.Parse(GetParamValue("Ok"));

                using (var key = GetRootKey(keyName))
                {
                    var keyExists = true;
                    // A null key means the path does not exist under the chosen hive. That is a
                    // failure when Ok is true and a pass when Ok is false.
                    if (key != null)
                    {
                        if (!string.IsNullOrWhiteSpace(valueName))
                        {
                            var valueExists = true;
                            // The value name is looked up with an exact, case-sensitive comparison
                            // against the names the key lists.
                            if (key.GetValueNames().Contains(valueName))
                            {
                                // With Data given, Ok true needs the data to match exactly and Ok
                                // false needs it to differ. For example, a DWORD of 1 matches Data
                                // "1" through ToString.
                                if (!string.IsNullOrWhiteSpace(dataValue))
                                {
                                    var dataValueExists = true;
                                    var value = key.GetValue(valueName);
                                    if (ok)
                                    {
                                        if (value == null || value?.ToString() != dataValue)
                                        {
                                            successfull = dataValueExists = false;
                                        }
                                    }
                                    else
                                    {
                                        if (value != null && value.ToString() == dataValue)
                                        {
                                            successfull = dataValueExists = false;
                                        }
                                    }

                                    ret.ParamsResult.Add(new TestParamsResult("Data".ToUpper())
                                    {
                                        StartDate = ret.StartDate,
                                        EndDate = DateTime.Now,
                                        TestStatus = dataValueExists ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                                        Value = dataValue
                                    });
                                }
                                else
                                {
                                    // Without Data, Ok false fails because the value name exists,
                                    // and Ok true passes.
                                    if (!ok)
                                    {
                                        successfull = valueExists = false;
                                    }
                                }
                            }
                            else
                            {
                                // A missing value name fails only when Ok is true.
                                if (ok)
                                {
                                    successfull = valueExists = false;
                                }
                            }

                            ret.ParamsResult.Add(new TestParamsResult("Value".ToUpper())
                            {
                                StartDate = ret.StartDate,
                                EndDate = DateTime.Now,
                                TestStatus = valueExists ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                                Value = valueName
                            });
                        }
                        else
                        {
                            // Without a value name the check is on the key alone, and an existing
                            // key fails only when Ok is false.
                            if (!ok)
                            {
                                successfull = keyExists = false;
                            }
                        }
                    }
                    else
                    {
                        if (ok)
                        {
                            successfull = keyExists = false;
                        }
                    }

                    // Added whenever no exception occurs, after any Value and Data entries.
                    ret.ParamsResult.Add(new TestParamsResult("Key".ToUpper())
                    {
                        StartDate = ret.StartDate,
                        EndDate = DateTime.Now,
                        TestStatus = keyExists ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                        Value = keyName
                    });
                }

                ret.EndDate = DateTime.Now;
                ret.TestStatus = successfull ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
            }
            catch
            {
                ret.EndDate = DateTime.Now;
                ret.TestStatus = TestStatusEnum.Failed;

                return ret;
            }

            return ret;
        }

        /// <summary>
        /// Picks the hive from the first table name the path contains and opens the rest of the
        /// path in the 64-bit view. For example, "HKLM\SOFTWARE\Foo" gives firstIndex 0 + 4 + 1 = 5
        /// and opens "SOFTWARE\Foo". The name match is case-sensitive, and a path that names no
        /// hive is opened as given under HKEY_LOCAL_MACHINE.
        /// </summary>
        private RegistryKey GetRootKey(string keyName)
        {
            foreach (var key in registryHiveDictionary.Keys)
            {
                if (keyName.Contains(key))
                {
                    registryHiveDictionary.TryGetValue(key, out var hive);
                    // Left Key = HKEY_CLASSES_ROOT\Folder
                    // Right Key = Folder
                    var firstIndex = keyName.IndexOf(key + "\\") + key.Length + "\\".Length;
                    return RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(keyName.Substring(firstIndex));
                }
            }

            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(keyName);
        }

        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            var errors = base.CheckParams(parameters);

            ChecksDuplicates(allowedParameters, errors, TestType);

            ChecksAllowedParameters(allowedParameters, errors);

            // Fewer than two parameters is an error, since Ok and Key are both needed.
            if (parameters == null || (parameters.Count < 2))
            {
                errors.Add(
                    string.Format(Resources.Error_CommandWrongParams, TestType,
                        allParametersString));
            }

            // Ok must be present and non-blank, and it must parse with bool.TryParse, which
            // accepts True or False in any case.
            var parameter =
                Parameters.Where(x => x.Name.ToUpper() == "Ok".ToUpper())
                    .FirstOrDefault();
            if (parameter == null || string.IsNullOrWhiteSpace(parameter.Value))
            {
                errors.Add(
                    string.Format(Resources.Error_CommandParameterEmptyString, "Ok",
                        TestType));
            }
            else
            {
                if (!bool.TryParse(parameter.Value, out bool result))
                {
                    errors.Add(
                        string.Format(Resources.Error_CantParseParameterFromCommand, "Ok",
                            TestType));
                }
            }

            // Called only for the empty-string error it adds when Key is missing or blank.
            GetParamValue("Key", errors);

            parameter =
                Parameters.Where(x => x.Name.ToUpper() == "Data".ToUpper())
                    .FirstOrDefault();
            // Value is required only when Data is set, because the data check in DoSlave runs
            // under a value name.
            if (parameter != null && !string.IsNullOrWhiteSpace(parameter.Value))
            {
                GetParamValue("Value", errors);
            }

            return errors;
        }

        /// <summary>
        /// Returns the trimmed value, or an empty string when the parameter is missing or blank.
        /// DoSlave treats that empty string as not given.
        /// </summary>
        private string GetParamValue(string parameterName, List<string> errors = null)
        {
			var parameter =
				Parameters.Where(x => x.Name.ToUpper() == parameterName.ToUpper())
					.FirstOrDefault();
            if (parameter == null || string.IsNullOrWhiteSpace(parameter.Value))
            {
                errors?.Add(
                    string.Format(Resources.Error_CommandParameterEmptyString, parameterName,
                        TestType));
                
                return "";
            }

            return parameter.Value.Trim();
        }
    }
}
