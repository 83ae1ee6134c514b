/*
 * Serializable data contract that holds an integer API version and a latest Version; the
 * CurrentApiVersion constant is 1 and is not itself serialized.
 */
using System;
using System.Runtime.Serialization;

namespace ValteMex.SEUM.Common.Models
{
    /// <summary>
    /// Информация о совместимости Orion и Recorder'а
    /// </summary>
    [Serializable]
    [DataContract(Name = "RecorderCompatibility", Namespace = "http://schemas.valtemex.com/2008/SEUM")]
    public class RecorderCompatibility
    {
        public const Int32 CurrentApiVersion = 1;

        [DataMember(Name = "ApiVersion")]
        public Int32 ApiVersion { get; set; }

        [DataMember(Name = "LatestVersion")]
        public Version LatestVersion { get; set; }
    }
}
