using System;
using System.Runtime.Serialization;

namespace ValteMex.SEUM.Common.Models
{
	/// <summary>
	/// Class representing status of test run
	/// </summary>
	[DataContract(Name = "AgentTestResults", Namespace = "http://schemas.vendor.example/2008/SEUM")]
	[Serializable]
	public class AgentTestResults
	{
		/// <summary>
		/// Version of the agent running test
		/// </summary>
		[DataMember(Name = "AgentVersion")]
		public Version AgentVersion { get; set; }

		/// <summary>
		/// Status whether run has completed successfully
		/// </summary>
		[DataMember(Name = "Success")]
		public bool Success { get; set; }

		/// <summary>
		/// Status code of run that indicates failure of test run
		/// </summary>
		[DataMember(Name = "Status")]
		public int Status { get; set; }

		/// <summary>
		/// Informational message from agent that would provide more in depth information about test run
		/// </summary>
		[DataMember(Name = "Message")]
		public string Message { get; set; }
	}
}
