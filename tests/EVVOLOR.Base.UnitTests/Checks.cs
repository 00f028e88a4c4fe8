using System.Linq;
using EVVOLOR.Base.Tests;
using Xunit;

namespace EVVOLOR.Base.UnitTests
{
    /// <summary>
    /// Runs a check as a caller does: FindTest on a ProductCommand, CheckParams, then DoSlave.
    /// </summary>
    internal static class Checks
    {
        /// <summary>
        /// Builds a command from name and value pairs.
        /// </summary>
        public static ProductCommand Command(string execute, params string[] nameValues)
        {
            var parameters = new TestParameterCollection();
            for (var i = 0; i < nameValues.Length; i += 2)
            {
                parameters.Add(new ProductCommandParameter { Name = nameValues[i], Value = nameValues[i + 1] });
            }
            return new ProductCommand { Execute = execute, Parameters = parameters };
        }

        public static BaseTest Find(string execute, params string[] nameValues)
        {
            return BaseTestHelper.FindTest(Command(execute, nameValues));
        }

        /// <summary>
        /// Errors that CheckParams gives for the command.
        /// </summary>
        public static string[] Errors(string execute, params string[] nameValues)
        {
            using (var test = Find(execute, nameValues))
            {
                return test.CheckParams(test.Parameters).ToArray();
            }
        }

        /// <summary>
        /// Checks the parameters, which must pass, and runs the slave side.
        /// </summary>
        public static TestResult Slave(string execute, params string[] nameValues)
        {
            using (var test = Find(execute, nameValues))
            {
                Assert.Empty(test.CheckParams(test.Parameters));
                return test.DoSlave(new TestArgument());
            }
        }

        /// <summary>
        /// The status of the named entry of ParamsResult.
        /// </summary>
        public static TestStatusEnum Status(this TestResult result, string name)
        {
            return result.ParamsResult.Single(p => p.Name == name).TestStatus;
        }
    }
}
