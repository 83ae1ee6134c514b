/*
 * One history entry for a transaction step at a given UTC time. It holds the status, optional
 * minimum, maximum and average durations, a screenshot with its id, and raw page HTML, exchanged
 * as a data contract. The Archive field carries a RecordArchiveType value.
 */
using System;
using System.Runtime.Serialization;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.XMLPersistence;

namespace ValteMex.SEUM.Common.Models
{
    [Serializable]
    [DataContract(Name = "TransactionStepHistoryRecord", Namespace = "http://schemas.example/2008/SEUM")]
    public class TransactionStepHistoryRecord{
        
        [DataMember(Name = "TransactionId")]
        public int TransactionId { get; set; }
        
        [DataMember(Name = "Archive")]
        public RecordArchiveType Archive { get; set; }
        
        [DataMember(Name = "TransactionStepId")]
        public int TransactionStepId { get; set; }
        
        [DataMember(Name = "DateTimeUtc")]
        public DateTime DateTimeUtc { get; set; }
        
        /// <summary>
        /// The durations are nullable, so a record can carry no timing at all.
        /// </summary>
        [DataMember(Name = "MinDuration")]
        public TimeSpan? MinDuration { get; set; }
        
        [DataMember(Name = "MaxDuration")]
        public TimeSpan? MaxDuration { get; set; }
        
        [DataMember(Name = "AvgDuration")]
        public TimeSpan? AvgDuration { get; set; }

        /// <summary>
        /// An alias for AvgDuration, left out of the contract. Setting Duration to 3 seconds sets
        /// AvgDuration to 3 seconds and leaves MinDuration and MaxDuration unchanged.
        /// </summary>
        public TimeSpan? Duration {
            get { return AvgDuration; }
            set { AvgDuration = value; }
        }
        
        [DataMember(Name = "Status")]
        public int Status { get; set; }
        
        [DataMember(Name = "ScreenshotId")]
        public Guid ScreenshotId { get; set; }
        
        [DataMember(Name = "Screenshot")]
        public byte[] Screenshot { get; set; }

        [DataMember(Name = "RawHtml")]
        public string RawHtml { get; set; }
}
}
