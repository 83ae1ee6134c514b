using System.Collections.Generic;

namespace ValteMex.SEUM.Common.IESecurity
{
    public class SecurityZone
    {
        private List<SecurityPolicy> policies = new List<SecurityPolicy>();

        public SecurityZone()
        { }

        public SecurityZone(int zoneId)
            : this()
        {
            this.ZoneId = zoneId;
        }

        public int ZoneId { get; set; }

        /// <summary>
        /// Exposes the live list. Callers add policies only through AddPolicy.
        /// </summary>
        public IEnumerable<SecurityPolicy> Policies
        {
            get { return this.policies; }
        }

        public void AddPolicy(string action, int policy)
        {
            this.policies.Add(new SecurityPolicy(action, policy));
        }
    }
}
