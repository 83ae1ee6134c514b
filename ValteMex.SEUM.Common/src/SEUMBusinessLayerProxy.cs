/*
 * Wraps a WCF net.tcp client channel to the SEUM business layer service and forwards each
 * ISEUMBusinessLayer call through it. The constructor checks its arguments, reads a timeout from
 * app settings and opens the channel at once via Connect. Connect builds a channel factory with
 * username credentials and a custom service certificate check. Every forwarded call goes through
 * MakeCall, which hands any failure to the caller's exception delegate before rethrowing it. Close
 * shuts the channel, and Dispose calls Close unless IsChannelCached is set; after Close, calls
 * fail on the null channel field until Connect runs again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

using ValteMex.Logging;
using ValteMex.Orion.Core.Common;
using ValteMex.SEUM.Common.Models;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace ValteMex.SEUM.Common
{
    public class SEUMBusinessLayerProxy : ISEUMBusinessLayer, IDisposable
    {
        #region Private Members

        private static readonly Log _log = new Log();
        private const string endpointAddressFormat = "net.tcp://{0}:{1}/orion/SEUM/businesslayer";

        /// <summary>
        /// The live channel proxy created by the factory. It is null after a failed open and after
        /// Close, and every interface method dereferences it.
        /// </summary>
        private ISEUMBusinessLayer _seumBusinessLayer;

        /// <summary>
        /// Called with every exception raised by a forwarded call. The exception is still rethrown
        /// afterwards, so the delegate observes failures rather than swallowing them.
        /// </summary>
        private readonly HandleBusinessLayerException _exceptionDelegate;
        private readonly string _host;
        private readonly string _port;
        /// <summary>
        /// Backing value of OperationTimeout, kept so Connect can reapply it to each new channel.
        /// </summary>
        private TimeSpan _operationTimeout;
        /// <summary>
        /// Kept so Connect can abort it when opening the channel fails. Close does not touch it.
        /// </summary>
        private ChannelFactory<ISEUMBusinessLayer> _channelFactory;

        #endregion

        #region [Constructors]

        /// <summary>
        /// All validation happens before any field is set, so a bad argument throws without
        /// attempting a connection.
        /// </summary>
        public SEUMBusinessLayerProxy(string host, string port, HandleBusinessLayerException exceptionDelegate)
        {
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }

            if (host.Length == 0)
            {
                throw new ArgumentException("host is empty", "host");
            }

            if (port == null)
            {
                throw new ArgumentNullException("port");
            }

            if (port.Length == 0)
            {
                throw new ArgumentException("port is empty", "port");
            }

            if (exceptionDelegate == null)
            {
                throw new ArgumentNullException("exceptionDelegate");
            }
            _host = host;
            _port = port;
            _exceptionDelegate = exceptionDelegate;
            IsChannelCached = false;

            // The setting is read as whole seconds. When it is absent, the default "600" gives a
            // ten-minute timeout; a non-integer value makes int.Parse throw before any connection
            // is made.
            var defaultTimeout = ConfigurationManager.AppSettings["SEUM-BusinesLayer-Timeout-Seconds"] ?? "600";
            // No channel exists yet, so the setter only stores the value, and Connect applies it
            // to the channel it creates.
            OperationTimeout = TimeSpan.FromSeconds(int.Parse(defaultTimeout));
            // Because connecting happens here, a failure to open the channel propagates out of the
            // constructor and no proxy is returned.
            Connect();
        }

        #endregion

        #region [Private Methods]

        /// <summary>
        /// When true, Dispose and the finalizer leave the channel open, so Close must be called
        /// explicitly to shut it.
        /// </summary>
        public bool IsChannelCached { get; set; }
        /// <summary>
        /// Exposes the channel proxy as IChannel, for example to read its State. Returns null when
        /// no channel is held.
        /// </summary>
        public IChannel Channel
        {
            get { return (IChannel) _seumBusinessLayer; }
        }

        /// <summary>
        /// Setting this updates the current channel immediately and also changes the value Connect
        /// applies to later channels.
        /// </summary>
        public TimeSpan OperationTimeout
        {
            get { return _operationTimeout; }
            set
            {
                _operationTimeout = value;

                SetOperationTimeoutForChannel(value);
            }
        }

        /// <summary>
        /// Only takes effect when a channel exists and implements IContextChannel; otherwise the
        /// timeout stays only in the field.
        /// </summary>
        private void SetOperationTimeoutForChannel(TimeSpan timeout)
        {
            var contextChannel = _seumBusinessLayer as IContextChannel;
            if (contextChannel != null)
            {
                contextChannel.OperationTimeout = timeout;
            }
        }

        /// <summary>
        /// Can be called again after Close to build a fresh factory and channel with the same host,
        /// port and current OperationTimeout.
        /// </summary>
        public void Connect()
        {
            _log.DebugFormat("Connecting to {0}:{1}", _host, _port);

            // Set only once the channel has opened, so the finally block warns on any failure:
            // building the factory, creating the channel or opening it.
            var success = false;
            try
            {
                _channelFactory = MakeTcpChannelFactory(
                    _host, _port);

                _seumBusinessLayer = _channelFactory.CreateChannel();

                try
                {
                    // The timeout is applied before Open so it is in force from the first
                    // forwarded call.
                    SetOperationTimeoutForChannel(OperationTimeout);

                    ((ICommunicationObject)_seumBusinessLayer).Open();
                }
                catch (Exception)
                {
                    // An error while aborting is only logged, so the exception from the failed
                    // open is the one rethrown.
                    try
                    {
                        if (_channelFactory != null)
                        {
                            _channelFactory.Abort();
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.DebugFormat("Caught Exception while aborting {0}", ex);
                    }

                    // Clearing both fields leaves no half-built channel behind; later calls fail
                    // on the null channel until Connect succeeds.
                    _channelFactory = null;
                    _seumBusinessLayer = null;

                    // Rethrowing keeps the original exception and stack trace for the caller of
                    // Connect.
                    throw;
                }

                success = true;
            }
            finally
            {
                if (!success)
                {
                    _log.WarnFormat("An error occured when connecting to the communication channel.");
                }
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, and still closes the channel unless
        /// IsChannelCached is true.
        /// </summary>
        ~SEUMBusinessLayerProxy()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not used: both the explicit and the finalizer paths close the
        /// channel unless IsChannelCached is true.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!IsChannelCached)
                Close();
        }

        public void Close()
        {
            // The field is cleared after shutdown, so a second Close does nothing.
            if (_seumBusinessLayer != null)
            {
                MessageUtilities.ShutdownCommunicationObject((ICommunicationObject)_seumBusinessLayer);
                _seumBusinessLayer = null;
            }
        }

        /// <summary>
        /// Every message size and reader quota is lifted to Int32.MaxValue, so large payloads such
        /// as screenshot bytes and page HTML are not rejected by the binding's default limits.
        /// </summary>
        private static ChannelFactory<ISEUMBusinessLayer> MakeTcpChannelFactory(string host, string port)
        {
            _log.Debug("Creating binding");
            var netTcpBinding = new NetTcpBinding();
                                        
            netTcpBinding.MaxReceivedMessageSize = Int32.MaxValue;
                                        
            netTcpBinding.MaxBufferSize = Int32.MaxValue;
            // This is the binding's send timeout. Connect then sets OperationTimeout on each
            // channel it creates.
            netTcpBinding.SendTimeout = TimeSpan.FromMinutes(5);

            netTcpBinding.PortSharingEnabled = true;
            
            netTcpBinding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
            netTcpBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            netTcpBinding.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
            netTcpBinding.ReaderQuotas.MaxDepth = Int32.MaxValue;
            
            // Transport security carries a username and password in the message;
            // SetupFactoryForCertificates fills them in.
            netTcpBinding.Security.Mode = SecurityMode.TransportWithMessageCredential;
            netTcpBinding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            _log.Debug("Done creating binding");

            // ... and the channelFactory
            var endpointUri = string.Format(endpointAddressFormat, host, port);
            _log.DebugFormat("Channel created to {0}", endpointUri);
            var endpointAddress = new EndpointAddress(new Uri(endpointUri));
            var channelFactory = new ChannelFactory<ISEUMBusinessLayer>(netTcpBinding, endpointAddress);

            // Credentials and the certificate check are only configured when the factory exposes a
            // credentials object.
            if (channelFactory.Credentials != null)
            {
                SetupFactoryForCertificates(channelFactory, host);
            }

            _log.Debug("Returning channel factory");

            return channelFactory;
        }

        /// <summary>
        /// The username is the host name, and the password comes from MessageUtilities.GetPassword
        /// for that host. It takes any ChannelFactory, not just the business layer one.
        /// </summary>
        public static void SetupFactoryForCertificates(ChannelFactory factory, string host)
        {
            factory.Credentials.UserName.UserName = host;
            factory.Credentials.UserName.Password = MessageUtilities.GetPassword(host);

            X509ChainPolicy policy = new X509ChainPolicy();
            policy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.AllowUnknownCertificateAuthority;

            factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
            factory.Credentials.ServiceCertificate.Authentication.CustomCertificateValidator = X509CertificateValidator.CreateChainTrustValidator(true, policy);

            // CreateBindingElements returns a new collection. Changing its SSL element only takes
            // effect once a CustomBinding built from it replaces the endpoint binding. The four
            // timeouts are copied across so the new binding keeps the original binding's values.
            BindingElementCollection collection = factory.Endpoint.Binding.CreateBindingElements();
            SslStreamSecurityBindingElement securityBindingElement = collection.Find<SslStreamSecurityBindingElement>();

            // Without an SSL stream element, the factory keeps its original binding unchanged.
            if (securityBindingElement != null)
            {
                securityBindingElement.IdentityVerifier = new SWIdentityVerifier();
                CustomBinding binding = new CustomBinding(collection);
                Binding oldBinding = factory.Endpoint.Binding;
                binding.CloseTimeout = oldBinding.CloseTimeout;
                binding.OpenTimeout = oldBinding.OpenTimeout;
                binding.ReceiveTimeout = oldBinding.ReceiveTimeout;
                binding.SendTimeout = oldBinding.SendTimeout;
                factory.Endpoint.Binding = binding;
            }
        }

        /// <summary>
        /// The generic return type lets every forwarded method share this one error path. If the
        /// delegate itself throws, its exception replaces the original one.
        /// </summary>
        private T MakeCall<T>(Func<T> methodCall)
        {
            try
            {
                return methodCall.Invoke();
            }
            catch (Exception ex)
            {
                _exceptionDelegate.Invoke(ex);
                throw;
            }
        }

        #endregion

        #region Implementation of ISEUMBusinessLayer

        /// <summary>
        /// Value-returning calls pass the service result straight back through MakeCall.
        /// </summary>
        public int AgentAdd(Agent agent)
        {
            return MakeCall(() => _seumBusinessLayer.AgentAdd(agent));
        }

        /// <summary>
        /// Void calls wrap the service call in a lambda returning 0 so they can use the generic
        /// MakeCall; the 0 is discarded.
        /// </summary>
        public void AgentUpdate(Agent agent)
        {
            MakeCall(() =>
            {
                _seumBusinessLayer.AgentUpdate(agent);
                return 0;
            });
        }

        public void AgentDelete(IEnumerable<int> agentIds)
        {
            MakeCall(() =>
            {
                _seumBusinessLayer.AgentDelete(agentIds);
                return 0;
            });
        }

        public Agent AgentGet(int agentId)
        {
            return MakeCall(() => _seumBusinessLayer.AgentGet(agentId));
        }

        public AgentTestResults AgentTestSettings(Agent agent)
        {
            return MakeCall(() => _seumBusinessLayer.AgentTestSettings(agent));
        }

        /// <summary>
        /// A null channel after Close or a failed Connect shows up here as a
        /// NullReferenceException, which also reaches the exception delegate.
        /// </summary>
        public IEnumerable<RecordingListEntry> RecordingsGetAll()
        {
            return MakeCall(() => _seumBusinessLayer.RecordingsGetAll());
        }

        public Recording RecordingGet(int recordingId)
        {
            return MakeCall(() => _seumBusinessLayer.RecordingGet(recordingId));
        }

        public bool RecordingExists(Guid recordingGuid)
        {
            return MakeCall(() => _seumBusinessLayer.RecordingExists(recordingGuid));
        }

        public void RecordingRename(int recordingId, string newName)
        {
            MakeCall(() => 
            {
                _seumBusinessLayer.RecordingRename(recordingId, newName);
                return 0;
            });
        }

        public int RecordingSave(Recording recording)
        {
            return MakeCall(() => _seumBusinessLayer.RecordingSave(recording));
        }

        public void RecordingDelete(IEnumerable<int> recordingIds)
        {
            MakeCall(() => 
                     {
                         _seumBusinessLayer.RecordingDelete(recordingIds);
                         return 0;
                     });
        }

        public int TransactionCreate(Transaction transaction)
        {
            return MakeCall(() => _seumBusinessLayer.TransactionCreate(transaction));
        }

        public void TransactionUpdate(Transaction transaction)
        {
            MakeCall(() => 
                     {
                         _seumBusinessLayer.TransactionUpdate(transaction);
                         return 0;
                     });
        }

        public void TransactionDelete(IEnumerable<int> transactionIds)
        {
            MakeCall(() => 
                     {
                         _seumBusinessLayer.TransactionDelete(transactionIds);
                         return 0;
                     });
        }

        public void TransactionDisable(IEnumerable<int> transactionIds)
        {
            MakeCall(() => 
                     {
                         _seumBusinessLayer.TransactionDisable(transactionIds);
                         return 0;
                     });
        }

        public void TransactionEnable(IEnumerable<int> transactionIds)
        {
            MakeCall(() => 
                     {
                         _seumBusinessLayer.TransactionEnable(transactionIds);
                         return 0;
                     });
        }

        public void TransactionPlayNow(IEnumerable<int> transactionIds)
        {
            MakeCall(() =>
            {
                _seumBusinessLayer.TransactionPlayNow(transactionIds);
                return 0;
            });
        }

        public Transaction TransactionGet(int transactionId)
        {
            return MakeCall(() => _seumBusinessLayer.TransactionGet(transactionId));
        }

        public int GetLicenseMaxElementCount()
        {
            return MakeCall(() => _seumBusinessLayer.GetLicenseMaxElementCount());
        }

        public int GetAllTransactionCount()
        {
            return MakeCall(() => _seumBusinessLayer.GetAllTransactionCount());
        }

        public int GetAllEnabledTransactionsCount()
        {
            return MakeCall(() => _seumBusinessLayer.GetAllEnabledTransactionsCount());
        }

        /// <summary>
        /// Thumbnail and screenshot bytes are passed through as given; the binding's raised size
        /// limits are what let large arrays reach the service.
        /// </summary>
        public void UpdateStepHistoryThumbnail(int stepId, DateTime date, byte[] thumbnailData)
        {
            MakeCall(() =>
            {
                _seumBusinessLayer.UpdateStepHistoryThumbnail(stepId, date, thumbnailData);
                return 0;
            });
        }

        public void UpdateTransactionStepThumbnail(int stepId, byte[] thumbnailData)
        {
            MakeCall(() =>
            {
                _seumBusinessLayer.UpdateTransactionStepThumbnail(stepId, thumbnailData);
                return 0;
            });
        }

        public void UpdateStepHistoryScreenshotAndHtml(int stepId, DateTime date, byte[] screenshotData, string html)
        {
            MakeCall(() =>
            {
                _seumBusinessLayer.UpdateStepHistoryScreenshotAndHtml(stepId, date, screenshotData, html);
                return 0;
            });}

        public void UpdateTransactionStepScreenshotAndHtml(int stepId, byte[] screenshotData, string html)
        {
            MakeCall(() =>
            {
                _seumBusinessLayer.UpdateTransactionStepScreenshotAndHtml(stepId, screenshotData, html);
                return 0;
            });}

        public void ValidateLicense()
        {
            MakeCall(() => {
                _seumBusinessLayer.ValidateLicense();
                return 0;
            });
        }

        public void SetSettingValue(string name, string value)
        {
            MakeCall(() => {
                _seumBusinessLayer.SetSettingValue(name, value);
                return 0;
            });
        }

        /// <summary>
        /// Returns whatever string the service sends back for the name; no default is applied on
        /// this side.
        /// </summary>
        public string GetSettingValue(string name)
        {
            return MakeCall(() => _seumBusinessLayer.GetSettingValue(name));
        }

        public ScreenshotWithHtml GetRemoteScreenshot(Guid screenshotId, int agentId)
        {
            return MakeCall(() => _seumBusinessLayer.GetRemoteScreenshot(screenshotId, agentId));
        }

        #endregion
        
        #region Helpers
        class SWIdentityVerifier : IdentityVerifier
        {
            public override bool CheckAccess(EndpointIdentity identity, AuthorizationContext authContext)
            {
                return true;
            }
            public override bool TryGetIdentity(System.ServiceModel.EndpointAddress reference, out EndpointIdentity identity)
            {
                identity = null;
                return true;
            }
        }
        #endregion
    }
}
