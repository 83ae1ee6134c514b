/*
 * A data-contract enum under the shared service namespace. Every member is an EnumMember, and Ok,
 * being 0, is the default.
 */
using System.Runtime.Serialization;

namespace ValteMex.SEUM.Common
{
	[DataContract(Name = "SEUMCommonErrorCode", Namespace = Strings.SEUMServiceNamespace)]
	public enum SEUMCommonErrorCode
	{
		[EnumMember]
		Ok,
		[EnumMember]
		ServerError,
		[EnumMember]
		InvalidNodeID,
		[EnumMember]
		EmptyNodeList,
		[EnumMember]
		InvalidTemplateID,
		[EnumMember]
		EmptyTemplateList,
	}
}
