using System.Runtime.Serialization;

namespace ValteMex.SEUM.Common
{
	/// <summary>
	/// Members travel by name. A value without EnumMember cannot be serialized.
	/// </summary>
	[DataContract(Name = "SEUMFaultType", Namespace = Strings.SEUMServiceNamespace)]
	public enum SEUMFaultType
	{
		[EnumMember]
		Unknown,

		/// <summary>
		/// This type of fault is reported when the business logic layer host returns error due to invalid license.
		/// </summary>
		[EnumMember]
		License,

		[EnumMember]
		JobEngine
	}
}
