// Stand-in for the test executive's framework (not the maker's code): a change of a path's or a state's connection status.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public delegate void ConnectionStatusChangeEventHandler(object sender, ConnectionStatusChangeEventArgs e);

    public class ConnectionStatusChangeEventArgs : EventArgs
    {
        public ConnectionStatusChangeEventArgs(ConnectionStatus previousStatus, ConnectionStatus status,
            string connectionPathName, int retryCount, bool isPath)
        {
            PreviousStatus = previousStatus;
            Status = status;
            ConnectionPathName = connectionPathName;
            RetryCount = retryCount;
            IsPath = isPath;
        }

        public ConnectionStatus PreviousStatus { get; private set; }
        public ConnectionStatus Status { get; private set; }

        /// <summary>The path's name, or the state's name where IsPath is false.</summary>
        public string ConnectionPathName { get; private set; }
        public int RetryCount { get; private set; }
        public bool IsPath { get; private set; }
    }
}
