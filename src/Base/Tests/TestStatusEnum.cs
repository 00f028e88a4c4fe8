/*
 * Test states are numbered from 1, so the default value 0 matches none of them.
 */
namespace EVVOLOR.Base.Tests
{
    public enum TestStatusEnum
    {
        None = 1,
        Successfull = 2,
        Failed = 3,
        InProgress = 4,
        Timeout = 5,     
    }
}
