/*
 * Provides a per-user identifier that persists across runs by storing it in the current user's
 * registry hive. GetGUID first tries to read the stored value. Only when that yields nothing does
 * it generate a new Guid and write it back, so later calls and later runs return the same string.
 */
using System;
using Microsoft.Win32;
using LanriVo;

namespace XFile
{
    /// <summary>
    /// Manages with GUID
    /// </summary>
	public sealed class GUIDManager
	{
        /// <summary>
        /// Subkey path under HKEY_CURRENT_USER; the value named below holds the identifier as text.
        /// </summary>
        private const string _registryStorage = @"Backup Engine\Resume Transfer";
        private const string _registryStorageValueName = "GUID";

        private GUIDManager()
        {
        }

        /// <summary>
        /// Returns actual GUID (inits and saves into registry if needs).
        /// </summary>
        /// <returns>GUID value.</returns>
        public static string GetGUID()
        {
            string guid = string.Empty;
            // A read failure is also reported as false. A registry error therefore leads to a
            // fresh identifier that replaces the stored one.
            if( LoadFromRegistry( out guid ) )
            {
                return guid;
            }

            try
            {
                // The default Guid string form: 32 hex digits in hyphen-separated groups.
                guid = System.Guid.NewGuid().ToString();
                SaveIntoRegistry( guid );
                return guid;
            }
            catch ( Exception ex )
            {
                // A save failure, already logged and rethrown by SaveIntoRegistry, is logged again
                // here and wrapped in an ApplicationException.
                string message = "GUID detection initialization failed on stage of GUID generation";
                SysLog.LogError( ex, message );
                throw new ApplicationException( message, ex );
            }
        }

        /// <summary>
        /// Loads GUID from registry.
        /// </summary>
        /// <param name="guid">Storage for GUID.</param>
        /// <returns>true - in case of GUID correctly loaded, 
        /// false in another case.</returns>
        private static bool LoadFromRegistry( out string guid )
        {
            guid = string.Empty;

            try
            {
                RegistryKey rKey = Registry.CurrentUser.OpenSubKey( _registryStorage, false );
                if( rKey != null )
                {
                    // A missing value reads as the empty-string default, which the check below
                    // treats as not found.
                    guid = rKey.GetValue( _registryStorageValueName, string.Empty ).ToString();
                    rKey.Close();
                }
                else
                {
                    return false;
                }
                
                if( guid != string.Empty )
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch( Exception ex )
            {
                SysLog.LogError( ex, "GUID detection initialization failed on the stage of geting GUID from registry" );
                return false;
            }
        }

        /// <summary>
        /// Saves GUID into registry.
        /// </summary>
        /// <param name="guid">GUID.</param>
        private static void SaveIntoRegistry( string guid )
        {
            try
            {
                // Opens the key for writing. If it does not exist, it is created, the handle from
                // CreateSubKey is closed, and the key is opened again for writing before the value
                // is set.
                RegistryKey rkeyManage = Registry.CurrentUser.OpenSubKey( _registryStorage, true );
                if( rkeyManage == null )
                {
                    // need to create key in registry
                    Registry.CurrentUser.CreateSubKey( _registryStorage ).Close();
                    rkeyManage = Registry.CurrentUser.OpenSubKey( _registryStorage, true );
                }
                rkeyManage.SetValue( _registryStorageValueName, guid );
                rkeyManage.Close();
            }
            catch( Exception ex )
            {
                SysLog.LogError( ex, "GUID detection initialization failed on the stage of saving GUID into registry" );
                // The bare throw keeps the original stack trace for the wrapper in GetGUID.
                throw;
            }
        }
	}
}
