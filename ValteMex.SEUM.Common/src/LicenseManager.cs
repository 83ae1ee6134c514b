/*
 * Decides which transactions count as licensed. It reads licensed transaction ids from the
 * database in ascending order, gives the first LicenseLimit of them a license and puts the rest in
 * an unlicensed set. Both sets are rebuilt on construction and on each Refresh, then swapped in
 * under a lock that also guards reads of the counts and of the limit. Counts, availability and
 * display strings come from those sets and from the limit held by the ILicensing object, which is
 * either injected or the shared Licensing instance.
 */
using System;
using System.Collections.Generic;
using ValteMex.Logging;
using System.Data.SqlClient;
using System.Data;
using ValteMex.Orion.Common;


namespace ValteMex.SEUM.Common
{
    /// <summary>
    /// A wrapper class for Licensing
    /// </summary>
    public class LicenseManager : ILicenseManager
    {
        private static readonly Log log = new Log();
        private static LicenseManager instance = null;

        /// <summary>
        /// Created lazily on first access, which is when it loads counts from the database.
        /// </summary>
        public static LicenseManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LicenseManager(null);
                }

                return instance;
            }
        }

        public LicenseManager() : this(null) {}

        #region private fields
        private ILicensing licensing;
        /// <summary>
        /// Keys are transaction ids and values are always true. Each set is replaced whole rather
        /// than edited, so readers under the lock never see a half-built set.
        /// </summary>
        private Dictionary<int, bool> licensedTransactions;
        private Dictionary<int, bool> unlicensedTransactions;
        private object thisLock = new object();
        #endregion

        #region ctor

        /// <summary>
        /// Default constructor, initializes the Licensing class. 
        /// </summary>
        internal LicenseManager(ILicensing license)
        {
            // A non-null argument replaces the shared licensing object, for example with a test
            // double; counts load immediately in either case.
            if (license != null)
            {
                log.Debug("Using mock license for LicenseManager.");
                licensing = license;
            }
            else
            {
                log.Debug("Using real license for LicenseManager.");
                licensing = ValteMex.SEUM.Common.Licensing.Instance;
            }
            
            LoadLicenseCounts();
        }
        #endregion

        public ILicensing Licensing
        {
            get
            {
                return licensing;
            }
        }

        #region IMonitoringCount Members

        /// <summary>
        /// Has the callback shape used by timers and thread-pool work items; state must be the
        /// LicenseManager to refresh.
        /// </summary>
        public static void Refresh(Object state)
        {
            ((LicenseManager)state).Refresh();
        }

        private void LoadLicenseCounts()
        {
          using (log.Block())
            {
                Dictionary<int, bool> tempLicensedTransactions = new Dictionary<int, bool>();
                Dictionary<int, bool> tempUnlicensedTransactions = new Dictionary<int, bool>();

                try
                {
                    // The ORDER BY fixes the cut-off: lower ids get the licenses first.
                    string sql = "SELECT TransactionId FROM SEUM_Transactions WHERE IsLicensed = 1 ORDER BY TransactionId";
                    using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
                    using (IDataReader rdr = SqlHelper.ExecuteReader(cmd))
                    {
                        int counter = 0;
                        while (rdr.Read())
                        {
                            int tran_id = ValteMex.Orion.Common.DatabaseFunctions.GetInt32(rdr, 0);
                            // LicenseLimit is read on every row. Example: limit 2 with ids 3, 5, 9
                            // gives licensed {3, 5} and unlicensed {9}. A limit of 0 puts every id
                            // in the unlicensed set.
                            if (counter < LicenseLimit)
                            {
                                tempLicensedTransactions[tran_id] = true;
                            }
                            else
                            {
                                tempUnlicensedTransactions[tran_id] = true;
                            }

                            counter++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error loading license counts.", ex);
                }
                finally
                {
                    // Publishing in finally means a query failure still installs whatever rows
                    // were read before it, which can be empty sets.
                    lock (thisLock)
                    {
                        licensedTransactions = tempLicensedTransactions;
                        unlicensedTransactions = tempUnlicensedTransactions;
                    }
                }
                
                log.DebugFormat("Licensed transactions: {0}, Unlicensed transactions: {1}",
                    licensedTransactions.Count,
                    unlicensedTransactions.Count);
            }
        }

        /// <summary>
        /// Only the licensed set is consulted, so unlicensed and unknown ids both return false.
        /// </summary>
        public bool IsMonitorLicensed(int monitorId)
        {
            lock (thisLock)
            {
                if (licensedTransactions.ContainsKey(monitorId))
                {
                    return licensedTransactions[monitorId];
                }
            }

            return false;
        }

        /// <summary>
        /// Reports 0 when there is no licensing object. The setter changes the limit but the sets
        /// keep the old split until the next Refresh.
        /// </summary>
        public int LicenseLimit
        {
            get
            {
                lock (thisLock)
                {
                    if (licensing == null)
                    {
                        return 0;
                    }

                    return licensing.LicenseLimit;
                }
            }
            set
            {
                lock (thisLock)
                {
                    if (licensing != null)
                    {
                        licensing.LicenseLimit = value;
                    }
                }
            }
        }

        public string LicenseLimitDisplay
        {
            get
            {
                int limit = LicenseLimit;

                if (IsLicenseUnlimited)
                    return "unlimited";
                else
                    return limit.ToString();
            }
        }

        public int LicensedMonitorCount
        {
            get
            {
                int count;
                lock (thisLock)
                {
                    count = licensedTransactions.Count;
                }

                return count;
            }
        }

        public int UnlicensedMonitorCount
        {
            get
            {
                int count;
                lock (thisLock)
                {
                    count = unlicensedTransactions.Count;
                }
                return count;
            }
        }

        public int AvailableMonitorLicenses
        {
            get
            {
                int count;
                lock (thisLock)
                {
                    // Example: limit 10 with 7 licensed gives 3. Monitor locks are reentrant, so
                    // reading LicensedMonitorCount while holding this lock does not deadlock.
                    count = licensing.LicenseLimit-LicensedMonitorCount;
                }
                return count;
            }
        }

        public string AvailableMonitorLicensesDisplay
        {
            get
            {
                int monitorLicense = AvailableMonitorLicenses;

                if (IsLicenseUnlimited)
                    return "unlimited";
                else
                    return monitorLicense.ToString();
            }
        }

        public void Refresh()
        {
            log.Debug("Refreshing license counts.");
            LoadLicenseCounts();
        }

        private bool IsLicenseUnlimited
        {
            get
            {
                int limit = LicenseLimit;
                // Int32.MaxValue is the value both display properties show as "unlimited".
                return (limit == Int32.MaxValue);
            }
        }

        #endregion
    }
}
