using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.ServiceModel.Description;
using ValteMex.SEUM.BusinessLayer;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Models;
using Xunit;

namespace ValteMex.SEUM.Tests
{
    public class BusinessLayerTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private static string FreeAddress(out int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return string.Format("net.tcp://127.0.0.1:{0}/orion/SEUM/businesslayer", port);
        }

        // Mono's ServiceHost adds each operation behaviour of a contract that inherits another
        // interface (ISEUMBusinessLayer : IDisposable) twice and refuses the service; the contract is
        // described here the way a client describes it.
        private sealed class StandInHost : ServiceHost
        {
            public StandInHost()
            {
                InitializeDescription(typeof(SEUMBusinessLayer), new UriSchemeKeyedCollection());
            }

            protected override ServiceDescription CreateDescription(out IDictionary<string, ContractDescription> implementedContracts)
            {
                var contract = ContractDescription.GetContract(typeof(ISEUMBusinessLayer));
                implementedContracts = new Dictionary<string, ContractDescription> { { contract.ConfigurationName, contract } };
                var service = ServiceDescription.GetService(typeof(SEUMBusinessLayer));
                if (service.Behaviors.Find<ServiceBehaviorAttribute>() == null)
                    service.Behaviors.Add((ServiceBehaviorAttribute)Attribute.GetCustomAttribute(typeof(SEUMBusinessLayer), typeof(ServiceBehaviorAttribute)));
                return service;
            }
        }

        // Mono has no SslStreamSecurityBindingElement, which the proxy's NetTcpBinding
        // (TransportWithMessageCredential, UserName) is built on: neither side can be opened. Its
        // plain ServiceHost refuses the contract itself (see StandInHost).
        [Fact]
        public void MonoRefusesTheProxysTransportSecurity()
        {
            int port;
            string address = FreeAddress(out port);
            var ex = Assert.Throws<NotImplementedException>(() => new SEUMBusinessLayerProxy("127.0.0.1", port.ToString(), e => { }));
            Assert.Contains("SslStreamSecurityBindingElement.CanBuildChannelFactory", ex.StackTrace);

            var duplicate = Assert.Throws<ArgumentException>(() => new ServiceHost(typeof(SEUMBusinessLayer)));
            Assert.Contains("NetDataContractFormatAttribute", duplicate.Message);

            var binding = new NetTcpBinding(SecurityMode.TransportWithMessageCredential);
            binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            var host = new StandInHost();
            host.AddServiceEndpoint(typeof(ISEUMBusinessLayer), binding, address);
            ex = Assert.Throws<NotImplementedException>(() => host.Open(Timeout));
            Assert.Contains("SslStreamSecurityBindingElement.CanBuildChannelListener", ex.StackTrace);
            host.Abort();
        }

        // The rest of the path: the proxy's calls over the same contract and address without the
        // transport security Mono lacks. The proxy's constructor always opens the refused binding,
        // so the channel is put in place of the one it would have opened.
        [Fact]
        public void ProxyCallsReachTheStandInAndItsFaultReachesTheDelegate()
        {
            int port;
            string address = FreeAddress(out port);
            var binding = new NetTcpBinding(SecurityMode.None)
            {
                PortSharingEnabled = true, MaxReceivedMessageSize = int.MaxValue,
                OpenTimeout = Timeout, SendTimeout = Timeout, ReceiveTimeout = Timeout, CloseTimeout = Timeout
            };
            var host = new StandInHost();
            host.AddServiceEndpoint(typeof(ISEUMBusinessLayer), binding, address);
            host.Open(Timeout);
            var factory = new ChannelFactory<ISEUMBusinessLayer>(binding, address);

            var handed = new List<Exception>();
            // The proxy hands the delegate what the channel threw and rethrows it unless the
            // delegate throws; turning the fault into SEUMBusinessLayerException is the delegate's part.
            HandleBusinessLayerException handler = e =>
            {
                handed.Add(e);
                var fault = e as FaultException<SEUMFaultContract>;
                if (fault != null)
                    throw new SEUMBusinessLayerException(fault.Detail.Message, e) { ServerStackTrace = fault.Detail.StackTrace };
            };
            var proxy = (SEUMBusinessLayerProxy)FormatterServices.GetUninitializedObject(typeof(SEUMBusinessLayerProxy));
            const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(SEUMBusinessLayerProxy).GetField("_seumBusinessLayer", field).SetValue(proxy, factory.CreateChannel());
            typeof(SEUMBusinessLayerProxy).GetField("_exceptionDelegate", field).SetValue(proxy, handler);
            try
            {
                var recording = new Recording { Name = "Login" };
                recording.AddStep(new RecordingStep("Login", "http://127.0.0.1/login"));
                int id = proxy.RecordingSave(recording);

                // NetDataContractSerializer keeps the List the stand-in returned (the data
                // contract serializer would give an array).
                var list = proxy.RecordingsGetAll();
                Assert.IsType<List<RecordingListEntry>>(list);
                Assert.Equal("Login", list.Single(e => e.RecordingId == id).Name);

                var back = proxy.RecordingGet(id);
                Assert.Equal(recording.Guid, back.Guid);
                Assert.Equal("http://127.0.0.1/login", back.Steps.Single().Url);
                Assert.Empty(handed);

                var ex = Assert.Throws<SEUMBusinessLayerException>(() => proxy.RecordingGet(id + 1));
                Assert.Equal("Recording " + (id + 1) + " does not exist.", ex.Message);
                Assert.IsType<FaultException<SEUMFaultContract>>(handed.Single());
            }
            finally
            {
                proxy.Dispose();
                factory.Abort();
                host.Abort();
            }
        }

        // The error's type and the server's stack trace cross a remoting boundary with it.
        [Fact]
        public void BusinessLayerExceptionKeepsItsTypeWhenSerialized()
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, new SEUMBusinessLayerException("Engine down", SEUMBusinessLayerErrorType.JobEngineError) { ServerStackTrace = "at Engine" });
                stream.Position = 0;
                var received = (SEUMBusinessLayerException)formatter.Deserialize(stream);
                Assert.Equal(SEUMBusinessLayerErrorType.JobEngineError, received.ErrorType);
                Assert.Equal("at Engine", received.ServerStackTrace);
            }
        }

        // Without the monitoring server's database (no "OrionDatabase" connection string) the
        // licence counts are logged as an error and left empty.
        [Fact]
        public void LicenseCountsStayEmptyWithoutTheServerDatabase()
        {
            var manager = new LicenseManager();
            Assert.Equal(0, manager.LicensedMonitorCount + manager.UnlicensedMonitorCount);
            Assert.False(manager.IsMonitorLicensed(1));
        }
    }
}
