/*
 * Defines the WCF service contract that clients call to manage agents, recordings and
 * transactions, step screenshots and thumbnails, license checks and named settings. Every
 * operation has an explicit wire name, NetDataContractFormat and a SEUMFaultContract fault
 * declaration, so a failure can reach the caller as a typed fault. Single items are addressed by
 * integer id, except for RecordingExists, which takes a Guid. Delete, enable, disable and play
 * take collections of ids. The interface extends IDisposable, so every implementation must provide
 * Dispose. The Agent alias makes Agent mean the Models type even if an imported namespace has a
 * type with the same name.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using ValteMex.Orion.Common;
using ValteMex.Orion.Core.Common;
using ValteMex.SEUM.Common.Models;
using Agent = ValteMex.SEUM.Common.Models.Agent;

namespace ValteMex.SEUM.Common
{
	/// <summary>
	/// The contract namespace and Name shape the message identity. Changing
	/// Strings.SEUMServiceNamespace or this Name breaks compatibility with existing clients.
	/// </summary>
	[ServiceContract(Namespace = Strings.SEUMServiceNamespace, Name = "SEUMBusinessLayer")]
	public interface ISEUMBusinessLayer : IDisposable
	{
		/// <summary>
		/// Each operation sets Name explicitly, so the C# method can be renamed without changing
		/// the wire contract, but editing the Name string cannot be done safely that way.
		/// </summary>
		[OperationContract(Name = "AgentAdd")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		int AgentAdd(Agent agent);

		[OperationContract(Name = "AgentUpdate")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void AgentUpdate(Agent agent);

		[OperationContract(Name = "AgentDelete")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void AgentDelete(IEnumerable<int> agentIds);

		[OperationContract(Name = "AgentGet")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		Agent AgentGet(int agentId);

		/// <summary>
		/// Takes a whole Agent rather than an id, like AgentAdd and AgentUpdate.
		/// </summary>
		[OperationContract(Name = "AgentTestSettings")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		AgentTestResults AgentTestSettings(Agent agent);

		[OperationContract(Name = "RecordingsGetAll")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		IEnumerable<RecordingListEntry> RecordingsGetAll();

		[OperationContract(Name = "RecordingGet")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		Recording RecordingGet(int recordingId);

		/// <summary>
		/// Unlike the other recording operations, this one looks up a recording by its Guid rather
		/// than its integer id.
		/// </summary>
		[OperationContract(Name = "RecordingExists")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		bool RecordingExists(Guid recordingGuid);

		[OperationContract(Name = "RecordingRename")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void RecordingRename(int recordingId, string newName);

		[OperationContract(Name = "RecordingSave")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		int RecordingSave(Recording recording);

		/// <summary>
		/// Takes a collection, so several recordings can be deleted in one call.
		/// </summary>
		[OperationContract(Name = "RecordingDelete")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void RecordingDelete(IEnumerable<int> recordingIds);

		[OperationContract(Name = "TransactionCreate")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		int TransactionCreate(Transaction transaction);

		[OperationContract(Name = "TransactionUpdate")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void TransactionUpdate(Transaction transaction);

		[OperationContract(Name = "TransactionDelete")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void TransactionDelete(IEnumerable<int> transactionIds);

		/// <summary>
		/// TransactionEnable and TransactionDisable both take id collections, so many transactions
		/// can be switched in one call.
		/// </summary>
		[OperationContract(Name = "TransactionEnable")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void TransactionEnable(IEnumerable<int> transactionIds);

		[OperationContract(Name = "TransactionDisable")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void TransactionDisable(IEnumerable<int> transactionIds);

		/// <summary>
		/// The operation is exposed on the wire as TransactionPlay, not TransactionPlayNow. Clients
		/// built from service metadata see the Name value.
		/// </summary>
		[OperationContract(Name = "TransactionPlay")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void TransactionPlayNow(IEnumerable<int> transactionIds);

		[OperationContract(Name = "TransactionGet")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		Transaction TransactionGet(int transactionId);

		[OperationContract(Name = "GetLicenseMaxElementCount")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		int GetLicenseMaxElementCount();

		[OperationContract(Name = "GetAllTransactionCount")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		int GetAllTransactionCount();

		[OperationContract(Name = "GetAllEnabledTransactionsCount")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		int GetAllEnabledTransactionsCount();

		/// <summary>
		/// Takes a DateTime as well as the step id, whereas UpdateTransactionStepThumbnail
		/// addresses the step by id alone.
		/// </summary>
		[OperationContract(Name = "UpdateStepHistoryThumbnail")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void UpdateStepHistoryThumbnail(int stepId, DateTime date, byte[] thumbnailData);

		[OperationContract(Name = "UpdateTransactionStepThumbnail")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void UpdateTransactionStepThumbnail(int stepId, byte[] thumbnailData);

		/// <summary>
		/// Like the thumbnail pair, the history variant adds a DateTime to the step id, and both
		/// variants send the screenshot bytes together with an HTML string.
		/// </summary>
		[OperationContract(Name = "UpdateStepHistoryScreenshotAndHtml")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void UpdateStepHistoryScreenshotAndHtml(int stepId, DateTime date, byte[] screenshotData, string html);

		[OperationContract(Name = "UpdateTransactionStepScreenshotAndHtml")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void UpdateTransactionStepScreenshotAndHtml(int stepId, byte[] screenshotData, string html);

		/// <summary>
		/// Returns nothing, so a failed check can reach the caller only as an exception, such as
		/// the declared SEUMFaultContract fault.
		/// </summary>
		[OperationContract(Name = "ValidateLicense")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void ValidateLicense();

		/// <summary>
		/// Settings travel as name and string pairs, so callers must convert typed values to and
		/// from strings themselves.
		/// </summary>
		[OperationContract(Name = "SetSettingValue")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		void SetSettingValue(string name, string value);

		[OperationContract(Name = "GetSettingValue")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		string GetSettingValue(string name);

		/// <summary>
		/// Addresses the screenshot by Guid and also passes the id of the agent.
		/// </summary>
		[OperationContract(Name = "GetRemoteScreenshot")]
		[NetDataContractFormat]
		[FaultContract(typeof(SEUMFaultContract))]
		ScreenshotWithHtml GetRemoteScreenshot(Guid screenshotId, int agentId);
	}
}
