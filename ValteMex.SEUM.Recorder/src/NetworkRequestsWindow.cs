/*
 * Shows a live table of browser requests, keeping one entry per URL. Add and Clear change the
 * shared list under a lock and then rebuild the whole grid from it. They may be called from other
 * threads, because RefreshList moves the grid update onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ValteMex.SEUM.Common;

namespace ValteMex.SEUM.Recorder
{
    public partial class NetworkRequestsWindow : Form
    {
        private List<BrowserRequest> requests = new List<BrowserRequest>();
        /// <summary>
        /// Guards requests, which Add, Clear and RefreshList may touch from different threads.
        /// </summary>
        private object syncRoot = new object();

        public NetworkRequestsWindow()
        {
            InitializeComponent();

            RefreshList();
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                requests.Clear();
            }

            RefreshList();
        }

        public void Add(BrowserRequest request)
        {
            // A request with a null URL resets the window instead of being stored.
            if (request.URL == null)
            {
                Clear();

                return;
            }
            
            lock (syncRoot)
            {
                // Matching is by exact URL string, so a repeated URL updates the timings of the
                // stored entry rather than adding a row; its Status and begin delay keep their
                // first values.
                var founded = requests.FirstOrDefault(r => r.URL == request.URL);

                if (founded != null)
                {
                    founded.ResponseTime = request.ResponseTime;
                    founded.DataAvailableTime = request.DataAvailableTime;
                    founded.FailedTime = request.FailedTime;
                }
                else
                {
                    requests.Add(request);
                }
            }

            RefreshList();
        }

        private void RefreshList()
        {
            var dt = new DataTable();

            dt.Columns.Add("Relative time", typeof(string));
            dt.Columns.Add("Status", typeof(string));
            dt.Columns.Add("Response [ms]", typeof(int));
            dt.Columns.Add("Data Available [ms]", typeof(int));
            dt.Columns.Add("Total [ms]", typeof(int));
            dt.Columns.Add("URL", typeof(string));
            
            lock (syncRoot)
            {
                // RequestBeginDelay is treated as milliseconds, e.g. 1500 is shown as "+1.500 s".
                foreach (var request in requests)
                    dt.Rows.Add(String.Format("+{0:0.000} s", request.RequestBeginDelay / 1000.0), request.Status,
                        request.ResponseDuration, request.DataAvailableDuration, request.TotalDuration, request.URL);
            }

            // A new DataTable is bound on every refresh; from a worker thread the binding is
            // queued with BeginInvoke and the caller does not wait for it.
            if (!dataGrid.InvokeRequired) 
                dataGrid.DataSource = dt;
            else
                dataGrid.BeginInvoke(new Action(() => dataGrid.DataSource = dt));
        }
    }
}
