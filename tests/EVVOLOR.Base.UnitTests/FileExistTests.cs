/*
 * Tests FileExist. The check succeeds when the presence of Path matches Ok and fails otherwise.
 * The test assembly serves as the present file and its path plus ".absent" as the missing one.
 * CheckParams needs both parameters and a boolean Ok.
 */
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Tests;
using Xunit;

namespace EVVOLOR.Base.UnitTests
{
    public class FileExistTests
    {
        [Fact]
        public void ComparesPresenceWithOk()
        {
            var present = typeof(FileExistTests).Assembly.Location;
            var absent = present + ".absent";

            var result = Checks.Slave("FileExist", "Path", present, "Ok", "true");
            Assert.Equal(TestStatusEnum.Successfull, result.TestStatus);
            // The found/not-found text is the second entry of ParamsResult.
            Assert.Equal(Resources.TestResult_FileExists_Found, result.ParamsResult[1].Value);

            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("FileExist", "Path", absent, "Ok", "true").TestStatus);
            Assert.Equal(TestStatusEnum.Successfull, Checks.Slave("FileExist", "Path", absent, "Ok", "false").TestStatus);
            Assert.Equal(TestStatusEnum.Failed, Checks.Slave("FileExist", "Path", present, "Ok", "false").TestStatus);
        }

        [Fact]
        public void CheckParamsNeedsABooleanOk()
        {
            // A missing Ok gives the wrong-parameters error listing "Path,OK". A non-boolean value
            // like "yes" gives the parse error naming Ok.
            Assert.Equal(new[] { string.Format(Resources.Error_CommandWrongParams, "FileExist", "Path,OK") },
                Checks.Errors("FileExist", "Path", "a"));
            Assert.Equal(new[] { string.Format(Resources.Error_CantParseParameterFromCommand, "Ok", "FileExist") },
                Checks.Errors("FileExist", "Path", "a", "Ok", "yes"));
        }
    }
}
