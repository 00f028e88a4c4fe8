using System;
using System.Collections.Generic;
namespace EVVOLOR.Base.Tests
{
    /// <summary>
    /// Represents the test result
    /// </summary>
    [Serializable]
    public class TestResult
    {
        /// <summary>
        /// Date and time when the test started
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Date and time when the test ended
        /// </summary>
        public DateTime EndDate { get; set; }
        
        /// <summary>
        /// Init the param result collection
        /// </summary>
        public TestResult()
        {
            // Starts empty so tests can add results without a null check.
            ParamsResult = new List<TestParamsResult>();
        }

        /// <summary>
        /// Status of the test (Failed, successful....)
        /// </summary>
        public TestStatusEnum TestStatus { get; set; }

        /// <summary>
        /// List of parameter resluts
        /// </summary>
        public List<TestParamsResult> ParamsResult { get; set; }
    }

    /// <summary>
    /// Represents the test parameter result
    /// </summary>
    [Serializable]
    public class TestParamsResult
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="name">Name of the test parameter result</param>
        public TestParamsResult(string name)
        {
            // Name is fixed at construction and has no setter.
            Name = name;
        }

        /// <summary>
        /// Date and time when the test started
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Date and time when the test ended
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Status of the test (Failed, successful....)
        /// </summary>
        public TestStatusEnum TestStatus { get; set; }

        /// <summary>
        /// Value of the test result
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Name of the test result
        /// </summary>
        public string Name { get; }
    }
}
