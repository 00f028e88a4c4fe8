/*
 * Reads the BIOS serial number and manufacturer over WMI and fails the test when either appears
 * inside the text configured for it. DoSlave queries Win32_BIOS and runs GetTestResult once per
 * parameter for each object returned. Each call looks up its parameter in Parameters and adds a
 * per-parameter entry only when that parameter has a value. CheckParams validates the parameter
 * collection against the two names that are keys of allowedParameters.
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
    public class CheckComputerBios : BaseTest
    {
        public override int StartProgressPercent => 50;
        public override string TestType => "CheckComputerID";

        private readonly string allParametersString;
        /// <summary>
        /// Maps each accepted parameter name to the Win32_BIOS property it is checked against. Only
        /// the keys are read here, for validation and for the error text.
        /// </summary>
        private readonly Dictionary<string, string> allowedParameters;

        public CheckComputerBios(TestParameterCollection parameters) : base(parameters)
        {
            allowedParameters = new Dictionary<string, string>
            {
                {"InvalidBiosSerialNumber", "SerialNumber"},
                {"InvalidBiosManufacturer", "Manufacturer"}
            };

            allParametersString = string.Join(", ", allowedParameters.Keys);
        }

        public override TestResult DoSlave(TestArgument arg)
        {
            TestResult ret = new TestResult();
            ret.StartDate = DateTime.Now;
            // Starts true, so a query that returns no BIOS objects ends as a success with no
            // entries.
            bool successfull = true;

            using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BIOS"))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // The flag is reassigned for each object, so the outcome comes from the last
                    // object returned.
                    successfull = GetTestResult(ret, queryObj, "InvalidBiosSerialNumber", "SerialNumber");
                    if (successfull)
                    {
                        successfull = GetTestResult(ret, queryObj, "InvalidBiosManufacturer", "Manufacturer");
                    }
                    else
                    {
                        // The manufacturer is still checked so that its entry appears in the
                        // result. Its outcome is dropped because the serial number has already
                        // failed.
                        GetTestResult(ret, queryObj, "InvalidBiosManufacturer", "Manufacturer");
                    }
                }
            }

            ret.EndDate = DateTime.Now;
            ret.TestStatus = successfull ? TestStatusEnum.Successfull : TestStatusEnum.Failed;

            return ret;
        }

        private bool GetTestResult(TestResult testResult, ManagementObject queryObj, string parameterName,
            string queryParamName)
        {
            var ret = true;

            // Names are matched case-insensitively by upper-casing both sides, and the first match
            // wins.
            var parameter =
                Parameters.Where(x => x.Name.ToUpper() == parameterName.ToUpper())
                    .FirstOrDefault();
            // An absent or blank parameter adds no entry and counts as a pass, so either check can
            // be left out.
            if (parameter != null && !string.IsNullOrWhiteSpace(parameter.Value))
            {
                var queryValue = Convert.ToString(queryObj[queryParamName]).ToUpper();

                // The test is whether the configured text contains the WMI value, not equality.
                // For example, "ABC123;XYZ" contains "abc123" after both are upper-cased. An empty
                // or missing WMI value is contained in any text, so it always fails.
                if (parameter.Value.Trim().ToUpper().Contains(queryValue))
                    ret = false;

                testResult.ParamsResult.Add(new TestParamsResult(parameterName)
                {
                    StartDate = testResult.StartDate,
                    EndDate = DateTime.Now,
                    TestStatus = ret ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                    Value = parameter.Value
                });
            }

            return ret;
        }

        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            List<string> errors = base.CheckParams(parameters);

            ChecksDuplicates(allowedParameters.Keys.ToList(), errors, TestType);

            // Duplicate names stop validation here, before the allowed-name and count checks run.
            if (errors.Any())
                return errors;

            ChecksAllowedParameters(allowedParameters.Keys.ToList(), errors);

            if (errors.Any())
                return errors;

            // Accepts one or two parameters. Zero is rejected, and so is anything above two, the
            // size of allowedParameters.
            if (parameters == null || parameters.Count == 0 || parameters.Count > allowedParameters.Count)
            {
                errors.Add(
                    string.Format(Resources.Error_CommandWrongParams, TestType,
                        allParametersString));
                return errors;
            }

            OneOrMoreParametersMustHaveValue(allParametersString, errors);

            return errors;
        }
    }
}
