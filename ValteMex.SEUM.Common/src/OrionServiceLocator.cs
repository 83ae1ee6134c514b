/*
 * Finds and caches the "server:port" address from the Engines table for the primary or active
 * hot-standby engine; ServiceAddress loads it on first read under a static lock, and
 * ClearServiceAddress empties it to force a reload.
 */
using System.Data;
using System.Data.SqlClient;
using ValteMex.Orion.Common;

namespace ValteMex.SEUM.Common
{
    internal class OrionServiceLocator
    {
        private static string _serviceAddress;

        public static string ServiceAddress
        {
            get
            {
                lock (_thisLock)
                {
                    // An empty result is re-queried, so while no engine row matches, every read
                    // hits the database again.
                    if (string.IsNullOrEmpty(_serviceAddress))
                        _serviceAddress = LoadServiceAddress();

                    return _serviceAddress;
                }
            }
        }

        public static void ClearServiceAddress()
        {
            lock (_thisLock)
                _serviceAddress = string.Empty;
        }

        public static string LoadServiceAddress()
        {
            // Descending KeepAlive order puts the row with the highest KeepAlive value first, and
            // only that first row is read.
            using (SqlCommand cmd = SqlHelper.GetTextCommand(@"SELECT ServerName, BusinessLayerPort FROM dbo.Engines WHERE ServerType = 'Primary' or ServerType like '%Hot-Standby%Active%' ORDER BY KeepAlive DESC"))
            {
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    if (reader.Read())
                    {
                        string serverName = DatabaseFunctions.GetString(reader, "ServerName");
                        int port = DatabaseFunctions.GetInt32(reader, "BusinessLayerPort");
                        return string.Format("{0}:{1}", serverName, port);
                    }
                }
            }

            return "";
        }

        private static readonly object _thisLock = new object();
    }
}
