/*
 * Event data carrying the percentage that BaseTest.ChangeProgressPercent passes to
 * OnChangeProgressPercent subscribers, without any range check.
 */
using System;

namespace EVVOLOR.Base.Tests
{
    [Serializable]
    public class ProgressPercentEventArgs : EventArgs
    {
        public ProgressPercentEventArgs(int progressPercent)
        {
            ProgressPercent = progressPercent;
        }

        public int ProgressPercent
        {
            get;
        }

    }
}
