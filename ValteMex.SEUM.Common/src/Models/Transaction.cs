/*
 * Describes a monitored transaction: which recording it plays and on which agent, how often it
 * runs, its thresholds, and the outcome of its last run. It is exchanged as a data contract, apart
 * from the Agent, Recording, DetailsUrl and JobTimeout properties. LoadStepsFromRecording rebuilds
 * the step list from a recording.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Actions;
using System.ComponentModel;

namespace ValteMex.SEUM.Common.Models
{
    [Serializable]
    [DataContract(Name = "Transaction", Namespace = "http://schemas.example/2008/SEUM")]
    public class Transaction{
        
        /// <summary>
        /// The data contract serializer does not run constructors, so these defaults apply only to
        /// objects created in code. A deserialized instance whose data lacks Steps keeps Steps as
        /// null.
        /// </summary>
        public Transaction(){
            Description = string.Empty;
            Steps = new List<TransactionStep>();
            PollingEngineName = string.Empty;
            IsLicensed = true;
        }

        
        [DataMember(Name = "TransactionId")]
        public int TransactionId { get; set; }

        
        [DataMember(Name = "RecordingId")]
        public int RecordingId { get; set; }
        
        
        [DataMember(Name = "AgentId")]
        public int AgentId { get; set; }

        
        [DataMember(Name = "Name")]
        public string Name { get; set; }
        
        
        [DataMember(Name = "Description")]
        public string Description { get; set; }

        
        [DataMember(Name = "Frequency")]
        public TimeSpan Frequency { get; set; }
        
        /// <summary>
        /// IsLicensed Defaults to true
        /// </summary>
        [DataMember(Name = "IsLicensed")]
        public bool IsLicensed { get; set; }
        
        
        [DataMember(Name = "Steps")]
        public List<TransactionStep> Steps { get; set; }
        
        
        [DataMember(Name = "LastStatus")]
        public int LastStatus { get; set; }
        
        
        [DataMember(Name = "LastDuration")]
        public TimeSpan LastDuration { get; set; }
        
        
        [DataMember(Name = "LastDateTimeUtc")]
        public DateTime LastDateTimeUtc { get; set; }
        
        
        [DataMember(Name = "LastErrorMessage")]
        public string LastErrorMessage { get; set; }


        
        /// <summary>
        /// WarningThreshold and CriticalThreshold are durations, matching the TimeSpan type of
        /// LastDuration.
        /// </summary>
        [DataMember(Name = "WarningThreshold")]
        public TimeSpan WarningThreshold{ get; set; }
        
        
        [DataMember(Name = "CriticalThreshold")]
        public TimeSpan CriticalThreshold { get; set; }

        
        [DataMember(Name = "JobId")]
        public Guid JobId { get; set; }

        
        [DataMember(Name = "PollingEngineName")]
        public string PollingEngineName { get; set; }

        
        /// <summary>
        /// Agent, Recording and DetailsUrl have no DataMember attribute, so they are not carried by
        /// data contract serialization and must be filled in separately.
        /// </summary>
        public Agent Agent { get; set; }


        public Recording Recording{ get; set; }


        public string DetailsUrl{ get; set; }

        /// <summary>
        /// Fixed at 20 minutes; it can't be set and is not serialized.
        /// </summary>
        public TimeSpan JobTimeout{
            get{ return TimeSpan.FromMinutes(20); }
        }

        /// <summary>
        /// Discards any existing steps and creates one step per recording step, each tied to the
        /// current TransactionId, so TransactionId should be set before this call. A null recording
        /// throws.
        /// </summary>
        public void LoadStepsFromRecording(Recording recording)
        {
            Steps.Clear();
            foreach (var step in recording.Steps)
                Steps.Add(TransactionStep.FromRecordingStep(step, TransactionId));

        }

    }
}
