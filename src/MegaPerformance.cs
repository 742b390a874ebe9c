/*
 * Exposes one WMI instance, MEGA_Performance, that totals the indicators of the supervised
 * processes. The WMI enumerator yields whatever CMegaSprvsData.GetProcessSnap returns. Update
 * recomputes every probe from a dictionary of per-process providers. It keeps only processes whose
 * last send time is at most 4 minutes old, sums counters and sizes, and turns each average into a
 * weighted average by its counter. All probes are reset at the start of each Update, so a call
 * describes only the processes in that window.
 */
namespace melbenex
{
    using System.Management.Instrumentation;
    using System;
    using System.Collections.Generic;
    using System.Collections;


    ///<summary>       
    /// this class shall be instanciated as a singleton some how with a static property
    /// such as 
    /// ManagementClass mgResult;
    /// mgResult =new ManagementClass("root\\cimv2", "MEGA_Performance", null);
    /// foreach (ManagementObject mgObjResult in mgResult.GetInstances())
    /// {
    /// }
    /// </summary>
    [ManagementEntity(Name = "MEGA_Performance")]
    public class MegaPerformance
    {
        /// <summary>
        /// The key always holds the constant "MegaPerformance" set by the constructor, so every
        /// instance shares the same identity.
        /// </summary>
        [ManagementKey]
        public string Name { get; set; }      // fake attribute for that dynamic instance

        [ManagementProbe]
        public string Description { get; set; }

        /// <summary>
        /// ActiveMegaProcessCount counts every process in the window, while the two SSP counts
        /// below count only processes of type "I" or "O".
        /// </summary>
        [ManagementProbe]
        public int ActiveMegaProcessCount { get; set; }

        [ManagementProbe]
        public int ActiveSSPSite { get; set; }

        [ManagementProbe]
        public int ActiveSSPSPro { get; set; }

        /// <summary>
        /// Each *_CNT probe is a sum over the counted processes, and each matching *_AVG probe is
        /// that pair's average weighted by its counter.
        /// </summary>
        [ManagementProbe]
        public long GBMM_DATAREAD_CNT { get; set; }
        [ManagementProbe]
        public long GBMM_DATAREAD_AVG { get; set; }
        [ManagementProbe]
        public long GBMM_DATAWRITE_CNT { get; set; }
        [ManagementProbe]
        public long GBMM_DATAWRITE_AVG { get; set; }
        [ManagementProbe]
        public long GBMM_BLOBREAD_CNT { get; set; }
        [ManagementProbe]
        public long GBMM_BLOBREAD_AVG { get; set; }
        [ManagementProbe]
        public long GBMM_BLOBWRITE_CNT { get; set; }
        [ManagementProbe]
        public long GBMM_BLOBWRITE_AVG { get; set; }
        [ManagementProbe]
        public long RDBMS_DATAREAD_CNT { get; set; }
        [ManagementProbe]
        public long RDBMS_DATAREAD_AVG { get; set; }
        [ManagementProbe]
        public long RDBMS_DATAWRITE_CNT { get; set; }
        [ManagementProbe]
        public long RDBMS_DATAWRITE_AVG { get; set; }
        [ManagementProbe]
        public long RDBMS_BLOBREAD_CNT { get; set; }
        [ManagementProbe]
        public long RDBMS_BLOBREAD_AVG { get; set; }
        [ManagementProbe]
        public long RDBMS_BLOBWRITE_CNT { get; set; }
        [ManagementProbe]
        public long RDBMS_BLOBWRITE_AVG { get; set; }
		/// <summary>
		/// ERRORS through GDIOBJ are plain sums over the counted processes; they are not averaged.
		/// </summary>
		[ManagementProbe]
		public long ERRORS			{ get; set; }
		[ManagementProbe]
		public long HANDLES			{ get; set; }
		[ManagementProbe]
		public long VIRTUALMEM		{ get; set; }
		[ManagementProbe]
		public long WORKINGSET		{ get; set; }
		[ManagementProbe]
		public long HXX				{ get; set; }
		[ManagementProbe]
		public long HLST			{ get; set; }
		[ManagementProbe]
		public long JSONOBJ			{ get; set; }
		[ManagementProbe]
		public long GDIOBJ			{ get; set; }

 

		/// <summary>
		/// Only Name, Description and the process count are set here; the other probes keep their
		/// default 0 until Update runs.
		/// </summary>
		public MegaPerformance()
		{
			Name = "MegaPerformance";
			
			Description = "Mega process performance indicators";
			ActiveMegaProcessCount = 0;

        }

        /// <summary>
        /// Snapshot enumation of the performance indicators of the accessible processes
        /// </summary>
        /// <returns></returns>
        [ManagementEnumerator]
        public static IEnumerable GetMegaSnapshot()
        {
            // The enumerator yields exactly one element, the snapshot object from GetProcessSnap.
            yield return CMegaSprvsData.GetProcessSnap();
        }

        /// <summary>
        /// Aggregates the indicators of the processes refreshed during the last 4 minutes :
        /// counters are summed, averages are weighted by their counters
        /// </summary>
        /// <param name="diMgProcessProvider"></param>
        /// <returns></returns>
        public bool Update(ref Dictionary<string, MegaProcessProvider> diMgProcessProvider)
        {
            // The method returns false only when an exception escapes the loop. In that case the
            // probes keep whatever partial totals had been accumulated.
            bool bRetour=true;

			// Resetting first makes each call start from zero; without it, totals would grow with
			// every refresh.
			ActiveMegaProcessCount = 0;
			ActiveSSPSite          = 0;
			ActiveSSPSPro          = 0;

			GBMM_DATAREAD_CNT     = 0;
			GBMM_DATAREAD_AVG     = 0;
			GBMM_DATAWRITE_CNT    = 0;
			GBMM_DATAWRITE_AVG    = 0;
			GBMM_BLOBREAD_CNT     = 0;
			GBMM_BLOBREAD_AVG     = 0;
			GBMM_BLOBWRITE_CNT    = 0;
			GBMM_BLOBWRITE_AVG    = 0;
			RDBMS_DATAREAD_CNT    = 0;
			RDBMS_DATAREAD_AVG    = 0;
			RDBMS_DATAWRITE_CNT   = 0;
			RDBMS_DATAWRITE_AVG   = 0;
			RDBMS_BLOBREAD_CNT    = 0;
			RDBMS_BLOBREAD_AVG    = 0;
			RDBMS_BLOBWRITE_CNT   = 0;
			RDBMS_BLOBWRITE_AVG   = 0;     
			ERRORS            = 0;
			HANDLES           = 0;
			VIRTUALMEM        = 0;
			WORKINGSET        = 0;
			HXX               = 0;
			HLST              = 0;
			JSONOBJ           = 0;
			GDIOBJ            = 0;           


            try
            {
                DateTime dRef;
                foreach (MegaProcessProvider iMegaProcessProvider in diMgProcessProvider.Values)
                {
                    // A null send time means this provider has no row yet, so it is not counted at
                    // all.
                    if (iMegaProcessProvider.EVENTSENDTIME == null)
                    {
                        continue;       // no snapshot of that process yet
                    }
                    DateTime.TryParse(iMegaProcessProvider.EVENTSENDTIME, out dRef);     // a time that can't be read is not in the window
                    // The age in minutes is written for every process that has a send time,
                    // whether or not it ends up counted.
                    ProviderLog.ErrorReport("process (DateTime.Now - timeStamp).TotalMinutes = "+(DateTime.Now- dRef).TotalMinutes);
                    // The window includes its edge. A process sent 4.0 minutes ago is counted and
                    // one sent 4.2 minutes ago is not. A send time in the future gives a negative
                    // age and is counted.
                    if ((DateTime.Now- dRef).TotalMinutes <= 4 )
                    {
						// Equals is called on ProcessType, so a null type throws. The catch below
						// then makes Update return false.
						if (iMegaProcessProvider.ProcessType.Equals("I")) { ActiveSSPSite += 1; }	  
						else if (iMegaProcessProvider.ProcessType.Equals("O")) { ActiveSSPSPro += 1; }
                        
                        ActiveMegaProcessCount += 1;

						// The average is multiplied by its own counter to build a weighted sum.
						// For example, process A with avg 10 over 2 calls and B with avg 40 over 1
						// call add 20 + 40 = 60.
						GBMM_DATAREAD_AVG   += iMegaProcessProvider.GBMM_DATAREAD_AVG * iMegaProcessProvider.GBMM_DATAREAD_CNT;
						GBMM_DATAWRITE_AVG  += iMegaProcessProvider.GBMM_DATAWRITE_AVG * iMegaProcessProvider.GBMM_DATAWRITE_CNT;
						GBMM_BLOBREAD_AVG   += iMegaProcessProvider.GBMM_BLOBREAD_AVG * iMegaProcessProvider.GBMM_BLOBREAD_CNT;
						GBMM_BLOBWRITE_AVG  += iMegaProcessProvider.GBMM_BLOBWRITE_AVG * iMegaProcessProvider.GBMM_BLOBWRITE_CNT;
						RDBMS_DATAREAD_AVG  += iMegaProcessProvider.RDBMS_DATAREAD_AVG * iMegaProcessProvider.RDBMS_DATAREAD_CNT;
						RDBMS_DATAWRITE_AVG += iMegaProcessProvider.RDBMS_DATAWRITE_AVG * iMegaProcessProvider.RDBMS_DATAWRITE_CNT;
						RDBMS_BLOBREAD_AVG  += iMegaProcessProvider.RDBMS_BLOBREAD_AVG * iMegaProcessProvider.RDBMS_BLOBREAD_CNT;
						RDBMS_BLOBWRITE_AVG += iMegaProcessProvider.RDBMS_BLOBWRITE_AVG * iMegaProcessProvider.RDBMS_BLOBWRITE_CNT;
                        
						// The counters are added after the products because each product uses only
						// the current process's own values.
						GBMM_DATAREAD_CNT   += iMegaProcessProvider.GBMM_DATAREAD_CNT;
						GBMM_DATAWRITE_CNT  += iMegaProcessProvider.GBMM_DATAWRITE_CNT;
						GBMM_BLOBREAD_CNT   += iMegaProcessProvider.GBMM_BLOBREAD_CNT;
						GBMM_BLOBWRITE_CNT  += iMegaProcessProvider.GBMM_BLOBWRITE_CNT;
						RDBMS_DATAREAD_CNT  += iMegaProcessProvider.RDBMS_DATAREAD_CNT;
						RDBMS_DATAWRITE_CNT += iMegaProcessProvider.RDBMS_DATAWRITE_CNT;
						RDBMS_BLOBREAD_CNT  += iMegaProcessProvider.RDBMS_BLOBREAD_CNT;
						RDBMS_BLOBWRITE_CNT += iMegaProcessProvider.RDBMS_BLOBWRITE_CNT;
						
						ERRORS           += iMegaProcessProvider.ERRORS          ;
						HANDLES          += iMegaProcessProvider.HANDLES         ;
						VIRTUALMEM       += iMegaProcessProvider.VIRTUALMEM      ;
						WORKINGSET       += iMegaProcessProvider.WORKINGSET      ;
						HXX              += iMegaProcessProvider.HXX             ;
						HLST             += iMegaProcessProvider.HLST            ;
						JSONOBJ          += iMegaProcessProvider.JSONOBJ         ;
						GDIOBJ           += iMegaProcessProvider.GDIOBJ          ;

                    }
                }



				// The weighted sum is divided by the total count with integer division. Continuing
				// the example, 60 / 3 = 20, while 70 / 3 would give 23. A zero count skips the
				// division and leaves the average at its summed value.
				if (GBMM_DATAREAD_CNT != 0) { GBMM_DATAREAD_AVG /= GBMM_DATAREAD_CNT; }
				if (GBMM_DATAWRITE_CNT != 0) { GBMM_DATAWRITE_AVG /= GBMM_DATAWRITE_CNT; }
				if (GBMM_BLOBREAD_CNT != 0) { GBMM_BLOBREAD_AVG /= GBMM_BLOBREAD_CNT; }
				if (GBMM_BLOBWRITE_CNT != 0) { GBMM_BLOBWRITE_AVG /= GBMM_BLOBWRITE_CNT; }
				if (RDBMS_DATAREAD_CNT != 0) { RDBMS_DATAREAD_AVG /= RDBMS_DATAREAD_CNT; }
				if (RDBMS_DATAWRITE_CNT != 0) { RDBMS_DATAWRITE_AVG /= RDBMS_DATAWRITE_CNT; }
				if (RDBMS_BLOBREAD_CNT != 0) { RDBMS_BLOBREAD_AVG /= RDBMS_BLOBREAD_CNT; }
				if (RDBMS_BLOBWRITE_CNT != 0) { RDBMS_BLOBWRITE_AVG /= RDBMS_BLOBWRITE_CNT; }


            }
            catch (Exception)
            {
                bRetour = false;
            }

            return bRetour;
        }
    }
}
