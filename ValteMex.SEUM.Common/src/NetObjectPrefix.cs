/*
 * Two string constants, "T" and "TS", named for transactions and their steps.
 */
namespace ValteMex.SEUM.Common
{
    public class NetObjectPrefix
	{
		public const string Transaction = "T";
		public const string TransactionStep = "TS";
	}
}
