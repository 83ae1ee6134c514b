namespace ValteMex.SEUM.Common.History
{
	/// <summary>
	/// A single undo/redo history entry. Undo and Redo are expected to alternate on the same state.
	/// </summary>
	public interface ITransaction
	{
		/// <summary>
		/// Undo the transaction
		/// </summary>
		void Undo();

		/// <summary>
		/// Redo the transaction
		/// </summary>
		void Redo();

		/// <summary>
		/// Mark the current state as being saved. Preferably called right
		/// after the items changed in the transaction are saved.
		/// </summary>
		void NotifySave();
	}
}
