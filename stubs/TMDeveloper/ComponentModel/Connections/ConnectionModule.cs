// Stand-in for the test executive's framework (not the maker's code): a connection module (switch, fixture): its paths, which it connects and disconnects, reporting each to the connection service through its events.
using System;
using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class ConnectionModule : TmComponent, IFilterableConnectionElement
    {
        private readonly FilterExpressionCache m_expression = new FilterExpressionCache();
        private readonly List<Path> m_paths = new List<Path>();
        private Path m_connectedPath;
        private ConnectionStatus m_status;

        public ConnectionModule()
        {
            AcquisitionName = string.Empty;
            Filter = string.Empty;
        }

        public delegate object GetConnectionEventHandler(object sender, GetConnectionEventArgs e);

        /// <summary>A path connected, disconnected, failed or validated.</summary>
        public event EventHandler<NotifyConnectionEventArgs> NotifyConnection;
        public event ConnectionStatusChangeEventHandler StatusChanged;
        /// <summary>Asks the connection service for another connection object.</summary>
        public event GetConnectionEventHandler GetConnectionObject;
        /// <summary>Asks the connection service to show a prompt.</summary>
        public event EventHandler<RequestPromptEventArgs> RequestPrompt;

        public string AcquisitionName { get; set; }
        public string Filter { get; set; }

        /// <summary>Only one path of the module may be connected at a time.</summary>
        public bool Exclusive { get; set; }

        /// <summary>The status last set on the module's paths.</summary>
        public ConnectionStatus Status
        {
            get { return m_status; }
        }

        /// <summary>The path last connected and not disconnected since, or null.</summary>
        public Path ConnectedPath
        {
            get { return m_connectedPath; }
        }

        public Path[] GetPaths()
        {
            return m_paths.ToArray();
        }

        public Path GetPath(string pathName)
        {
            foreach (Path path in m_paths)
            {
                if (path.Name == pathName)
                    return path;
            }
            throw new ArgumentException("The module " + AcquisitionName + " has no path " + pathName, "pathName");
        }

        public void AddPath(Path path)
        {
            path.Module = this;
            m_paths.Add(path);
        }

        /// <summary>Connects the path and reports it (with the module's other paths as exclusions where the module is exclusive).</summary>
        public virtual void Connect(string pathName)
        {
            Path path = GetPath(pathName);
            m_connectedPath = path;
            NotifyConnectionEventArgs e = new NotifyConnectionEventArgs(path);
            if (Exclusive)
                e.ExclusionPaths = m_paths.FindAll(p => !ReferenceEquals(p, path)).ToArray();
            OnNotifyConnection(e);
        }

        public virtual void Disconnect(string pathName)
        {
            Path path = GetPath(pathName);
            if (ReferenceEquals(m_connectedPath, path))
                m_connectedPath = null;
            NotifyConnectionEventArgs e = new NotifyConnectionEventArgs(path);
            e.Disconnect = true;
            OnNotifyConnection(e);
        }

        /// <summary>Reports that connecting the path failed.</summary>
        public virtual void Fail(string pathName, string failMessage, bool disableIgnore)
        {
            NotifyConnectionEventArgs e = new NotifyConnectionEventArgs(GetPath(pathName));
            e.Failed = true;
            e.FailMessage = failMessage;
            e.DisableIgnore = disableIgnore;
            OnNotifyConnection(e);
        }

        /// <summary>Reports that the path was checked and is connected (for states that fail as a group).</summary>
        public virtual void Validate(string pathName)
        {
            NotifyConnectionEventArgs e = new NotifyConnectionEventArgs(GetPath(pathName));
            e.Validated = true;
            OnNotifyConnection(e);
        }

        public object GetConnection(string connectionName, Type connectionType)
        {
            return GetConnectionObject == null ? null
                : GetConnectionObject(this, new GetConnectionEventArgs(connectionName, connectionType));
        }

        public void SetStatus(ConnectionStatus status, Path path, int retryCount)
        {
            ConnectionStatus previous = path.Status;
            path.Status = status;
            m_status = status;
            if (StatusChanged != null)
                StatusChanged(this, new ConnectionStatusChangeEventArgs(previous, status, path.Name, retryCount, true));
        }

        /// <summary>Called before the paths of a state are connected; modules that drive hardware act here.</summary>
        public virtual void PreConnect(object requestor, Path path)
        {
        }

        /// <summary>Called after the paths of a state are connected.</summary>
        public virtual void PostConnect(object requestor, Path path)
        {
        }

        /// <summary>Forgets the connected path and the statuses.</summary>
        public override void Clear()
        {
            m_connectedPath = null;
            m_status = ConnectionStatus.NotConnected;
            foreach (Path path in m_paths)
                path.Status = ConnectionStatus.NotConnected;
        }

        public IExpressionEvaluator GetFilterExpression(IFilterProvider filterProvider)
        {
            return m_expression.Get(filterProvider, Filter);
        }

        protected void OnNotifyConnection(NotifyConnectionEventArgs e)
        {
            if (NotifyConnection != null)
                NotifyConnection(this, e);
        }

        protected void OnRequestPrompt(RequestPromptEventArgs e)
        {
            if (RequestPrompt != null)
                RequestPrompt(this, e);
        }

        public class NotifyConnectionEventArgs : EventArgs
        {
            public NotifyConnectionEventArgs(Path connectedPath)
            {
                ConnectedPath = connectedPath;
                FailMessage = string.Empty;
            }

            public Path ConnectedPath { get; private set; }
            public bool Failed { get; set; }
            public bool Disconnect { get; set; }
            public bool Validated { get; set; }
            public bool DisableIgnore { get; set; }
            public string FailMessage { get; set; }
            public Path[] ExclusionPaths { get; set; }
        }

        public class GetConnectionEventArgs : EventArgs
        {
            public GetConnectionEventArgs(string connectionName, Type connectionType)
            {
                ConnectionName = connectionName;
                ConnectionType = connectionType;
            }

            public string ConnectionName { get; private set; }
            public Type ConnectionType { get; private set; }
        }

        public class RequestPromptEventArgs : EventArgs
        {
            public bool IsState { get; set; }
            public bool NoPrompt { get; set; }
            public Path ConnectedPath { get; set; }
            public Prompt Prompt { get; set; }
        }
    }
}
