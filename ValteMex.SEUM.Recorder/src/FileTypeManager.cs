using System.Collections.Generic;
using System.Linq;
using ValteMex.SEUM.Common.FileTypes;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Knows the document types that a browser plug-in may show inside the browser, which keeps
    /// their downloads from being recorded.
    /// </summary>
    public class FileTypeManager
    {
        private static readonly FileTypeManager instance = new FileTypeManager();
        private readonly List<IFileTypeInfo> fileTypes = new List<IFileTypeInfo> { new AcrobatReaderFileTypeInfo() };

        public static FileTypeManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Gives the types whose browser integration is on and can be switched off.
        /// </summary>
        public bool ExistsBrowserIntegration(out List<IFileTypeInfo> integratedFileTypes)
        {
            integratedFileTypes = fileTypes.Where(t => t.IsBrowserIntegrationChangeSupported && t.IsBrowserIntegrationEnabled).ToList();
            return integratedFileTypes.Count > 0;
        }

        /// <summary>
        /// Returns false when any type could not be switched off; those are given back.
        /// </summary>
        public bool DisableBrowserIntegration(List<IFileTypeInfo> fileTypesToDisable, out List<IFileTypeInfo> unableToBeDisabled)
        {
            unableToBeDisabled = fileTypesToDisable.Where(t => !t.DisableBrowserIntegration()).ToList();
            return unableToBeDisabled.Count == 0;
        }
    }
}
