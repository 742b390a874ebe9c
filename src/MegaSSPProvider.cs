/*
 * Publishes the MEGA_SSP WMI class. Its enumerator yields the provider object from
 * CMegaSprvsData.GetSSPProvider. Two WMI tasks restart the service, one through an IPC "#restart"
 * command and one through CMegaSprvsData.ReInitialize. ComputeSprvsData turns one supervision row
 * into "eventname|eventdata" text and fires a process event only when the row is marked ready.
 */
namespace melbenex
{
    using System.Management.Instrumentation;
    using System;
    using System.Collections;
    
    [ManagementEntity(Name = "MEGA_SSP")]
    public class MegaSSPProvider
    {
        [ManagementKey]
        public string Name { get; set; }      

        [ManagementProbe]
        public string Description { get; set; }

        [ManagementProbe]
        public string Status { get; set; }

        [ManagementProbe]
        public string PluginVersion { get; set; }


        public MegaSSPProvider( string sName , string sStatus) 
        {
            Name		    = sName;
            Description     = "Mega Site Service Provider";
            Status		    = sStatus;
            PluginVersion   = "1.1";
        }

        [ManagementEnumerator]
        public static IEnumerable GetMegaSSPList()
        {
            // The enumerator yields exactly one element per enumeration.
            yield return CMegaSprvsData.GetSSPProvider();
        }


        [ManagementTask]
        public void InternalRestart()
        {
            // Sends the command and returns nothing, so WMI callers get no result for this task.
            SSPIPC.SendSSPIPCCommand("#restart");

        }

        [ManagementTask]
        public string WMIProviderRestart()
        {
            return CMegaSprvsData.ReInitialize();
        }


        /// <summary>
        /// Fires the process event for the shared memory extract
        /// </summary>
        /// <param name="sFields"></param> the shared memory extract to be fired 
        /// <param name="bReady"></param>  if equal false don't fire the mega process event 
        /// <returns></returns>
        public bool ComputeSprvsData(ref string[] sFields, bool bReady)
        {

            bool bRetour = false;
            try
            {	
                // The event name and event data are read at the SprvsUtil column indices and
                // joined with '|'.
                string sEventDetails = sFields[SprvsUtil.SPRVSCOL_EVENTNAME] + "|" + sFields[SprvsUtil.SPRVSCOL_EVENTDATA];
                if (bReady)
                {
                    // process specific wmi event 
                    MegaProcessEvent.Publish(sEventDetails);
                }
                // True means no exception occurred; it is also returned when bReady is false and
                // nothing was fired.
                bRetour = true ;
            }
            catch (Exception e)
            {
                ProviderLog.ErrorReport("ERR010 - fail to fire wmi event [" + sFields[SprvsUtil.SPRVSCOL_EVENTNAME] + "] : " + e.Message);
            }

            return bRetour;
        }

    }
}
