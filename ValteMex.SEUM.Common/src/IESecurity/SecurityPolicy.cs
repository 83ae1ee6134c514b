/*
 * Pairs an action name with an integer policy value; both properties remain settable after
 * construction.
 */
namespace ValteMex.SEUM.Common.IESecurity
{
	public class SecurityPolicy
	{

		public SecurityPolicy()
		{
		}

		public SecurityPolicy(string action, int policy)
			: this()
		{
			Action = action;
			Policy = policy;
		}
		
		public string Action { get; set; }
		
		public int Policy { get; set; }

	}
}
