/*
 * Contract for a logger that wraps a product run in Start and End, and records each test's start,
 * messages and result for each slave connection.
 */
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Tests;

namespace EVVOLOR.Base.Interfaces
{
    public interface ILogging
    {
        void Start(string _productName);
        void End();
        void EndTest(TestResult result, string testName, ConnectionInfo slave);
        void StartTest(BaseTest test, ConnectionInfo slave);
        void AddMessage(BaseTest test, ConnectionInfo slave, string message);
        string GetFileLog(ConnectionInfo slave);

        void WriteCommonText(string message);
    }
}
