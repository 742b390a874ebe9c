/*
 * Exposes a singleton WMI class, MEGA_SSP2, whose Name is always "SSP". Its two tasks return fixed
 * strings, which lets callers check that the provider answers method calls.
 */
namespace melbenex
{
    using System.ComponentModel;
    using System.Management.Instrumentation;
    using System.Runtime.CompilerServices;

    [ManagementEntity(Name = "MEGA_SSP2", Singleton = true), ManagementQualifier("Description", Value = "Mega Site Service Provider Wmi Interface.")]
    public class MegaSSPWmi
    {

        [ManagementProbe]
        public string Name { get; set; }

        /// <summary>
        /// ManagementBind makes this parameterless constructor the one WMI uses to obtain the
        /// singleton instance.
        /// </summary>
        [ManagementBind]
        public MegaSSPWmi()
        {
            Name = "SSP";

        }

        [ManagementTask]
        public string test()
        {
            return "test-ok";
        }
        

        [ManagementTask]
        public string test2(string sParam)
        {
            return "test2-ok";
        }

 
    }
}
