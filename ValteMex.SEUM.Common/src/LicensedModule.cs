/*
 * Names the two licensed parts: BusinessLayer is 0 and Website is 1.
 */
namespace ValteMex.SEUM.Common
{
	public enum LicensedModule
	{
		BusinessLayer,
		Website
	}
}
