/*
 * Compares the operating system's memory figures from WMI against configured minimums, one per
 * kind of memory. allowedParameters pairs each parameter name with a Win32_OperatingSystem
 * property. DoSlave walks every pair for each object returned: GetTestResult reads the minimum
 * through GetParamValue, and RetrieveData converts the reported figure and adds an entry.
 * CheckParams calls the same GetParamValue with an error list, so the values that read as 0 at run
 * time are the ones reported during validation. A ManagementException during the query marks the
 * whole result failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using EVVOLOR.Base;
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Tests;

namespace EVVOLOR.Tests.List
{
    [Serializable]
    public class CheckMemoryTest : BaseTest
    {
        public override int StartProgressPercent => 50;
        public override string TestType => "CheckMemory";

        private readonly string allParametersString;
        /// <summary>
        /// Key is the parameter name and value is the WMI property read for it. DoSlave and
        /// CheckParams both iterate all four pairs.
        /// </summary>
        private Dictionary<string, string> allowedParameters;

        public CheckMemoryTest(TestParameterCollection parameters) : base(parameters)
        {
            allowedParameters = new Dictionary<string, string>
            {
                {"PhysicalMemmory", "TotalVisibleMemorySize"},
                {"AvailablePhysicalMemmory", "FreePhysicalMemory"},
                {"VirtualMemmory", "TotalVirtualMemorySize"},
                {"AvailableVirtualMemmory", "FreeVirtualMemory"}
            };

            allParametersString = string.Join(", ", allowedParameters.Keys);
        }

        public override TestResult DoSlave(TestArgument arg)
        {
            TestResult ret = new TestResult();
            ret.StartDate = DateTime.Now;
            bool successfull = true;

            try
            {
                var scope = new ManagementScope("\\\\.\\ROOT\\cimv2");

                var query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        // Every pair is evaluated, even after a failure, so each configured
                        // minimum gets its own entry.
                        foreach (KeyValuePair<string, string> allowedParameter in allowedParameters)
                        {
                            if (!GetTestResult(ret, queryObj, allowedParameter.Key, allowedParameter.Value))
                            {
                                successfull = false;
                            }
                        }

                        // These are written inside the loop, so they are set only when the query
                        // returns at least one object, and the last object's write stands.
                        ret.EndDate = DateTime.Now;
                        ret.TestStatus = successfull ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
                    }
                }
            }
            catch (ManagementException)
            {
                ret.EndDate = DateTime.Now;
                ret.TestStatus = TestStatusEnum.Failed;
            }


            return ret;
        }

        private bool GetTestResult(TestResult testResult, ManagementObject queryObj, string parameterName,
            string queryParamName)
        {
            ulong conditionValue = GetParamValue(parameterName);

            // A minimum of 0 skips the check and adds no entry. This holds whether 0 was
            // configured or was read from a missing, blank or invalid value.
            return conditionValue == 0 || RetrieveData(testResult, queryObj, conditionValue, parameterName, queryParamName);
        }

        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            var errors = base.CheckParams(parameters);

            ChecksDuplicates(allowedParameters.Keys.ToList(), errors, TestType);

            // Unlike the BIOS check, no step here returns early, so every applicable error message
            // is collected in one pass.
            if (parameters == null || parameters.Count == 0 || parameters.Count > allowedParameters.Count)
            {
                errors.Add(
                    string.Format(Resources.Error_CommandWrongParams, TestType,
                        allParametersString));
            }

            ChecksAllowedParameters(allowedParameters.Keys.ToList(), errors);

            OneOrMoreParametersMustHaveValue(allParametersString, errors);

            foreach (KeyValuePair<string, string> allowedParameter in allowedParameters)
            {
                // Called only for the errors it adds; the parsed values are discarded.
                GetParamValue(allowedParameter.Key, errors);
            }

            return errors;
        }

        /// <summary>
        /// Returns the parsed minimum, or 0 when the parameter is absent, blank, contains a hyphen
        /// or does not parse as ulong. errors is null at run time, so failures there are silent.
        /// </summary>
        private ulong GetParamValue(string parameterName, List<string> errors = null)
        {
            ulong conditionValue = 0;
            var parameter =
                Parameters.Where(x => x.Name.ToUpper() == parameterName.ToUpper())
                    .FirstOrDefault();
            if (parameter != null && !string.IsNullOrWhiteSpace(parameter.Value))
            {
                var paramValue = parameter.Value.Trim();
                // Any hyphen, as in "-512", gets its own message instead of the generic parse
                // error.
                if (paramValue.Contains("-"))
                {
                    errors?.Add(
                        string.Format(Resources.Error_CommandParameterDoesntContainValidValues, parameterName,
                            TestType));
                }
                else if (!ulong.TryParse(paramValue, out conditionValue))
                {
                    errors?.Add(
                        string.Format(Resources.Error_CantParseParameterFromCommand, parameterName,
                            TestType));
                }
            }

            return conditionValue;
        }

        private bool RetrieveData(TestResult testResult, ManagementObject queryObj, ulong conditionValue,
            string parameterName, string queryParamName)
        {
            var value = queryObj[queryParamName].ToString();
            if (ulong.TryParse(value, out ulong memory))
            {
                // The WMI figures are in kilobytes, so this gives whole megabytes, truncated. For
                // example, 16777216 becomes 16384, which passes a minimum of 8192 and fails a
                // minimum of 20000.
                memory = memory / 1024;
                testResult.ParamsResult.Add(new TestParamsResult(parameterName.ToUpper())
                {
                    StartDate = testResult.StartDate,
                    EndDate = DateTime.Now,
                    TestStatus = memory >= conditionValue ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                    Value = string.Format(
                        memory >= conditionValue ? Resources.TestResult_CheckMemoryGood : Resources.TestResult_CheckMemoryBad,
                        parameterName, memory.ToString())
                });
            }

            // If the WMI value does not parse, memory is 0, no entry is added, and the
            // check fails unless the minimum is also 0.
            return memory >= conditionValue;
        }
    }
}
