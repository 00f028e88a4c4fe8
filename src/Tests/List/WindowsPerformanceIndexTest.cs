/*
 * Compares the Windows System Assessment scores read from WMI Win32_WinSAT with minimums given in
 * the parameters CPU, RAM, HDD, GRAPHICS and TOTAL. The allowedParameters map ties each parameter
 * name to its WinSAT property. For every returned instance, DoSlave walks that map and, through
 * GetTestResult and RetrieveData, adds one TestParamsResult for each parameter with a non-zero
 * minimum. A score at or above its minimum passes, while a lower or unreadable score fails the
 * whole test. CheckParams calls GetParamValue with an error list to report bad values; DoSlave
 * calls it without one, so any unparsable value becomes 0 and its check is skipped.
 */
using EVVOLOR.Base;
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Tests;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace EVVOLOR.Tests.List
{
    [Serializable]
    public class WindowsPerformanceIndexTest : BaseTest
    {
        /// <summary>
        /// Text inserted into the wrong-parameters and must-provide-data error messages.
        /// </summary>
        private readonly string allParametersString;
        /// <summary>
        /// Maps each accepted parameter name to the Win32_WinSAT property holding its score. The
        /// keys are also the names used for duplicate and allowed-name validation.
        /// </summary>
        private readonly Dictionary<string, string> allowedParameters;

        public WindowsPerformanceIndexTest(TestParameterCollection parameters) : base(parameters)
        {
            allowedParameters = new Dictionary<string, string>
            {
                { "CPU", "CPUScore"},
                { "RAM", "MemoryScore"},
                { "HDD", "DiskScore"},
                { "GRAPHICS", "GraphicsScore"},
                { "TOTAL", "WinSPRLevel"}
            };
            // Joins the key/value pairs themselves, so the text reads "[CPU, CPUScore], [RAM,
            // MemoryScore], ..." rather than just the names.
            allParametersString = string.Join(", ", allowedParameters);
        }

        public override string TestType
        {
            get { return "WindowsPerformanceIndex"; }
        }

        public override int StartProgressPercent
        {
            get { return 50; }
        }

        public override TestResult DoSlave(TestArgument arg)
        {
            var testResult = new TestResult
            {
                StartDate = DateTime.Now,
            };
            // Stays true until any compared parameter falls below its minimum.
            var successful = true;

            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_WinSAT"))
                using (var queryCollection = searcher.Get())
                {
                    // With no WinSAT instance the loop never runs, and the test ends Successfull
                    // with no parameter results. With several instances, each adds its own set of
                    // results.
                    foreach (ManagementObject queryObj in queryCollection)
                    {
                        foreach (var item in allowedParameters)
                        {
                            if (!GetTestResult(testResult, queryObj, item.Key, item.Value))
                            {
                                successful = false;
                            }
                        }
                    }
                }

                testResult.EndDate = DateTime.Now;
                testResult.TestStatus = successful ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
            }
            catch (ManagementException)
            {
                // Only a ManagementException is caught here. It fails the test and keeps any
                // parameter results already added.
                testResult.EndDate = DateTime.Now;
                testResult.TestStatus = TestStatusEnum.Failed;
            }

            return testResult;
        }

        private bool GetTestResult(TestResult testResult, ManagementObject queryObj, string parameterName, string queryParamName)
        {
            var conditionValue = GetParamValue(parameterName);
            // A minimum of 0 (absent, blank or unparsable) counts as passed and adds no result.
            // Otherwise RetrieveData compares the score and records the outcome.
            return conditionValue == 0 || RetrieveData(testResult, queryObj, conditionValue, parameterName, queryParamName);
        }

        private bool RetrieveData(TestResult testResult, ManagementObject queryObj, float conditionValue, string parameterName, string queryParamName)
        {
            float paramValue = 0;
            var value = "";
            var valueText = "";
            try
            {
                valueText = queryObj[queryParamName].ToString();
                // Turns any dot into a comma so that the comma-only parse below reads "7.9" as
                // 7.9, independent of the current culture.
                valueText = valueText.Replace(".", ",");
            }
            catch (ManagementException mex)
            {
                // If reading the property throws, the error text is stored, valueText stays empty
                // and paramValue stays 0, so the parameter fails against any positive minimum.
                value = string.Format(Resources.Error_PerformanceIndexParameter, parameterName, mex.Message);
            }

            if (!string.IsNullOrWhiteSpace(valueText))
            {
                if (float.TryParse(valueText, NumberStyles.Float, new NumberFormatInfo { NumberDecimalSeparator = "," }, out paramValue))
                {
                    // A parsed score replaces Value with the good or bad message, using the
                    // upper-cased name and the score in invariant form, e.g. "5.9". Text that
                    // cannot be parsed leaves Value empty.
                    value = string.Format(paramValue >= conditionValue ? Resources.TestResult_PerformanceGood : Resources.TestResult_PerformanceBad, parameterName.ToUpper(), paramValue.ToString(CultureInfo.InvariantCulture));
                }
            }

            // StartDate is the start of the whole test, not the time this score was read.
            testResult.ParamsResult.Add(
                new TestParamsResult(parameterName.ToUpper())
                {
                    StartDate = testResult.StartDate,
                    EndDate = DateTime.Now,
                    TestStatus = (paramValue >= conditionValue) && conditionValue != 0 ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                    Value = value
                }
            );

            // Status and return value use the same rule. With a minimum of 5, a score of 5 passes
            // and 4.9 fails.
            return paramValue >= conditionValue && conditionValue != 0;
        }

        /// <summary>
        /// Returns the first matching parameter's value as a float, matching the name
        /// case-insensitively. It returns 0 when the parameter is absent, blank, contains "-", or
        /// cannot be parsed, and the last two cases add one message to errors when a list is given.
        /// </summary>
        private float GetParamValue(string parameterName, List<string> errors = null)
        {
            float paramValue = 0;
            var param = Parameters.Where(x => x.Name.ToUpper() == parameterName.ToUpper()).FirstOrDefault();

            if (param != null)
            {
                if (!string.IsNullOrWhiteSpace(param.Value))
                {
                    var row = param.Value.Trim();
                    // A value containing any minus sign is rejected, so "-1" reads as 0 rather
                    // than as a negative minimum.
                    if (row.Contains("-"))
                    {
                        string currentError = string.Format(Resources.Error_CommandParameterDoesntContainValidValues, parameterName, TestType);
                        errors?.Add(currentError);
                    }
                    // Read as the scores are, so "7.9" and "7,9" are both 7.9 whatever the culture.
                    else if (!float.TryParse(row.Replace(".", ","), NumberStyles.Float, new NumberFormatInfo { NumberDecimalSeparator = "," }, out paramValue))
                    {
                        string currentError = string.Format(Resources.Error_CantParseParameterFromCommand, parameterName, TestType);
                        errors?.Add(currentError);
                    }
                }
            }
            return paramValue;
        }

        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            // All checks below run and add to the same list, so one command can collect several
            // errors.
            List<string> overralErrors = base.CheckParams(parameters);

            // Runs against the Parameters property. Names are compared trimmed and upper-cased,
            // and only the first duplicated name found is reported.
            ChecksDuplicates(allowedParameters.Keys.ToList<string>(), overralErrors, TestType);

            if (parameters == null || parameters.Count == 0 || parameters.Count > allowedParameters.Count)
            {
                string currentError = string.Format(Resources.Error_CommandWrongParams, TestType, allParametersString);
                overralErrors.Add(currentError);
            }

            // Adds one error for each parameter whose trimmed, upper-cased name is not one of the
            // five keys.
            ChecksAllowedParameters(allowedParameters.Keys.ToList<string>(), overralErrors);
            // Requires at least one parameter with a non-blank value. Without one, every minimum
            // reads as 0 and DoSlave would compare nothing.
            OneOrMoreParametersMustHaveValue(allParametersString, overralErrors);

            // Each call parses the value again and can add its own parse error to overralErrors
            // before this comparison runs.
            if (GetParamValue("CPU", overralErrors) < 0)
            {
                string currentError = string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "CPU", TestType);
                overralErrors.Add(currentError);
            }
            if (GetParamValue("RAM", overralErrors) < 0)
            {
                string currentError = string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "RAM", TestType);
                overralErrors.Add(currentError);
            }
            if (GetParamValue("HDD", overralErrors) < 0)
            {
                string currentError = string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "HDD", TestType);
                overralErrors.Add(currentError);
            }
            if (GetParamValue("GRAPHICS", overralErrors) < 0)
            {
                string currentError = string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "GRAPHICS", TestType);
                overralErrors.Add(currentError);
            }
            if (GetParamValue("TOTAL", overralErrors) < 0)
            {
                string currentError = string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "TOTAL", TestType);
                overralErrors.Add(currentError);
            }

            return overralErrors;
        }
    }
}
