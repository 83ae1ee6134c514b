// Stand-in for the monitoring server's SEUM business layer, which is not part of this repository:
// a WCF service implementing ISEUMBusinessLayer over an in-memory store, nothing more. Whatever it
// doesn't hold (it has no agents and no step history) is answered with the contract's fault,
// FaultException<SEUMFaultContract>; the licence calls go through SEUM's own licensing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.BusinessLayer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SEUMBusinessLayer : ISEUMBusinessLayer
    {
        private readonly object _lock = new object();
        private readonly Dictionary<int, Agent> _agents = new Dictionary<int, Agent>();
        private readonly Dictionary<int, Recording> _recordings = new Dictionary<int, Recording>();
        private readonly Dictionary<int, Transaction> _transactions = new Dictionary<int, Transaction>();
        private readonly HashSet<int> _disabledTransactions = new HashSet<int>();
        private readonly Dictionary<int, byte[]> _stepThumbnails = new Dictionary<int, byte[]>();
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private int _lastId;

        // The operations call NewFaultException themselves, because it names its caller in the
        // fault reason and the log.
        private static Exception NotFound(string what, object id)
        {
            return new SEUMServiceException(string.Format("{0} {1} does not exist.", what, id));
        }

        private static T Get<T>(Dictionary<int, T> store, int id) where T : class
        {
            T item;
            return store.TryGetValue(id, out item) ? item : null;
        }

        private TransactionStep GetStep(int stepId)
        {
            return _transactions.Values.SelectMany(t => t.Steps).FirstOrDefault(s => s.TransactionStepId == stepId);
        }

        public int AgentAdd(Agent agent)
        {
            lock (_lock)
            {
                agent.AgentId = ++_lastId;
                _agents[agent.AgentId] = agent;
                return agent.AgentId;
            }
        }

        public void AgentUpdate(Agent agent)
        {
            lock (_lock)
                _agents[agent.AgentId] = agent;
        }

        public void AgentDelete(IEnumerable<int> agentIds)
        {
            lock (_lock)
                foreach (int id in agentIds)
                    _agents.Remove(id);
        }

        public Agent AgentGet(int agentId)
        {
            lock (_lock)
                return Get(_agents, agentId) ?? throw SEUMFaultContract.NewFaultException(NotFound("Agent", agentId), SEUMFaultType.Unknown);
        }

        public AgentTestResults AgentTestSettings(Agent agent)
        {
            throw SEUMFaultContract.NewFaultException(new SEUMServiceException("The stand-in business layer has no agents to test."), SEUMFaultType.JobEngine);
        }

        public IEnumerable<RecordingListEntry> RecordingsGetAll()
        {
            lock (_lock)
                return _recordings.Values.Select(r => new RecordingListEntry
                {
                    RecordingId = r.RecordingId, Name = r.Name, Description = r.Description,
                    CreationDate = r.CreationDate, LastUpdate = r.LastUpdate
                }).ToList();
        }

        public Recording RecordingGet(int recordingId)
        {
            lock (_lock)
                return Get(_recordings, recordingId) ?? throw SEUMFaultContract.NewFaultException(NotFound("Recording", recordingId), SEUMFaultType.Unknown);
        }

        public bool RecordingExists(Guid recordingGuid)
        {
            lock (_lock)
                return _recordings.Values.Any(r => r.Guid == recordingGuid);
        }

        public void RecordingRename(int recordingId, string newName)
        {
            lock (_lock)
                (Get(_recordings, recordingId) ?? throw SEUMFaultContract.NewFaultException(NotFound("Recording", recordingId), SEUMFaultType.Unknown)).Name = newName;
        }

        public int RecordingSave(Recording recording)
        {
            lock (_lock)
            {
                if (recording.IsNewRecording)
                    recording.RecordingId = ++_lastId;
                _recordings[recording.RecordingId] = recording;
                return recording.RecordingId;
            }
        }

        public void RecordingDelete(IEnumerable<int> recordingIds)
        {
            lock (_lock)
                foreach (int id in recordingIds)
                    _recordings.Remove(id);
        }

        public int TransactionCreate(Transaction transaction)
        {
            lock (_lock)
            {
                transaction.TransactionId = ++_lastId;
                foreach (var step in transaction.Steps)
                {
                    step.TransactionId = transaction.TransactionId;
                    step.TransactionStepId = ++_lastId;
                }
                _transactions[transaction.TransactionId] = transaction;
                return transaction.TransactionId;
            }
        }

        public void TransactionUpdate(Transaction transaction)
        {
            lock (_lock)
                _transactions[transaction.TransactionId] = transaction;
        }

        public void TransactionDelete(IEnumerable<int> transactionIds)
        {
            lock (_lock)
                foreach (int id in transactionIds)
                {
                    _transactions.Remove(id);
                    _disabledTransactions.Remove(id);
                }
        }

        public void TransactionEnable(IEnumerable<int> transactionIds)
        {
            lock (_lock)
                _disabledTransactions.ExceptWith(transactionIds);
        }

        public void TransactionDisable(IEnumerable<int> transactionIds)
        {
            lock (_lock)
                _disabledTransactions.UnionWith(transactionIds.Where(_transactions.ContainsKey));
        }

        public void TransactionPlayNow(IEnumerable<int> transactionIds)
        {
            throw SEUMFaultContract.NewFaultException(new SEUMServiceException("The stand-in business layer has no agents to play transactions."), SEUMFaultType.JobEngine);
        }

        public Transaction TransactionGet(int transactionId)
        {
            lock (_lock)
                return Get(_transactions, transactionId) ?? throw SEUMFaultContract.NewFaultException(NotFound("Transaction", transactionId), SEUMFaultType.Unknown);
        }

        public int GetLicenseMaxElementCount()
        {
            try
            {
                return ValteMex.SEUM.Common.Licensing.Instance.LicenseLimit;
            }
            catch (Exception ex)
            {
                throw SEUMFaultContract.NewFaultException(ex, SEUMFaultType.License);
            }
        }

        public int GetAllTransactionCount()
        {
            lock (_lock)
                return _transactions.Count;
        }

        public int GetAllEnabledTransactionsCount()
        {
            lock (_lock)
                return _transactions.Count - _disabledTransactions.Count;
        }

        public void UpdateStepHistoryThumbnail(int stepId, DateTime date, byte[] thumbnailData)
        {
            throw SEUMFaultContract.NewFaultException(NotFound("History of step", stepId), SEUMFaultType.Unknown);
        }

        public void UpdateTransactionStepThumbnail(int stepId, byte[] thumbnailData)
        {
            lock (_lock)
                _stepThumbnails[(GetStep(stepId) ?? throw SEUMFaultContract.NewFaultException(NotFound("Transaction step", stepId), SEUMFaultType.Unknown)).TransactionStepId] = thumbnailData;
        }

        public void UpdateStepHistoryScreenshotAndHtml(int stepId, DateTime date, byte[] screenshotData, string html)
        {
            throw SEUMFaultContract.NewFaultException(NotFound("History of step", stepId), SEUMFaultType.Unknown);
        }

        public void UpdateTransactionStepScreenshotAndHtml(int stepId, byte[] screenshotData, string html)
        {
            lock (_lock)
            {
                var step = GetStep(stepId) ?? throw SEUMFaultContract.NewFaultException(NotFound("Transaction step", stepId), SEUMFaultType.Unknown);
                step.Screenshot = screenshotData;
                step.RawHtml = html;
            }
        }

        public void ValidateLicense()
        {
            try
            {
                LicenseHelper.ValidateLicense(ValteMex.SEUM.Common.Licensing.Instance, LicensedModule.BusinessLayer);
            }
            catch (Exception ex)
            {
                throw SEUMFaultContract.NewFaultException(ex, SEUMFaultType.License);
            }
        }

        public void SetSettingValue(string name, string value)
        {
            lock (_lock)
                _settings[name] = value;
        }

        public string GetSettingValue(string name)
        {
            string value;
            lock (_lock)
                return _settings.TryGetValue(name, out value) ? value : null;
        }

        public ScreenshotWithHtml GetRemoteScreenshot(Guid screenshotId, int agentId)
        {
            lock (_lock)
            {
                var step = _transactions.Values.Where(t => t.AgentId == agentId).SelectMany(t => t.Steps)
                    .FirstOrDefault(s => s.ScreenshotId == screenshotId && s.Screenshot != null)
                    ?? throw SEUMFaultContract.NewFaultException(NotFound("Screenshot", screenshotId), SEUMFaultType.Unknown);
                return new ScreenshotWithHtml { Screenshot = step.Screenshot, Html = step.RawHtml };
            }
        }

        public void Dispose()
        {
        }
    }
}
