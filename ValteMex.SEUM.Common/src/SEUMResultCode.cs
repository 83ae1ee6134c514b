/*
 * A data-contract result enum under the shared service namespace. Each member is an EnumMember,
 * and Ok is the default zero.
 */
using System.Runtime.Serialization;

namespace ValteMex.SEUM.Common
{
	[DataContract(Name = "SEUMResultCode", Namespace = Strings.SEUMServiceNamespace)]
	public enum SEUMResultCode
	{
		[EnumMember]
		Ok,
		[EnumMember]
		UIError,
		[EnumMember]
		LogicError,
		[EnumMember]
		SecurityError,
		[EnumMember]
		InternalError,
		[EnumMember]
		ServerBusy
	}
}
