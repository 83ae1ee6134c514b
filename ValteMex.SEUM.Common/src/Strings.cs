namespace ValteMex.SEUM.Common
{
	/// <summary>
	/// Changing SEUMServiceNamespace changes the service and data contract namespaces that clients
	/// match.
	/// </summary>
	public static class Strings
	{
		/// <summary>
		/// The namespace (with version) where the services are defined.
		/// </summary>
		public const string SEUMServiceNamespace = "http://schemas.valtemex.com/2008/SEUM";
	}
}
