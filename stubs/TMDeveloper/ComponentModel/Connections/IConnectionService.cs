// Stand-in for the test executive's framework (not the maker's code): the connection service that tests and connection modules call.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public interface IConnectionService
    {
        object GetConnection(object requestor, string connectionName, Type connectionType, bool throwException);
        object GetConnection(object requestor, string connectionName, Type connectionType);
        void Prompt(object requestor, string promptName);
        void Initialize(object requestor, string initialStateName);
        void ChangeToState(object requestor, string stateName);
        event ConnectionStatusChangeEventHandler StatusChanged;
        void ConnectionFailed(object requestor);
        void ConnectionFailed(object requestor, string failMessage, bool disableIgnore);
    }
}
