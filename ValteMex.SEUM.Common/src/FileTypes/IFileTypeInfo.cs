/*
 * Exposes a file type's description and default extension, and whether its browser integration is
 * on and can be changed.
 */
namespace ValteMex.SEUM.Common.FileTypes
{
	public interface IFileTypeInfo
	{
		string Description { get; }
		string DefaultExtension { get; }

		bool IsBrowserIntegrationEnabled { get; }

		bool IsBrowserIntegrationChangeSupported { get; }

		bool DisableBrowserIntegration();
	}
}
