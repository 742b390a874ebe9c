/*
 * Exposes per-process monitoring values as instances of the WMI class MEGA_process through the
 * System.Management.Instrumentation attributes. Each instance is keyed by MegaProcessKey;
 * enumeration and binding by key are handed to CMegaSprvsData, which supplies the instances. The
 * instances' values are filled by ComputeSprvsData from one row already split into a string array,
 * and only rows whose event type column is "S" change them. TestEvent lets a WMI client trigger a
 * MegaProcessEvent publication.
 */
using System;
using System.Collections;
using System.Management.Instrumentation;
using System.Configuration.Install;


namespace melbenex {
    /// <summary>
    /// The attribute publishes this class under the WMI name MEGA_process, so every ManagementProbe
    /// property below becomes a read-only property of that class, and MegaProcessKey becomes its
    /// key.
    /// </summary>
    [ManagementEntity(Name = "MEGA_process")]

    public class MegaProcessProvider{
	
        //properties of the MEGA_process entity 
        [ManagementKey]
        public string MegaProcessKey { get; set; }	

        /// <summary>
        /// Set only in the constructor from the SprvsUtil.SPRVSCOL_PTYPE column; ComputeSprvsData
        /// never changes it.
        /// </summary>
        [ManagementProbe]
        public string ProcessType { get; set; }

        /// <summary>
        /// EVENTSENDTIME, COMPUTERNAME and CONNECTIONID keep the raw text of columns 0, 1 and 2 of
        /// the last "S" row, with no parsing.
        /// </summary>
        [ManagementProbe]
        public string EVENTSENDTIME { get; set; }

        [ManagementProbe]
        public string COMPUTERNAME { get; set; }

        [ManagementProbe]
        public string CONNECTIONID { get; set; }

        /// <summary>
        /// The cache probes from here to CACHE_RDBMSSTAT_FILLRATE come in hit and fill pairs, taken
        /// in order from columns 5 to 16.
        /// </summary>
        [ManagementProbe]
        public Int64 CACHE_GBMATT_HITRATE { get; set; }

        [ManagementProbe]
        public Int64 CACHE_GBMATT_FILLRATE { get; set; }

        [ManagementProbe]
        public Int64 CACHE_GBMDOBJ_HITRATE { get; set; }

        [ManagementProbe]
        public Int64 CACHE_GBMDOBJ_FILLRATE { get; set; }

        [ManagementProbe]
        public Int64 CACHE_GBMDLINK_HITRATE { get; set; }

        [ManagementProbe]
        public Int64 CACHE_GBMDLINK_FILLRATE { get; set; }

        [ManagementProbe]
        public Int64 CACHE_GBMDSLAVE_HITRATE { get; set; }

        [ManagementProbe]
        public Int64 CACHE_GBMDSLAVE_FILLRATE { get; set; }
      
        [ManagementProbe]
        public Int64 CACHE_GBMDBLOB_HITRATE { get; set; }

        [ManagementProbe]
        public Int64 CACHE_GBMDBLOB_FILLRATE { get; set; }

        [ManagementProbe]
        public Int64 CACHE_RDBMSSTAT_HITRATE { get; set; }

        [ManagementProbe]
        public Int64 CACHE_RDBMSSTAT_FILLRATE { get; set; }

        [ManagementProbe]
        public Int64 GBMM_DATAREAD_CNT { get; set; }

        [ManagementProbe]
        public Int64 GBMM_DATAREAD_AVG { get; set; }

        [ManagementProbe]
        public Int64 GBMM_DATAWRITE_CNT { get; set; }

        [ManagementProbe]
        public Int64 GBMM_DATAWRITE_AVG { get; set; }

        [ManagementProbe]
        public Int64 GBMM_BLOBREAD_CNT { get; set; }

        [ManagementProbe]
        public Int64 GBMM_BLOBREAD_AVG { get; set; }

        [ManagementProbe]
        public Int64 GBMM_BLOBWRITE_CNT { get; set; }

        [ManagementProbe]
        public Int64 GBMM_BLOBWRITE_AVG { get; set; }

        [ManagementProbe]
        public Int64 RDBMS_DATAREAD_CNT { get; set; }

        [ManagementProbe]
        public Int64 RDBMS_DATAREAD_AVG { get; set; }

        [ManagementProbe]
        public Int64 RDBMS_DATAWRITE_CNT { get; set; }

        [ManagementProbe]
        public Int64 RDBMS_DATAWRITE_AVG { get; set; }

        [ManagementProbe]
        public Int64 RDBMS_BLOBREAD_CNT { get; set; }

        [ManagementProbe]
        public Int64 RDBMS_BLOBREAD_AVG { get; set; }

        [ManagementProbe]
        public Int64 RDBMS_BLOBWRITE_CNT { get; set; }

        [ManagementProbe]
        public Int64 RDBMS_BLOBWRITE_AVG { get; set; }

        [ManagementProbe]
        public Int64 ERRORS { get; set; }

        [ManagementProbe]
        public Int64 VATTINVOKE_CNT { get; set; }

        [ManagementProbe]
        public Int64 VATTINVOKE_AVG { get; set; }

        [ManagementProbe]
        public Int64 HXX { get; set; }

        [ManagementProbe]
        public Int64 HLST { get; set; }

        [ManagementProbe]
        public Int64 JSONOBJ { get; set; }

        [ManagementProbe]
        public Int64 GDIOBJ { get; set; }

        /// <summary>
        /// Unlike its Int64 neighbours, this stays a string: column 40 is copied as text, so any
        /// content is accepted.
        /// </summary>
        [ManagementProbe]
        public string LONGESTMACROS { get; set; }

        [ManagementProbe]
        public Int64 HANDLES { get; set; }

        [ManagementProbe]
        public Int64 VIRTUALMEM { get; set; }

        [ManagementProbe]
        public Int64 WORKINGSET  { get; set; }

        [ManagementProbe]
        public Int64 SPRO  { get; set; }

        [ManagementProbe]
        public Int64 FREEVIRTUALMEM  { get; set; }

        [ManagementProbe]
        public Int64 FREEPHYSMEM  { get; set; }

        [ManagementProbe]
        public Int64 CPULOAD  { get; set; }

        [ManagementProbe]
        public Int64 SYSFREEDISKSPACE { get; set; }


        // constructor 
        // including 2 initialize fields values for class implementation purposes 
        public MegaProcessProvider(string sMegaProcess, ref String[] sFields) {
            // This is the key value that WMI clients later pass to GetInstance as MegaProcessKey.
            MegaProcessKey = sMegaProcess;
            // sFields must hold at least SPRVSCOL_PTYPE + 1 entries, or indexing throws
            // IndexOutOfRangeException; the array is only read here.
            ProcessType = sFields[SprvsUtil.SPRVSCOL_PTYPE];
           
        }

        /// <summary>
        /// WMI calls this when a client enumerates MEGA_process instances, so the list it sees
        /// comes entirely from CMegaSprvsData.
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable GetMegaProcessList()
        {

             return CMegaSprvsData.GetEnumerableProcessList();

        }

        [ManagementTask]
        public void TestEvent()
        {
            // Exposed as a WMI method, it publishes a fixed text, which lets a client check event
            // delivery without real data.
            MegaProcessEvent.Publish("TestEvent Call");
        }


        

        /// <summary>
        /// ManagementName ties the parameter to the MegaProcessKey key property, so a WMI path
        /// lookup by key arrives here.
        /// </summary>
        [ManagementBind]
            public static MegaProcessProvider GetInstance([ManagementName("MegaProcessKey")] string sMegaKey)
            {


              return CMegaSprvsData.GetProcessProvider(sMegaKey);
                               

            }

            /// <summary>
            /// It copies one split row into the probe properties; the return value is true whenever
            /// the method returns normally, and a parse failure surfaces as an exception instead.
            /// </summary>
            public Boolean ComputeSprvsData(ref String[] sFields, Boolean bReady) {
                 Boolean bReturnValue = true;
                // Rows of any other event type leave all values from the previous "S" row
                // untouched, and a null entry at this column throws NullReferenceException.
                if (sFields[SprvsUtil.SPRVSCOL_EVENTTYPE].Equals("S")){
 
                    
                   
                    // Columns 3 and 4 are not read in this block; the order of assignments below
                    // follows column order only from column 5 on.
                    this.CONNECTIONID = sFields[2];
                    this.EVENTSENDTIME = sFields[0];
                    this.COMPUTERNAME = sFields[1];
                    // Int64.Parse uses the current culture: "85" gives 85 and "-3" gives -3.
                    // "85.5" or an empty string throws FormatException, and a value past the Int64
                    // range throws OverflowException. Because the fields are assigned one by one,
                    // a throw partway leaves earlier fields already updated from this row.
                    this.CACHE_GBMATT_HITRATE = Int64.Parse(sFields[5]);
                    this.CACHE_GBMATT_FILLRATE = Int64.Parse(sFields[6]);
                    this.CACHE_GBMDOBJ_HITRATE = Int64.Parse(sFields[7]);
                    this.CACHE_GBMDOBJ_FILLRATE = Int64.Parse(sFields[8]);
                    this.CACHE_GBMDLINK_HITRATE = Int64.Parse(sFields[9]);
                    this.CACHE_GBMDLINK_FILLRATE = Int64.Parse(sFields[10]);
                    this.CACHE_GBMDSLAVE_HITRATE = Int64.Parse(sFields[11]);
                    this.CACHE_GBMDSLAVE_FILLRATE = Int64.Parse(sFields[12]);
                    this.CACHE_GBMDBLOB_HITRATE = Int64.Parse(sFields[13]);
                    this.CACHE_GBMDBLOB_FILLRATE = Int64.Parse(sFields[14]);
                    this.CACHE_RDBMSSTAT_HITRATE = Int64.Parse(sFields[15]);
                    this.CACHE_RDBMSSTAT_FILLRATE = Int64.Parse(sFields[16]);
                    this.GBMM_DATAREAD_CNT = Int64.Parse(sFields[17]);
                    this.GBMM_DATAREAD_AVG = Int64.Parse(sFields[18]);
                    this.GBMM_DATAWRITE_CNT = Int64.Parse(sFields[19]);
                    this.GBMM_DATAWRITE_AVG = Int64.Parse(sFields[20]);
                    this.GBMM_BLOBREAD_CNT = Int64.Parse(sFields[21]);
                    this.GBMM_BLOBREAD_AVG = Int64.Parse(sFields[22]);
                    this.GBMM_BLOBWRITE_CNT = Int64.Parse(sFields[23]);
                    this.GBMM_BLOBWRITE_AVG = Int64.Parse(sFields[24]);
                    this.RDBMS_DATAREAD_CNT = Int64.Parse(sFields[25]);
                    this.RDBMS_DATAREAD_AVG = Int64.Parse(sFields[26]);
                    this.RDBMS_DATAWRITE_CNT = Int64.Parse(sFields[27]);
                    this.RDBMS_DATAWRITE_AVG = Int64.Parse(sFields[28]);
                    this.RDBMS_BLOBREAD_CNT = Int64.Parse(sFields[29]);
                    this.RDBMS_BLOBREAD_AVG = Int64.Parse(sFields[30]);
                    this.RDBMS_BLOBWRITE_CNT = Int64.Parse(sFields[31]);
                    this.RDBMS_BLOBWRITE_AVG = Int64.Parse(sFields[32]);
                    this.ERRORS = Int64.Parse(sFields[33]);
                    this.VATTINVOKE_CNT = Int64.Parse(sFields[34]);
                    this.VATTINVOKE_AVG = Int64.Parse(sFields[35]);
                    this.HXX = Int64.Parse(sFields[36]);
                    this.HLST = Int64.Parse(sFields[37]);
                    this.JSONOBJ = Int64.Parse(sFields[38]);
                    this.GDIOBJ = Int64.Parse(sFields[39]);
                    // Kept as the raw text of column 40, so no parse can fail here.
                    this.LONGESTMACROS = sFields[40];
                    this.HANDLES = Int64.Parse(sFields[41]);
                    this.VIRTUALMEM = Int64.Parse(sFields[42]);
                    this.WORKINGSET = Int64.Parse(sFields[43]);
                    this.SPRO = Int64.Parse(sFields[44]);
                    this.FREEVIRTUALMEM = Int64.Parse(sFields[45]);
                    this.FREEPHYSMEM = Int64.Parse(sFields[46]);
                    // Index 48 is the highest read, so the row needs at least 49 entries to get
                    // past the last assignment.
                    this.CPULOAD = Int64.Parse(sFields[47]);
                    this.SYSFREEDISKSPACE = Int64.Parse(sFields[48]);

                }
                // The value is set to true above and never changed.
                return bReturnValue;
            }


    }

}
