/*
 * Event data carrying the log text that BaseTest.AddLog passes to OnAddLog subscribers.
 */
using System;

namespace EVVOLOR.Base.Tests
{
    [Serializable]
    public class AddLogEventArgs : EventArgs
    {
        public AddLogEventArgs(string message)
        {
            Message = message;
        }

        public string Message
        {
            get;
        }

    }
}
