/*
 * Reads and turns off a browser-integration flag that the PDF reader keeps per installed version
 * under the current user's registry hive. The check and the disable both open the same root key
 * and walk every version subkey through a lazy iterator. In each version's Originals subkey they
 * look at the flag value. Every opened key is collected in a list and closed in a finally block,
 * so keys opened before a throw or an early return are still released. DisableBrowserIntegration
 * runs the check first and writes only when the check reports integration enabled.
 */
using System;
using System.Collections.Generic;
using ValteMex.Logging;

using Microsoft.Win32;

namespace ValteMex.SEUM.Common.FileTypes
{
    public class AcrobatReaderFileTypeInfo : IFileTypeInfo
    {
        private static readonly Log _log = new Log();
        
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; every subkey name under it is treated as a version key,
        /// whatever the name is.
        /// </summary>
        private static String RootKeyPath = @"Software\Adobe\Acrobat Reader";
        private static String OriginalKeyName = "Originals";
        private static String BrowserIntegrationValueName = "bBrowserIntegration";

        public string Description
        {
            get { return "Adobe Acrobat Reader Document"; }
        }

        public string DefaultExtension
        {
            get { return "pdf"; }
        }

        public bool IsBrowserIntegrationEnabled
        {
            get
            {
                // Computed on each read, so every access reopens the keys and walks the registry
                // again.
                return this.GetIsBrowserIntegrationEnabledInternal();
            }
        }

        public bool IsBrowserIntegrationChangeSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Returns true when integration is already off, and false when the root key cannot be
        /// opened, an Originals key cannot be created or a registry operation throws (the exception
        /// is logged).
        /// </summary>
        public bool DisableBrowserIntegration()
        {
            if (!this.IsBrowserIntegrationChangeSupported)
            {
                throw new InvalidOperationException("Disabling browser integration is not supported.");
            }

            // The check returns false when the root key is missing, when every flag is 0, and
            // after a caught exception. In all of those cases this returns true without writing.
            if (!this.IsBrowserIntegrationEnabled)
            {
                return true;
            }

            // Every key opened below goes into this list so the finally block can close it,
            // including version keys whose Originals key could not be created.
            var openedKeys = new List<RegistryKey>();
            bool disableSuccessful = true;

            try
            {
                RegistryKey acroreadRootKey = this.GetAcrobatReaderRootKey();
                if (acroreadRootKey == null)
                {
                    _log.ErrorFormat("Unable to open '{0}'.", RootKeyPath);
                    return false;
                }
                openedKeys.Add(acroreadRootKey);

                // Version keys are opened only as the loop advances; write access is requested so
                // the Originals subkey can be created and written.
                foreach (RegistryKey versionKey in this.GetAcrobatReaderVersionKeys(acroreadRootKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    openedKeys.Add(versionKey);

                    RegistryKey originalsKey;
                    originalsKey = versionKey.OpenSubKey(OriginalKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (originalsKey == null)
                    {
                        _log.DebugFormat("Creating key '{0}\\{1}\\{2}'.", RootKeyPath, versionKey.Name, OriginalKeyName);
                        // A missing Originals key is created so the flag is written even where it
                        // was never stored. A null result marks the whole call as failed, but the
                        // loop still goes on to the other versions.
                        originalsKey = versionKey.CreateSubKey(OriginalKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        if (originalsKey == null)
                        {
                            _log.ErrorFormat("Unable to create '{0}' key.", OriginalKeyName);
                            disableSuccessful = false;
                            continue;
                        }
                    }
                    openedKeys.Add(originalsKey);

                    _log.DebugFormat("Setting value '{0}' at '{1}\\{2}\\{3}' to 0.", BrowserIntegrationValueName, RootKeyPath, versionKey.Name, OriginalKeyName);
                    // An Int32 is stored as a DWORD value; the check treats 0 as disabled.
                    originalsKey.SetValue(BrowserIntegrationValueName, 0);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Unable to disable browser integration for Acrobat Reader.", ex);
                disableSuccessful = false;
            }
            finally
            {
                // Runs on every exit, including the early return above when the root key is
                // missing.
                openedKeys.ForEach(key => key.Close());
            }

            return disableSuccessful;
        }

        /// <summary>
        /// Returns true as soon as any version has no Originals key, no flag value or a nonzero
        /// flag. Returns false when the root key is missing, when there are no version subkeys,
        /// when every flag is 0 or unconvertible, or after a caught exception. Example: flags 0 and
        /// 1 in two versions mean the first iteration falls through and the second returns true.
        /// </summary>
        private bool GetIsBrowserIntegrationEnabledInternal()
        {
            var openedKeys = new List<RegistryKey>();

            try
            {
                RegistryKey acroreadRootKey = this.GetAcrobatReaderRootKey();
                if (acroreadRootKey == null)
                {
                    _log.DebugFormat("Unable to open '{0}'. Acrobat Reader is probably not installed.", RootKeyPath);
                    return false;
                }
                openedKeys.Add(acroreadRootKey);

                foreach (RegistryKey versionKey in this.GetAcrobatReaderVersionKeys(acroreadRootKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    openedKeys.Add(versionKey);

                    RegistryKey originalsKey;
                    originalsKey = versionKey.OpenSubKey(OriginalKeyName, RegistryKeyPermissionCheck.ReadSubTree);
                    if (originalsKey == null)
                    {
                        _log.DebugFormat("Unable to open '{0}\\{1}\\{2}'. Acrobat Reader haven't ever been executed.", RootKeyPath, versionKey.Name, OriginalKeyName);
                        // A missing key counts as enabled; the remaining version keys are then
                        // never opened.
                        return true;
                    }
                    openedKeys.Add(originalsKey);

                    Object value = originalsKey.GetValue(BrowserIntegrationValueName);
                    if (value == null)
                    {
                        _log.DebugFormat("Unable to read value '{0}' at '{1}\\{2}\\{3}'.", BrowserIntegrationValueName, RootKeyPath, versionKey.Name, OriginalKeyName);
                        return true;
                    }

                    int intValue;
                    // An unconvertible value is logged and treated like 0, so the loop moves on to
                    // the next version.
                    if (this.TryGetIntValue(value, out intValue) == false)
                    {
                        _log.DebugFormat("Value '{0}' is in wrong format. Value or type = '{1}'.", BrowserIntegrationValueName, value.ToString());
                    }
                    else if (intValue != 0)
                    {
                        _log.Debug("Browser integration is enabled.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Unable to read Acrobat Reader settings.", ex);
            }
            finally
            {
                openedKeys.ForEach(key => key.Close());
            }

            return false;
        }

        /// <summary>
        /// Uses Convert.ToInt32, so an int, a numeric string or another convertible value succeeds;
        /// only InvalidCastException becomes false with intValue 0. Example: a DWORD read back as
        /// int 1 gives true and 1.
        /// </summary>
        private bool TryGetIntValue(Object value, out int intValue)
        {
            if (value == null) throw new ArgumentNullException("value");

            try
            {
                intValue = Convert.ToInt32(value);
                return true;
            }
            catch (InvalidCastException)
            {
                intValue = 0;
                return false;
            }
        }

        private RegistryKey GetAcrobatReaderRootKey()
        {
            // Opened read-only; the version subkeys get their own permission check from the
            // caller.
            return Registry.CurrentUser.OpenSubKey(RootKeyPath, RegistryKeyPermissionCheck.ReadSubTree);
        }

        /// <summary>
        /// An iterator, so the null check and each OpenSubKey run only once enumeration starts and
        /// advances, and a caller that stops early leaves later names unopened. Subkeys that cannot
        /// be opened are logged and skipped rather than ending the walk.
        /// </summary>
        private IEnumerable<RegistryKey> GetAcrobatReaderVersionKeys(RegistryKey acroreadRootKey, RegistryKeyPermissionCheck permissions)
        {
            if (acroreadRootKey == null) throw new ArgumentNullException("acroreadRootKey");

            String[] subKeyNames = acroreadRootKey.GetSubKeyNames();
            foreach (var subKeyName in subKeyNames)
            {
                RegistryKey subKey = acroreadRootKey.OpenSubKey(subKeyName, permissions);
                if (subKey == null)
                {
                    _log.DebugFormat("Unable to open HKCU\\Software\\Adobe\\Acrobat Reader\\{0}.", subKeyName);
                    continue;
                }

                yield return subKey;
            }
        }
    }
}
