/*
 * Describes one processor as the "Cpu" section of a snapshot data model: widths, architecture and
 * status codes, clock speed, core and logical processor counts, identity strings and revision.
 * SnapshotEntry's constructor adds an empty "Cpu" dictionary to the shared model when it is
 * absent, and after that every accessor reads or writes one key in it. Numeric fields come back as
 * nullable values produced by the conversion extensions. All fifteen properties carry
 * SnapshotField, so each one takes part in serialization, diffing and equality.
 */
using System.Collections;
using System.Collections.Generic;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models
{
    public class Cpu : SnapshotEntry
    {
        public static string[] Path = new[]
                                          {
                                              "Cpu"
                                          };

        /// <summary>
        /// Passes the static Path, so a second Cpu built on the same dictionary reads and writes
        /// the same "Cpu" keys as the first.
        /// </summary>
        public Cpu(IDictionary<string, object> dataModel) : base(dataModel, Path)
        {
        }

        [SnapshotField("AddressWidth")]
        public int? AddressWidth 
        {
            get { return GetSnapshotIntValue("AddressWidth"); }
            set { SetSnapshotValue(value, "AddressWidth"); }
        }
    
        [SnapshotField("Architecture")]
        public int? Architecture 
        {
            get { return GetSnapshotIntValue("Architecture"); }
            set { SetSnapshotValue(value, "Architecture"); }
        }
    
        [SnapshotField("Caption")]
        public string Caption 
        {
            get { return GetSnapshotStringValue("Caption"); }
            set { SetSnapshotValue(value, "Caption"); }
        }
        
        /// <summary>
        /// CpuStatus and Status are separate keys, one an integer and one text, and each is diffed
        /// on its own.
        /// </summary>
        [SnapshotField("CpuStatus")]
        public int? CpuStatus 
        {
            get { return GetSnapshotIntValue("CpuStatus"); }
            set { SetSnapshotValue(value, "CpuStatus"); }
        }
    
        [SnapshotField("CurrentClockSpeed")]
        public double? CurrentClockSpeed 
        {
            get { return GetSnapshotDoubleValue("CurrentClockSpeed"); }
            set { SetSnapshotValue(value, "CurrentClockSpeed"); }
        }
    
        [SnapshotField("DataWidth")]
        public int? DataWidth 
        {
            get { return GetSnapshotIntValue("DataWidth"); }
            set { SetSnapshotValue(value, "DataWidth"); }
        }
    
        [SnapshotField("Description")]
        public string Description 
        {
            get { return GetSnapshotStringValue("Description"); }
            set { SetSnapshotValue(value, "Description"); }
        }
    
        /// <summary>
        /// The attribute keeps the "DeviceID" spelling, so serialized and diffed output use that
        /// key rather than the property name DeviceId.
        /// </summary>
        [SnapshotField("DeviceID")]
        public string DeviceId 
        {
            get { return GetSnapshotStringValue("DeviceID"); }
            set { SetSnapshotValue(value, "DeviceID"); }
        }
    
        [SnapshotField("Manufacturer")]
        public string Manufacturer 
        {
            get { return GetSnapshotStringValue("Manufacturer"); }
            set { SetSnapshotValue(value, "Manufacturer"); }
        }
    
        [SnapshotField("Name")]
        public string Name 
        {
            get { return GetSnapshotStringValue("Name"); }
            set { SetSnapshotValue(value, "Name"); }
        }
    
        [SnapshotField("NumberOfCores")]
        public int? NumberOfCores 
        {
            get { return GetSnapshotIntValue("NumberOfCores"); }
            set { SetSnapshotValue(value, "NumberOfCores"); }
        }
        
        [SnapshotField("NumberOfLogicalProcessors")]
        public int? NumberOfLogicalProcessors 
        {
            get { return GetSnapshotIntValue("NumberOfLogicalProcessors"); }
            set { SetSnapshotValue(value, "NumberOfLogicalProcessors"); }
        }
    
        [SnapshotField("Revision")]
        public ushort? Revision 
        {
            // Revision is read as ushort? through NullableUShort, while the other numeric fields
            // here are int? or double?.
            get { return GetSnapshotUShortValue("Revision"); }
            set { SetSnapshotValue(value, "Revision"); }
        }
    
        [SnapshotField("Status")]
        public string Status 
        {
            get { return GetSnapshotStringValue("Status"); }
            set { SetSnapshotValue(value, "Status"); }
        }
    
        [SnapshotField("Version")]
        public string Version 
        {
            get { return GetSnapshotStringValue("Version"); }
            set { SetSnapshotValue(value, "Version"); }
        }
    }
}
