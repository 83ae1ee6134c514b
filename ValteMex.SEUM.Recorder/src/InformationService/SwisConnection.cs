using System;
using System.Data;
using System.Globalization;
using System.Net.Mail;
using System.Security.Authentication;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;

using ValteMex.InformationService.Contract2;
using ValteMex.InformationService.InformationServiceClient;
using ValteMex.Logging;
using ValteMex.SEUM.Recorder.Properties;


namespace ValteMex.SEUM.Recorder.InformationService
{
    /// <summary>
    /// A convenience class for communication with the ValteMex Information Service.
    /// </summary>
    internal class SwisConnection : IDisposable
    {
        private static readonly Log _log = new Log();
        private InfoServiceProxy _proxy;
        private InformationServiceConnection _connection;
        private ServiceCredentials _credentials;

        /// <summary>
        /// The server to connect to.
        /// </summary>
        public string OrionServer { get; private set; }

        /// <summary>
        /// The username to use when authenticating with the server.  If using NT authentication, specify the username in domain\username format.
        /// </summary>
        public string Username { get; private set; }

        /// <summary>
        /// The password to use when authenticating with the server.
        /// </summary>
        public string Password { get; private set; }


        /// <summary>
        /// Create a new connection
        /// </summary>
        /// <param name="orionServer"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public SwisConnection(string orionServer, string username, string password)
        {
            OrionServer = orionServer;
            Username = username;
            Password = password;

            // Credentials are chosen once, from the user name's form, so a later change to the
            // user name does not switch the authentication type.
            _credentials = GetCredentials(username, password);
        }

        private ServiceCredentials GetCredentials(string userName, string password)
        {
            // A backslash or "@" after the first character marks a domain or UPN account and
            // selects Windows authentication; anything else uses user name credentials. A null
            // user name throws here.
            if (userName.IndexOf("\\") > 0 || userName.IndexOf("@") > 0)
            {
                return new WindowsCredential(userName, password);
            }
            return new UsernameCredentials(userName, password);
        }

        #region IDisposable Members

        /// <summary>
        /// Disconnect from the server.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        #endregion

        /// <summary>
        /// Close the connection to the server.  You can continue using the object after closing the connection to the server.  Calling any query-related methods will automatically attempt to open the connection again.
        /// </summary>
        public void Close()
        {
            if (_proxy != null)
            {
                _proxy.Dispose();
                _proxy = null;
            }
            // The query connection is closed too but kept, so that the next query or verb call
            // finds it not open and connects again.
            if (_connection != null)
            {
                _connection.Dispose();
            }
        }

        /// <summary>
        /// Open the connection to the server.
        /// </summary>
        public void Connect()
        {
            // The token is kept outside the try so the finally block can revert impersonation on
            // every exit path, including exceptions.
            IntPtr token = IntPtr.Zero;
            string sAddress = string.Empty;
            // A reconnect first closes the proxy and the query connection it replaces.
            Close();
            try
            {
                _log.DebugFormat("Connecting to Orion Server \"{0}\" as \"{1}\".", OrionServer, Username);

                string bindingConfigName;
                string serviceName;
                NetTcpBinding binding;

                //supplied windows credential is used in kerberos authentication and requires impersonating to work
                if (_credentials is WindowsCredential)
                {
                    var wc = (WindowsCredential)_credentials;
                    // Impersonation must stay active while the proxy and connection open, because
                    // Kerberos negotiation uses the current thread identity.
                    token = ImpersonationHelper.Impersonate(Username, "", wc.GetPassword());

                    if (token != IntPtr.Zero)
                    {
                        // On a successful logon the user name is replaced with the resolved
                        // account name, which also appears in later log messages.
                        Username = new WindowsIdentity(token).Name;
                    }                   
                    bindingConfigName = "OrionAdTcpBinding_InformationServicev2";
                    serviceName = "ValteMex/InformationService/Orion/ad";                    
                    binding = new NetTcpBinding("Windows");
                }
                else
                {
                    bindingConfigName = "OrionTcpBinding_InformationServicev2";
                    serviceName = "ValteMex/InformationService/Orion/ssl";                    
                    binding = new NetTcpBinding("TransportMessage");
                }

                // The address pattern is expected to take the server as {0} and the service path
                // as {1}.
                sAddress = string.Format(Settings.Default.OrionISAddressPattern, OrionServer, serviceName);

                _log.DebugFormat("Opening SWIS Proxy");
                _proxy = new InfoServiceProxy(new Uri(sAddress), binding, _credentials);
                // The setting is read as minutes.
                _proxy.OperationTimeout = TimeSpan.FromMinutes(Settings.Default.OperationTimeout);
                // The proxy serves verb calls and the connection serves queries, so both must be
                // open before either kind of call works.
                _proxy.Open();

                _log.DebugFormat("Opening SWIS Connection");
                _connection = new InformationServiceConnection(bindingConfigName, sAddress, _credentials);
                _connection.Open();
            }
            catch (SecurityNegotiationException ex)
            {
                _log.Error("Could not log in to server. Invalid user name or password.", ex);
                throw new OrionConnectionException("Could not log in. User name or password is not valid.", ex);
            }
            catch (MessageSecurityException ex)
            {
                // A fault whose reason says "Invalid username" means bad credentials; any other
                // message security failure is reported as a probable clock difference, because
                // message security rejects timestamps outside its allowed skew.
                if (ex.InnerException is FaultException && ((FaultException)ex.InnerException).Reason != null && ((FaultException)ex.InnerException).Reason.GetMatchingTranslation(CultureInfo.InvariantCulture).Text.Contains("Invalid username"))
                {
                    _log.Error("Could not log in to server. Invalid user name or password.", ex);
                    throw new OrionConnectionException("Could not log in. User name or password is not valid.", ex);
                }
                else
                {
                    _log.Error("Could not log in to server. Message securit exception occured. Possible time difference", ex);
                    throw new OrionConnectionException("Could not log in. Check if time on this system and target system is synchronized.", ex);
                }
            }
            catch (EndpointNotFoundException ex)
            {
                _log.Error("Could not log in to server. Server could not be found.", ex);
                throw new OrionConnectionException("Server is not reachable.", ex);
            }
            catch (ArgumentNullException ex)
            {
                _log.Error("Could not log in to server. Incorrect (null) user name or password.", ex);
                throw new OrionConnectionException("Could not log in. User name or password is not valid.", ex);
            }
            catch (ArgumentException ex)
            {
                _log.Error("Could not log in to server. Incorrect (null) user name or password.", ex);
                throw new OrionConnectionException("Server is not reachable.", ex);
            }
            catch (AuthenticationException)
            {
                throw new OrionConnectionException("Access Denied. You must be an Orion admin to login.");
            }
            catch (UriFormatException ex)
            {
                _log.Error("Could not log in to server. Incorrect uri " + sAddress, ex);
                throw new OrionConnectionException("Could not connect to server. Please check that IP or hostname are correct.", ex);
            }
            catch (Exception ex)
            {
                _log.Error("Unexpected Exception:", ex);
                throw new OrionConnectionException("An unexpected error occured while trying to connect to the server.", ex);
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    ImpersonationHelper.Revert(token);
                }
            }
        }

        /// <summary>
        /// Reconnects only when a connection was created earlier and is no longer open; before the
        /// first Connect nothing happens and the query runs with a null connection.
        /// </summary>
        private void EnsureConnection()
        {
            if (_connection != null)
            {
                if (_connection.State != System.Data.ConnectionState.Open)
                {
                    Connect();
                }
            }
        }

        /// <summary>
        /// Execute a SWQL query.  The query can only return one table of values.
        /// </summary>
        /// <param name="swql">The swql to execute.  Parameters can be represented using the @paramName syntax.</param>
        /// <param name="queryParams">Any query parameters.  This must contain a parameter name and value for each parameter in the query.</param>
        /// <returns></returns>
        public DataTable Query(string swql, params object[] queryParams)
        {
            return DoQueryInternal(true, swql, queryParams);
        }

        /// <summary>
        /// The reconnectIfError flag allows exactly one reconnect and retry; the retry passes
        /// false, so a second failure is reported instead of repeating forever.
        /// </summary>
        private DataTable DoQueryInternal(bool reconnectIfError, string swql, params object[] queryParams)
        {
            string message;
            Exception internalException = null;
            EnsureConnection();

            try
            {
                using (var cmd = new InformationServiceCommand(swql, _connection))
                {
                    // Parameters are name and value pairs; for example, ("id", 5, "name", "x")
                    // adds @id=5 and @name=x. An odd count is caught by the general handler below
                    // and reported as a connection exception.
                    if (queryParams.Length % 2 == 1)
                    {
                        throw new ArgumentException(
                            "Odd number of parmeters.  You must provide a parameter name and value for each query param.");
                    }

                    for (int i = 0; i < queryParams.Length; i = i + 2)
                    {
                        cmd.Parameters.AddWithValue(queryParams[i].ToString(), queryParams[i + 1]);
                    }

                    var da = new InformationServiceDataAdapter(cmd);
                    var ds = new DataTable();
                    da.Fill(ds);

                    return ds;
                }
            }
            catch (FaultException<InfoServiceFaultContract> ex)
            {
                message = ex.Detail.Message;
                internalException = ex;
            }
            catch (SecurityNegotiationException ex)
            {
                message = ex.Message;
                internalException = ex;
            }
            catch (FaultException ex)
            {
                message = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                internalException = ex;
            }
            catch (MessageSecurityException ex)
            {
                if(reconnectIfError) // during retries wants to prevent loops
                {
                    Close();
                    Connect();
                    return DoQueryInternal(false, swql, queryParams);
                }

                if (ex.InnerException != null && ex.InnerException is FaultException)
                {
                    message = (ex.InnerException as FaultException).Message;
                }
                else
                {
                    message = ex.Message;
                }
                internalException = ex;
            }
            catch (CommunicationException ex) //it could be that session expired. So we reconnect and retry
            {
                if(reconnectIfError) // during retries wants to prevent loops
                {
                    Close();
                    Connect();
                    return DoQueryInternal(false, swql, queryParams);
                }
                message = ex.Message;
                internalException = ex;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                internalException = ex;
            }

            // Every failure path is rethrown wrapped; an exception with an empty message returns
            // null instead.
            if (!string.IsNullOrEmpty(message))
            {
                throw new OrionConnectionException(message, internalException);
            }
            return null;
        }

        /// <summary>
        /// Invoke an SWIS verb and return a value.
        /// </summary>
        /// <typeparam name="T">The return value of the verb.</typeparam>
        /// <param name="swisEntity">The entity of the verb.</param>
        /// <param name="verbName">The name of the verb.</param>
        /// <param name="parameters">The parameters for the verb.</param>
        /// <returns></returns>
        public T Invoke<T>(string swisEntity, string verbName, params object[] parameters)
        {
            EnsureConnection();

            try
            {
                // The proxy, not the query connection, carries verb calls, but EnsureConnection
                // checks only the connection state.
                return SwisVerbsHelper.Invoke<T>(_proxy, swisEntity, verbName, parameters);
            }
            catch (CommunicationException ex) //it could be that session expired. So we reconnect and retry
            {
                _log.Debug("Failed to invoke SWIS query. Trying to reconnect.", ex);
                Close();
                Connect();
                return SwisVerbsHelper.Invoke<T>(_proxy, swisEntity, verbName, parameters);
            }
        }

        /// <summary>
        /// Invoke an SWIS verb.
        /// </summary>
        /// <param name="swisEntity">The entity of the verb.</param>
        /// <param name="verbName">The name of the verb.</param>
        /// <param name="parameters">The parameters for the verb.</param>
        /// <returns></returns>
        public void Invoke(string swisEntity, string verbName, params object[] parameters)
        {
            EnsureConnection();

            try
            {
                SwisVerbsHelper.Invoke(_proxy, swisEntity, verbName, parameters);
            }
            catch (CommunicationException ex) //it could be that session expired. So we reconnect and retry
            {
                // Same single reconnect-and-retry rule as the generic overload.
                _log.Debug("Failed to invoke SWIS query. Trying to reconnect.", ex);
                Close();
                Connect();
                SwisVerbsHelper.Invoke(_proxy, swisEntity, verbName, parameters);
            }
        }
    }
}
