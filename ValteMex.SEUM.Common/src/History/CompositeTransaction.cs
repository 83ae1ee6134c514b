using System.Collections.Generic;

namespace ValteMex.SEUM.Common.History
{
    /// <summary>
    /// Several transactions undone and redone as one: Undo reverts them in reverse order, Redo
    /// replays them in the order they were added.
    /// </summary>
    internal class CompositeTransaction : TransactionBase
    {
        private readonly List<ITransaction> _transactions = new List<ITransaction>();

        public IEnumerable<ITransaction> Transactions
        {
            get { return _transactions; }
        }

        public void AddTransaction(ITransaction transaction)
        {
            _transactions.Add(transaction);
        }

        public override void NotifySave()
        {
            _transactions.ForEach(transaction => transaction.NotifySave());
        }

        public override void Undo()
        {
            for (int i = _transactions.Count - 1; i >= 0; i--)
            {
                _transactions[i].Undo();
            }
        }

        public override void Redo()
        {
            _transactions.ForEach(transaction => transaction.Redo());
        }
    }
}
