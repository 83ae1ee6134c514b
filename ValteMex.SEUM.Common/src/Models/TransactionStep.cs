/*
 * Describes one step of a transaction as a serializable data contract, with ids, alert thresholds,
 * the last run's outcome and screenshot data. FromRecordingStep builds a new instance by copying
 * ids, thresholds, name and URL from a RecordingStep and linking that step back; nothing here
 * stores it. Only members marked DataMember travel through DataContractSerializer, so the display
 * fields and navigation properties at the end stay local.
 */
using System;
using System.Runtime.Serialization;

namespace ValteMex.SEUM.Common.Models
{
    [Serializable]
    [DataContract(Name = "TransactionStep", Namespace = "http://schemas.valtemex.com/2008/SEUM")]
    public class TransactionStep
    {
        /// <summary>
        /// Create TransactionStep from RecordingStep.
        /// </summary>
        /// <param name="recordingStep">Transaction step.</param>
        /// <param name="transactionId">Transaction ID.</param>
        /// <returns>New transaction step. Created object may be new and don't exist in database.</returns>
        public static TransactionStep FromRecordingStep(RecordingStep recordingStep, int transactionId)
        {
            // recordingStep must not be null. TransactionStepId stays 0, and the Last* and
            // screenshot fields keep their defaults; OptimalThreshold is set to zero explicitly.
            return new TransactionStep
            {
                TransactionId = transactionId,
                RecordingId = recordingStep.RecordingId,
                StepId = recordingStep.StepId,
                StepGuid = recordingStep.Guid,
                WarningThreshold = recordingStep.WarningThreshold,
                CriticalThreshold = recordingStep.CriticalThreshold,
                OptimalThreshold = TimeSpan.FromMilliseconds(0),
                RecordingStep = recordingStep,
	            Name = recordingStep.Name,
				Url = recordingStep.Url
            };
        }

        [DataMember(Name = "TransactionStepId")]
        public int TransactionStepId { get; set; }

        [DataMember(Name = "TransactionId")]
        public int TransactionId { get; set; }

        [DataMember(Name = "RecordingId")]
        public int RecordingId { get; set; }

        [DataMember(Name = "StepId")]
        public int StepId { get; set; }

        [DataMember(Name = "StepGuid")]
        public Guid StepGuid { get; set; }

        [DataMember(Name = "WarningThreshold")]
        public TimeSpan WarningThreshold { get; set; }

        [DataMember(Name = "CriticalThreshold")]
        public TimeSpan CriticalThreshold { get; set; }

        [DataMember(Name = "OptimalThreshold")]
        public TimeSpan OptimalThreshold { get; set; }

        [DataMember(Name = "LastDuration")]
        public TimeSpan LastDuration { get; set; }

        [DataMember(Name = "LastStatus")]
        public int LastStatus { get; set; }

        [DataMember(Name = "LastErrorMessage")]
        public string LastErrorMessage { get; set; }

        [DataMember(Name = "ScreenshotId")]
        public Guid ScreenshotId { get; set; }

        [DataMember(Name = "ScreenshotDateTimeUtc")]
        public DateTime ScreenshotDateTimeUtc { get; set; }

        [DataMember(Name = "Screenshot")]
        public byte[] Screenshot { get; set; }

        [DataMember(Name = "RawHtml")]
        public String RawHtml { get; set; }

        /// <summary>
        /// From here on no member has DataMember, so these values arrive with default values after
        /// a DataContractSerializer round trip.
        /// </summary>
        public DateTime LastDateTimeUtc { get; set; }

        public String Name { get; set; }

        public String Url { get; set; }

		public String DetailsUrl { get; set; }

        public Transaction Transaction { get; set; }

        public Recording Recording { get; set; }

        public RecordingStep RecordingStep { get; set; }
    }
}
