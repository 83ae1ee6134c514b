/*
 * Data contract describing one monitoring agent: identity, location and URL, proxy, polling
 * engine, connection status and job identifiers. It is exchanged through DataContract
 * serialization under fixed member names and is also marked Serializable. The constructor gives
 * every string member an empty value rather than null. It sets the status timestamp to the
 * earliest SqlDateTime value, since DateTime.MinValue falls below that range.
 */
using System;
using System.Data.SqlTypes;
using System.Runtime.Serialization;

namespace ValteMex.SEUM.Common.Models
{
    [DataContract(Name = "Agent", Namespace = "http://schemas.monitoring.example/2008/SEUM")]
    [Serializable]
    public class Agent
    {
        public Agent()
        {
            Name = string.Empty;
            Location = string.Empty;
            Url = string.Empty;
            ProxyUrl = string.Empty;
            PollingEngineName = string.Empty;
            ConnectionStatusMessage = string.Empty;
            ConnectionStatusTimeStamp = SqlDateTime.MinValue.Value;
            Password = string.Empty;
        }

        [DataMember(Name = "AgentId")]
        public int AgentId { get; set; }

        [DataMember(Name = "Name")]
        public string Name { get; set; }
        
        [DataMember(Name = "Location")]
        public string Location { get; set; }

        [DataMember(Name = "Url")]
        public string Url { get; set; }

        [DataMember(Name = "Port")]
        public int Port { get; set; }

        [DataMember(Name = "UseProxy")]
        public bool UseProxy { get; set; }
        
        [DataMember(Name = "ProxyUrl")]
        public string ProxyUrl { get; set; }

        [DataMember(Name = "PollingEngineId")]
        public int PollingEngineId { get; set; }

        [DataMember(Name = "PollingEngineName")]
        public string PollingEngineName { get; set; }

        [DataMember(Name = "PollingEnginePort")]
        public int PollingEnginePort { get; set; }

        [DataMember(Name = "ConnectionStatus")]
        public int ConnectionStatus { get; set; }

        [DataMember(Name = "ConnectionStatusMessage")]
        public string ConnectionStatusMessage { get; set; }

        [DataMember(Name = "ConnectionStatusTimeStamp")]
        public DateTime ConnectionStatusTimeStamp { get; set; }

        [DataMember(Name = "JobId")]
        public Guid JobId { get; set; }

        [DataMember(Name = "Password")]
        public string Password { get; set; }
        
        [DataMember(Name = "SiteId")]
        public Guid SiteId { get; set; }

        /// <summary>
        /// JobTimeout and JobFrequency carry no DataMember, so contract serialization skips them
        /// and a deserialized copy has them null.
        /// </summary>
        public TimeSpan? JobTimeout { get; set; }

        public TimeSpan? JobFrequency { get; set; }

        /// <summary>
        /// Collapses ConnectionStatus to two values: 1 stays 1 and anything else, for example 0 or
        /// 3, gives 2; as a get-only property without DataMember it is computed locally and not
        /// serialized.
        /// </summary>
        public int OrionStatus
        {
            get
            {
                switch (ConnectionStatus)
                {
                    case 1:
                        return 1;
                    default:
                        return 2;
                }
            }
        }
    }
}
