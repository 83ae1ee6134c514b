/*
 * A data-contract summary of one recording for listings, carrying its id, name, creation and
 * update dates and description under fixed member names in the SEUM schema namespace.
 */
using System;
using System.Runtime.Serialization;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.XMLPersistence;
using ValteMex.SEUM.Common.Helpers;

namespace ValteMex.SEUM.Common.Models
{
    /// <summary>
    /// The data contract serializer includes only DataMember properties, and all five properties
    /// here carry the attribute.
    /// </summary>
    [Serializable]
    [DataContract(Name = "RecordingListEntry", Namespace = "http://schemas.example/2008/SEUM")]
    public class RecordingListEntry{
        /*
         * Id of the Recording, this Id is used in the Transaction object
         */
        
        [DataMember(Name = "RecordingId")]
        public int RecordingId { get; set; }
        
        [DataMember(Name = "Name")]
        public string Name { get; set; }
       
        [DataMember(Name = "CreationDate")]
        public DateTime CreationDate { get; set; }
        
        [DataMember(Name = "LastUpdate")]
        public DateTime LastUpdate { get; set; }
        
        [DataMember(Name = "Description")]
        public string Description { get; set; }
    }
}
