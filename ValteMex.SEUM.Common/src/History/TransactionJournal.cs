/*
 * Keeps undo and redo history as two stacks of transactions. New transactions go onto the undo
 * stack, or into an open composite that is pushed as one entry when finished, and any addition
 * empties the redo stack. Undo and Redo move one transaction between the stacks after replaying
 * it, with a flag set meanwhile so that changes made during replay are not recorded. Clearing with
 * disposal releases the steps and actions held by add transactions.
 */
using System;
using System.Collections.Generic;

namespace ValteMex.SEUM.Common.History
{
    internal class TransactionJournal : IDisposable
    {
        private bool _disposed;
        private Stack<ITransaction> _transactions;
        private Stack<ITransaction> _revertedTransactions;
        /// <summary>
        /// The composite being filled between StartCompositeTransaction and
        /// FinishCompositeTransaction; null otherwise.
        /// </summary>
        private CompositeTransaction _currentCompositeTransaction;

        public event EventHandler TransactionJournalChanged;

        /// <summary>
        /// True only while Undo or Redo runs a transaction; AddTransaction and
        /// CreateOrAddToCompositeTransaction ignore input during that time.
        /// </summary>
        public bool IsOperationProcessed { get; private set; }

        public bool CompositeTransactionCreationInProgress { get; private set; }

        public bool CanUndo
        {
            get { return _transactions != null && _transactions.Count > 0; }
        }

        public bool CanRedo
        {
            get { return _revertedTransactions != null && _revertedTransactions.Count > 0; }
        }

        ValteMex.Logging.Log _log = new Logging.Log();

        public TransactionJournal()
        {
            _transactions = new Stack<ITransaction>();
            _revertedTransactions = new Stack<ITransaction>();
            IsOperationProcessed = false;
        }

        public void AddTransaction(ITransaction transaction)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }

            if (IsOperationProcessed)
            {
                return;
            }

            // While a composite is open the transaction joins it, and no change event fires until
            // the composite is finished.
            if (CompositeTransactionCreationInProgress)
            {
                _currentCompositeTransaction.AddTransaction(transaction);
            }
            else
            {
                _transactions.Push(transaction);
                OnTransactionJournalChanged();
            }

            // A new transaction invalidates the redo history, so it is discarded and the steps and
            // actions of its add transactions are disposed.
            if (_revertedTransactions.Count > 0)
            {
                ClearTransactionStack(_revertedTransactions, true);
            }
        }

        /// <summary>
        /// Opens a composite if none is open, without throwing, then adds to it; calls in a row
        /// thus build one undo entry until FinishCompositeTransaction.
        /// </summary>
        public void CreateOrAddToCompositeTransaction(ITransaction transaction)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }

            if (IsOperationProcessed)
            {
                return;
            }
            
            if (!CompositeTransactionCreationInProgress)
            {
                StartCompositeTransaction(false);
            }
            AddTransaction(transaction);
        }

        public void StartCompositeTransaction(bool throwIfExists)
        {
            if (CompositeTransactionCreationInProgress)
            {
                if (throwIfExists)
                {
                    throw new InvalidOperationException("Composite transaction creation is already in progress");
                }
                return;
            }

            CompositeTransactionCreationInProgress = true;
            _currentCompositeTransaction = new CompositeTransaction();
        }

        public void FinishCompositeTransaction(bool throwIfNotExists)
        {
            if (!CompositeTransactionCreationInProgress)
            {
                if (throwIfNotExists)
                {
                    throw new InvalidOperationException("Composite transaction creation is not in progress");
                }
                return;
            }

            // The flag is cleared before adding so AddTransaction pushes the composite onto the
            // undo stack instead of into itself; an empty composite is pushed too.
            CompositeTransactionCreationInProgress = false;
            AddTransaction(_currentCompositeTransaction);
            _currentCompositeTransaction = null;
        }

        public void Undo()
        {
            if (!CanUndo)
            {
                return;
            }

            // Set before popping so anything the undo triggers through AddTransaction is ignored;
            // the finally block always clears it.
            IsOperationProcessed = true;
            ITransaction transaction = _transactions.Pop();
            try
            {
                transaction.Undo();
                _revertedTransactions.Push(transaction);
                OnTransactionJournalChanged();
            }
            catch (Exception ex)
            {
                // A transaction whose Undo throws is logged and dropped: it was popped and is not
                // pushed onto the redo stack.
                _log.ErrorFormat("Error during Undo. Transaction type = {0}. Exception: {1}.", transaction.GetType().ToString(), ex.Message);
            }
            finally
            {
                IsOperationProcessed = false;
            }
        }

        public void Redo()
        {
            if (!CanRedo)
            {
                return;
            }

            IsOperationProcessed = true;
            ITransaction transaction = _revertedTransactions.Pop();
            try
            {
                transaction.Redo();
                _transactions.Push(transaction);
                OnTransactionJournalChanged();
            }
            catch (Exception ex)
            {
                // As in Undo, a transaction whose Redo throws ends up on neither stack.
                _log.ErrorFormat("Error during Redo. Transaction type = {0}. Exception: {1}.", transaction.GetType().ToString(), ex.Message);
            }
            finally
            {
                IsOperationProcessed = false;
            }
        }

        /// <summary>
        /// Tells every transaction in both stacks that the recording was saved.
        /// </summary>
        public void NotifySave()
        {
            foreach (ITransaction transaction in _transactions)
            {
                transaction.NotifySave();
            }
            
            foreach (ITransaction transaction in _revertedTransactions)
            {
                transaction.NotifySave();
            }
        }

        public void Clear()
        {
            Clear(false);
        }

        internal void Clear(bool disposing)
        {
            ClearTransactionStack(_transactions, disposing);
            ClearTransactionStack(_revertedTransactions, disposing);
        }

        private void ClearTransactionStack(Stack<ITransaction> transactions, bool disposing)
        {
            // Disposables are gathered before the stack is cleared and disposed after, so disposal
            // runs on a snapshot and never while the stack is enumerated.
            List<IDisposable> disposableList = new List<IDisposable>();
            if (disposing)
            {
                foreach (ITransaction transaction in transactions)
                {
                    disposableList.AddRange(GetDisposableList(transaction));
                }
            }

            transactions.Clear();

            if (disposing)
            {
                disposableList.ForEach(disposable => { disposable.Dispose(); });
            }
        }

        /// <summary>
        /// Composites are searched recursively; AddStepTransaction yields its step,
        /// AddActionTransaction its action, and other transaction types yield nothing.
        /// </summary>
        private IList<IDisposable> GetDisposableList(ITransaction transaction)
        {
            List<IDisposable> disposableList = new List<IDisposable>();
            if (transaction is CompositeTransaction)
            {
                foreach (ITransaction childTransaction in ((CompositeTransaction) transaction).Transactions)
                {
                    disposableList.AddRange(GetDisposableList(childTransaction));
                }
            }
            else
                if (transaction is AddStepTransaction)
                {
                    disposableList.Add(((AddStepTransaction)transaction).Step);
                }
                else
                    if (transaction is AddActionTransaction)
                    {
                        disposableList.Add(((AddActionTransaction)transaction).Action);
                    }

            return disposableList;
        }

        private void OnTransactionJournalChanged()
        {
            if (TransactionJournalChanged != null)
            {
                // Raised after a push onto the undo stack, a successful Undo and a successful
                // Redo; Clear raises nothing.
                TransactionJournalChanged(this, new EventArgs());
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only explicit Dispose clears both stacks with disposal; the finalizer path releases
        /// nothing, since the transactions are managed objects.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // dispose managed resources    
                    Clear(true);
                }
            }

            _disposed = true;
        }

        ~TransactionJournal()
        {
            Dispose(false);
        }
    }
}
