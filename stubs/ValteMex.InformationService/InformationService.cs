// Stand-in for the maker's ValteMex.InformationService client library (the SWIS client), which
// can't be had: only the types the recorder's SwisConnection and SwisVerbsHelper use. The proxy
// speaks WCF to the address it is given; queries and verb calls go through it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace ValteMex.InformationService.Contract2
{
    [DataContract(Namespace = InformationServiceContract.Namespace)]
    public class InfoServiceFaultContract
    {
        [DataMember]
        public string Message { get; set; }
    }

    [ServiceContract(Namespace = InformationServiceContract.Namespace)]
    public interface IInformationService
    {
        [OperationContract]
        [FaultContract(typeof(InfoServiceFaultContract))]
        XmlElement Invoke(string entity, string verb, XmlElement[] parameters);

        [OperationContract]
        [FaultContract(typeof(InfoServiceFaultContract))]
        DataTable Query(string query, Dictionary<string, object> parameters);
    }

    public static class InformationServiceContract
    {
        public const string Namespace = "http://schemas.valtemex.com/2007/08/informationservice";
    }

    /// <summary>Credentials the proxy hands to WCF.</summary>
    public abstract class ServiceCredentials
    {
        protected ServiceCredentials(string userName, string password)
        {
            UserName = userName;
            this.password = password;
        }

        private readonly string password;

        public string UserName { get; private set; }

        public string GetPassword()
        {
            return password;
        }

        public abstract void ApplyTo(System.ServiceModel.Description.ClientCredentials credentials);
    }

    public class UsernameCredentials : ServiceCredentials
    {
        public UsernameCredentials(string userName, string password) : base(userName, password) { }

        public override void ApplyTo(System.ServiceModel.Description.ClientCredentials credentials)
        {
            credentials.UserName.UserName = UserName;
            credentials.UserName.Password = GetPassword();
        }
    }

    public class WindowsCredential : ServiceCredentials
    {
        public WindowsCredential(string userName, string password) : base(userName, password) { }

        public override void ApplyTo(System.ServiceModel.Description.ClientCredentials credentials)
        {
            credentials.Windows.ClientCredential = new NetworkCredential(UserName, GetPassword());
        }
    }

    public class InfoServiceProxy : ClientBase<IInformationService>, IDisposable
    {
        public InfoServiceProxy(Uri address, Binding binding, ServiceCredentials credentials)
            : base(binding, new EndpointAddress(address))
        {
            credentials.ApplyTo(ClientCredentials);
        }

        public TimeSpan OperationTimeout
        {
            get { return InnerChannel.OperationTimeout; }
            set { InnerChannel.OperationTimeout = value; }
        }

        public XmlElement Invoke(string entity, string verb, params XmlElement[] parameters)
        {
            return Channel.Invoke(entity, verb, parameters);
        }

        public DataTable Query(string query, Dictionary<string, object> parameters)
        {
            return Channel.Query(query, parameters);
        }

        public void Dispose()
        {
            if (State == CommunicationState.Faulted)
                Abort();
            else if (State != CommunicationState.Closed)
                Close();
        }
    }
}

namespace ValteMex.InformationService.InformationServiceClient
{
    using ValteMex.InformationService.Contract2;

    public class InformationServiceConnection : IDisposable
    {
        private readonly string bindingConfigName;
        private readonly string address;
        private readonly ServiceCredentials credentials;

        public InformationServiceConnection(string bindingConfigName, string address, ServiceCredentials credentials)
        {
            this.bindingConfigName = bindingConfigName;
            this.address = address;
            this.credentials = credentials;
        }

        internal InfoServiceProxy Proxy { get; private set; }

        public ConnectionState State
        {
            get { return Proxy != null && Proxy.State == CommunicationState.Opened ? ConnectionState.Open : ConnectionState.Closed; }
        }

        /// <summary>The binding is the one of that name in the application's configuration.</summary>
        public void Open()
        {
            Proxy = new InfoServiceProxy(new Uri(address), new NetTcpBinding(bindingConfigName), credentials);
            Proxy.Open();
        }

        public void Dispose()
        {
            if (Proxy != null)
                Proxy.Dispose();
            Proxy = null;
        }
    }

    public class InformationServiceParameterCollection : Dictionary<string, object>
    {
        public void AddWithValue(string name, object value)
        {
            this[name] = value;
        }
    }

    public class InformationServiceCommand : IDisposable
    {
        public InformationServiceCommand(string commandText, InformationServiceConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
            Parameters = new InformationServiceParameterCollection();
        }

        public string CommandText { get; set; }
        public InformationServiceConnection Connection { get; private set; }
        public InformationServiceParameterCollection Parameters { get; private set; }

        public void Dispose() { }
    }

    public class InformationServiceDataAdapter
    {
        private readonly InformationServiceCommand command;

        public InformationServiceDataAdapter(InformationServiceCommand command)
        {
            this.command = command;
        }

        public int Fill(DataTable table)
        {
            var result = command.Connection.Proxy.Query(command.CommandText, new Dictionary<string, object>(command.Parameters));
            table.Merge(result);
            return result.Rows.Count;
        }
    }

    /// <summary>Logs a Windows account on and impersonates it on this thread.</summary>
    public static class ImpersonationHelper
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int provider, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        /// <summary>Returns IntPtr.Zero when the logon fails.</summary>
        public static IntPtr Impersonate(string user, string domain, string password)
        {
            IntPtr token;
            if (!LogonUser(user, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
                return IntPtr.Zero;
            if (!ImpersonateLoggedOnUser(token))
            {
                CloseHandle(token);
                return IntPtr.Zero;
            }
            return token;
        }

        public static void Revert(IntPtr token)
        {
            RevertToSelf();
            CloseHandle(token);
        }
    }
}
