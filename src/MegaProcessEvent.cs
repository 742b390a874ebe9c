/*
 * Defines a WMI event class carrying one details string. Publish fires it through
 * System.Management.Instrumentation and writes a failure to the provider log instead of throwing.
 */
using System;

using System.Management.Instrumentation;


namespace melbenex
{
    [InstrumentationClass(InstrumentationType.Event)]
    public class MegaProcessEvent
    {
        public String Details { get; private set; }

        private MegaProcessEvent(String sEventDetails)
        {
            Details = sEventDetails;
        }

        public static void Publish(string sEventDetails)
        {
            try
            {
                Instrumentation.Fire(new MegaProcessEvent(sEventDetails));
            }
            catch (Exception)
            {
                ProviderLog.ErrorReport("Instrumentation fire failed : " + sEventDetails);
            }
        }
    }
}
