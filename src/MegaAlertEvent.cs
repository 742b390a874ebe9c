/*
 * Defines a WMI event that carries one alert together with a fixed-layout row of supervision
 * indicators. Publish is the only way to create one: it calls the private constructor, which first
 * writes an entry to the "MegaLog" event log and then copies each field of the row into a typed
 * property. The finished instance is then fired through WMI instrumentation. Failures to write the
 * log are counted in a shared static counter and do not stop the event. Failures to build or fire
 * the event are reported through ProviderLog and never reach the caller.
 */
namespace melbenex
{
    using System.Management.Instrumentation;
    using System.Diagnostics;

    /// <summary>
    /// This attribute marks the class as a WMI event class, so the public properties below become
    /// the event's properties when Instrumentation.Fire publishes an instance.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Event)]

    /// This class represents the "Mega Alert" event definition :
    /// it allows alerts and errors to be logged in the 
    /// windows event viewer (MegaLog) and to be fired as a WMI event



    public class MegaAlertEvent
    {
        /// <summary>
        /// Holds the label text taken from MEGAALERTTYPE, not the numeric type passed to the
        /// constructor.
        /// </summary>
        public string AlertType { get; private set; }
        public string Details { get; private set; }
        /// <summary>
        /// EVENTSENDTIME, COMPUTERNAME, CONNECTIONID and EVENTNAME are copied verbatim from fields
        /// 0 to 3 of the row.
        /// </summary>
        public string EVENTSENDTIME { get; private set; }
        public string COMPUTERNAME { get; private set; }
        public string CONNECTIONID { get; private set; }
        public string EVENTNAME { get; private set; }
        /// <summary>
        /// The long properties from here on are parsed from fields 4 to 48 of the row. A field that
        /// cannot be parsed becomes 0, so a 0 here can mean either a real zero or unreadable text.
        /// </summary>
        public long EVENTTIME { get; private set; }
        public long CACHE_GBMATT_HITRATE { get; private set; }
        public long CACHE_GBMATT_FILLRATE { get; private set; }
        public long CACHE_GBMDOBJ_HITRATE { get; private set; }
        public long CACHE_GBMDOBJ_FILLRATE { get; private set; }
        public long CACHE_GBMDLINK_HITRATE { get; private set; }
        public long CACHE_GBMDLINK_FILLRATE { get; private set; }
        public long CACHE_GBMDSLAVE_HITRATE { get; private set; }
        public long CACHE_GBMDSLAVE_FILLRATE { get; private set; }
        public long CACHE_GBMDBLOB_HITRATE { get; private set; }
        public long CACHE_GBMDBLOB_FILLRATE { get; private set; }
        public long CACHE_RDBMSSTAT_HITRATE { get; private set; }
        public long CACHE_RDBMSSTAT_FILLRATE { get; private set; }
        public long GBMM_DATAREAD_CNT { get; private set; }
        public long GBMM_DATAREAD_AVG { get; private set; }
        public long GBMM_DATAWRITE_CNT { get; private set; }
        public long GBMM_DATAWRITE_AVG { get; private set; }
        public long GBMM_BLOBREAD_CNT { get; private set; }
        public long GBMM_BLOBREAD_AVG { get; private set; }
        public long GBMM_BLOBWRITE_CNT { get; private set; }
        public long GBMM_BLOBWRITE_AVG { get; private set; }
        public long RDBMS_DATAREAD_CNT { get; private set; }
        public long RDBMS_DATAREAD_AVG { get; private set; }
        public long RDBMS_DATAWRITE_CNT { get; private set; }
        public long RDBMS_DATAWRITE_AVG { get; private set; }
        public long RDBMS_BLOBREAD_CNT { get; private set; }
        public long RDBMS_BLOBREAD_AVG { get; private set; }
        public long RDBMS_BLOBWRITE_CNT { get; private set; }
        public long RDBMS_BLOBWRITE_AVG { get; private set; }
        public long ERRORS { get; private set; }
        public long VATTINVOKE_CNT { get; private set; }
        public long VATTINVOKE_AVG { get; private set; }
        public long HXX { get; private set; }
        public long HLST { get; private set; }
        public long JSONOBJ { get; private set; }
        public long GDIOBJ { get; private set; }
        /// <summary>
        /// Field 40 is the one text column inside the numeric block, so it is copied as a string.
        /// </summary>
        public string LONGESTMACROS { get; private set; }
        public long HANDLES { get; private set; }
        public long VIRTUALMEM { get; private set; }
        public long WORKINGSET { get; private set; }
        public long SPRO { get; private set; }
        public long FREEVIRTUALMEM { get; private set; }
        public long FREEPHYSMEM { get; private set; }
        public long CPULOAD { get; private set; }
        public long SYSFREEDISKSPACE { get; private set; }
        /// <summary>
        /// PID_CREATIONDATE through EVENTDATA are copied as strings from fields 49 to 53, the last
        /// columns of the row.
        /// </summary>
        public string PID_CREATIONDATE { get; private set; }
        public string PTYPE { get; private set; }
        public string EVENTTYPE { get; private set; }
        public string IDSESSION { get; private set; }
        public string EVENTDATA { get; private set; }

        /// <summary>
        /// converts the string value sFields[nIndex] to a long (0 when not a number)
        /// </summary>
        /// <param name="sFields"></param>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        private long getLongValue(ref string[] sFields , int nIndex)
        {
            // TryParse leaves value at 0 on failure, including for a null element. For example,
            // "42" gives 42, " 42 " gives 42 and "4.2" gives 0. An index past the end of the array
            // throws instead.
            long value = 0;
            long.TryParse(sFields[nIndex], out value);
 
            return value;
        }


        /// <summary>
        /// accession to sFields[nIndex]
        /// </summary>
        /// <param name="sFields"></param>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        private string getStringValue(ref string[] sFields, int nIndex)
        {
            // The element is returned unchanged, so a null or empty field stays null or empty in
            // the event.
            return sFields[nIndex];
            
        }

        /// <summary>
        /// IgnoreMember keeps these static helpers out of the WMI event schema, so they are never
        /// sent with an event.
        /// </summary>
        [IgnoreMember]
        public static string[] MEGAALERTTYPE = { "Supervision indicator is out of supervision domain" , "Alert" , "Error", "Undefined" };
        [IgnoreMember]
        public static int m_nAlertEventFailed = 0;
        [IgnoreMember]
        public const int MEGAALERTEVENTTYPE_OUTOFDOMAIN = 0;
        [IgnoreMember]
        public const int MEGAALERTEVENTTYPE_ALERT = 1;
        [IgnoreMember]
        public const int MEGAALERTEVENTTYPE_ERROR = 2;
        [IgnoreMember]
        public const int MEGAALERTEVENTTYPE_UNDEFINED = 3;

        /// <summary>
        /// Builds a report string of the indicators, each value followed by ';'
        /// </summary>
        /// <param name="sFields"></param>
        /// <returns></returns>
        private string getFieldsReportString(ref string[] sFields)
        {
            // Every element, the last one included, is followed by ';'. For example, {"a","b"}
            // gives "a;b;", and a null element adds only ";".
            string sRetour = "";
            foreach (string value in sFields)
            {
                sRetour += value+";";
            }

            return sRetour;
        }

        /// <summary>
        /// This constructor logs the alert information in the event log
        /// and sets the event fields from sFields
        /// </summary>
        /// <param name="nAlertType"></param>
        /// <param name="sEventDetails"></param>
        /// <param name="sFields"></param>
        private MegaAlertEvent(int nAlertType , string sEventDetails, ref string[] sFields)
        {
            // Details keeps the caller's text as given, even when the type below gets clamped.
            Details = sEventDetails;

            // Any type outside 0..3 is treated as UNDEFINED. For example, 7 or -1 both become 3,
            // so AlertType becomes "Undefined".
            if (nAlertType<0 || nAlertType>MEGAALERTEVENTTYPE_UNDEFINED)
            {
                nAlertType = MEGAALERTEVENTTYPE_UNDEFINED;
            }

            AlertType = MegaAlertEvent.MEGAALERTTYPE[nAlertType];
 
            // log the alert 
            try
            {
                // The using block disposes the EventLog handle after the single write.
                using (EventLog mySLog = new EventLog("MegaLog"))
                {
                    mySLog.Source = "Mega";

                    // Each type gets its own entry type and event id: alert is Warning 1000, error
                    // is Error 2000, out-of-domain is Warning 3000 and undefined is Information
                    // 4000. Only error and out-of-domain add the field report to the message.
                    switch (nAlertType)
                    {
                        case MEGAALERTEVENTTYPE_ALERT :
                            mySLog.WriteEntry("Supervision Alert : \n" + sEventDetails, EventLogEntryType.Warning, 1000);
                            break;
                        case MEGAALERTEVENTTYPE_ERROR:
                            mySLog.WriteEntry("Mega Error occured : \n" + sEventDetails+"\n\n"+getFieldsReportString(ref sFields), EventLogEntryType.Error, 2000);
                            break;
                        case MEGAALERTEVENTTYPE_OUTOFDOMAIN :
                            mySLog.WriteEntry("Out of domain supervision indicators : \n" + sEventDetails + "\n\n" + getFieldsReportString(ref sFields), EventLogEntryType.Warning, 3000);
                            break;
                        // Because of the clamp above, only MEGAALERTEVENTTYPE_UNDEFINED reaches
                        // this branch.
                        default :
                            mySLog.WriteEntry("unkown event :\n"+ sEventDetails, EventLogEntryType.Information, 4000);
                            break;

                    }
                }

                

            }
            catch (System.Exception) 
            {
                // A log failure is only counted. Construction continues, so the WMI event is still
                // filled and fired.
                MegaAlertEvent.m_nAlertEventFailed++;
            }



            // set the valued inputs fields
            EVENTSENDTIME	= getStringValue(ref sFields,0) ;
            COMPUTERNAME	= getStringValue(ref sFields,1) ;
            CONNECTIONID	= getStringValue(ref sFields,2) ;
            EVENTNAME		= getStringValue(ref sFields,3) ;
            

			// EVENTTIME through GBMDSLAVE are parsed in pairs at fixed positions; moving a column
			// in the row means changing these indices.
			EVENTTIME       = getLongValue(ref sFields, 4);
            CACHE_GBMATT_HITRATE     = getLongValue(ref sFields, 5);
            CACHE_GBMATT_FILLRATE    = getLongValue(ref sFields, 6);

            CACHE_GBMDOBJ_HITRATE    = getLongValue(ref sFields, 7);
            CACHE_GBMDOBJ_FILLRATE   = getLongValue(ref sFields, 8);

            CACHE_GBMDLINK_HITRATE   = getLongValue(ref sFields, 9);
            CACHE_GBMDLINK_FILLRATE  = getLongValue(ref sFields, 10);

            CACHE_GBMDSLAVE_HITRATE  = getLongValue(ref sFields, 11);
            CACHE_GBMDSLAVE_FILLRATE = getLongValue(ref sFields, 12);


            CACHE_GBMDBLOB_HITRATE   = getLongValue(ref sFields, 13);
            CACHE_GBMDBLOB_FILLRATE  = getLongValue(ref sFields, 14);

            CACHE_RDBMSSTAT_HITRATE  = getLongValue(ref sFields, 15);
            CACHE_RDBMSSTAT_FILLRATE = getLongValue(ref sFields, 16);

            GBMM_DATAREAD_CNT   = getLongValue(ref sFields, 17);
            GBMM_DATAREAD_AVG   = getLongValue(ref sFields, 18);

            GBMM_DATAWRITE_CNT  = getLongValue(ref sFields, 19);
            GBMM_DATAWRITE_AVG  = getLongValue(ref sFields, 20);

            GBMM_BLOBREAD_CNT   = getLongValue(ref sFields, 21);
            GBMM_BLOBREAD_AVG   = getLongValue(ref sFields, 22);

            GBMM_BLOBWRITE_CNT  = getLongValue(ref sFields, 23);
            GBMM_BLOBWRITE_AVG  = getLongValue(ref sFields, 24);

            RDBMS_DATAREAD_CNT  = getLongValue(ref sFields, 25);
            RDBMS_DATAREAD_AVG  = getLongValue(ref sFields, 26);

            RDBMS_DATAWRITE_CNT = getLongValue(ref sFields, 27);
            RDBMS_DATAWRITE_AVG = getLongValue(ref sFields, 28);

            RDBMS_BLOBREAD_CNT  = getLongValue(ref sFields, 29);
            RDBMS_BLOBREAD_AVG  = getLongValue(ref sFields, 30);

            RDBMS_BLOBWRITE_CNT = getLongValue(ref sFields, 31);
            RDBMS_BLOBWRITE_AVG = getLongValue(ref sFields, 32);

			ERRORS          = getLongValue(ref sFields, 33); 
			VATTINVOKE_CNT  = getLongValue(ref sFields, 34); 
			VATTINVOKE_AVG  = getLongValue(ref sFields, 35); 
			HXX             = getLongValue(ref sFields, 36); 
			HLST            = getLongValue(ref sFields, 37); 
			JSONOBJ         = getLongValue(ref sFields, 38); 
			GDIOBJ          = getLongValue(ref sFields, 39);  
			// This index is read as a string even though its neighbours are parsed as longs.
			LONGESTMACROS   = getStringValue(ref sFields, 40); 
			HANDLES         = getLongValue(ref sFields, 41); 
			VIRTUALMEM      = getLongValue(ref sFields, 42); 
			WORKINGSET      = getLongValue(ref sFields, 43); 
			SPRO            = getLongValue(ref sFields, 44); 
			FREEVIRTUALMEM  = getLongValue(ref sFields, 45); 
			FREEPHYSMEM     = getLongValue(ref sFields, 46); 
			CPULOAD         = getLongValue(ref sFields, 47); 
			SYSFREEDISKSPACE= getLongValue(ref sFields, 48);
			// The last five columns stay as strings, with EVENTDATA at 53 being the highest index
			// read.
			PID_CREATIONDATE= getStringValue(ref sFields, 49); 
			PTYPE			= getStringValue(ref sFields, 50);			  
			EVENTTYPE		= getStringValue(ref sFields, 51);			  
			IDSESSION		= getStringValue(ref sFields, 52);			  
			EVENTDATA		= getStringValue(ref sFields, 53);
			  

        }

        /// <summary>
        /// Logs the alert and fires it as a WMI event
        /// </summary>
        /// <param name="nAlertType"></param>
        /// <param name="sEventDetails"></param>
        /// <param name="sFields"></param>
        public static void Publish( int nAlertType , string sEventDetails , ref string[] sFields)
        {
            // Logging happens inside the constructor, so an entry can be written even when firing
            // fails. Any exception from construction or from Fire is swallowed here, and the
            // caller gets no failure signal.
            try
            {
                // fires wmi event
                Instrumentation.Fire(new MegaAlertEvent(nAlertType,sEventDetails,ref sFields ));
            }
            catch (System.Exception)
            {
                ProviderLog.ErrorReport("Instrumentation Alert Fire failed : " + sEventDetails);
            }
        }


    }



}
