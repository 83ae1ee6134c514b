using System;
using System.ServiceModel;
using ValteMex.Logging;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Recorder.InformationService;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// The recorder's connection to an Orion server, through its information service (SWIS).
    /// </summary>
    internal class OrionConnection : IDisposable
    {
        private static readonly Log _log = new Log();
        private readonly SwisConnection _swis;

        public OrionConnection(string orionServer, string username, string password)
        {
            OrionServer = orionServer;
            _swis = new SwisConnection(orionServer, username, password);
        }

        public string OrionServer { get; private set; }

        public void Connect()
        {
            _swis.Connect();
        }

        /// <summary>
        /// Null when the server does not report it (a server without the verb answers with a
        /// fault).
        /// </summary>
        public RecorderCompatibility GetRecorderCompatibility()
        {
            try
            {
                return _swis.Invoke<RecorderCompatibility>("Orion.SEUM.Recorders", "GetRecorderCompatibility");
            }
            catch (FaultException ex)
            {
                _log.Warn("Server did not report recorder compatibility.", ex);
                return null;
            }
        }

        /// <summary>
        /// The address of a page of the server's website.
        /// </summary>
        public string GetWebsiteUrl(string relativeUrl)
        {
            return new Uri(new Uri("http://" + OrionServer), relativeUrl).ToString();
        }

        public void Dispose()
        {
            _swis.Dispose();
        }
    }
}
