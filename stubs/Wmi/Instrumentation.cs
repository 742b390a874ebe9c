// Stand-in for WMI: the WMI.NET provider API that MegaWmiProvider uses (attributes, event firing, installers).
// WMI is not on this machine and Mono does not implement this API; this declares only what the provider calls.
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using System.Text;

namespace System.Management.Instrumentation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ManagementEntityAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Singleton { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ManagementKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ManagementProbeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ManagementTaskAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ManagementBindAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ManagementEnumeratorAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ManagementNameAttribute : Attribute
    {
        public ManagementNameAttribute(string sName)
        {
            Name = sName;
        }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ManagementQualifierAttribute : Attribute
    {
        public ManagementQualifierAttribute(string sName)
        {
            Name = sName;
        }
        public string Name { get; private set; }
        public object Value { get; set; }
    }

    public enum InstrumentationType
    {
        /// <summary>
        /// System.Management.Instrumentation also defines Instance and Abstract here; this stub has
        /// Event only.
        /// </summary>
        Event
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InstrumentationClassAttribute : Attribute
    {
        public InstrumentationClassAttribute(InstrumentationType instrumentationType)
        {
            InstrumentationType = instrumentationType;
        }
        public InstrumentationType InstrumentationType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class IgnoreMemberAttribute : Attribute
    {
    }

    public enum ManagementHostingModel
    {
        /// <summary>
        /// The real enum also offers Decoupled, NetworkService and LocalService; this stub has only
        /// LocalSystem.
        /// </summary>
        LocalSystem
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class WmiConfigurationAttribute : Attribute
    {
        public WmiConfigurationAttribute(string sScope)
        {
            Scope = sScope;
        }
        public string Scope { get; private set; }
        public ManagementHostingModel HostingModel { get; set; }
    }

    public static class Instrumentation
    {
        /// delivers the event as a WMI event consumer sees it: class name, then Name=Value of each property
        public static void Fire(object eventData)
        {
            // Unlike the library's Instrumentation.Fire, which publishes the event to WMI, this
            // stub only writes one console line. A null eventData throws here at GetType.
            StringBuilder sbLine = new StringBuilder(eventData.GetType().Name);
            foreach (PropertyInfo pi in eventData.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                sbLine.Append(' ').Append(pi.Name).Append('=').Append(pi.GetValue(eventData, null));
            }
            Console.WriteLine(sbLine.ToString());
        }
    }

    /// an installer that registers or removes the WMI classes (or event classes) of its own assembly
    public abstract class ManagementInstallerBase : Installer
    {
        private readonly bool m_bEvents;
        private bool m_bUninstalling = false;

        protected ManagementInstallerBase(bool bEvents)
        {
            m_bEvents = bEvents;
        }

        // Mono's installutil /u calls OnBeforeUninstall, then Install, then OnAfterUninstall
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            m_bUninstalling = true;
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
            m_bUninstalling = false;
        }

        public override void Install(IDictionary stateSaver)
        {
            if (m_bUninstalling)
            {
                Uninstall(stateSaver);
                return;
            }
            base.Install(stateSaver);
            // The library's installers register the schema with WMI; this stub only logs the class
            // names.
            LogClasses("registered");
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            LogClasses("removed");
        }

        private void LogClasses(string sDone)
        {
            Assembly asm = GetType().Assembly;
            WmiConfigurationAttribute config = (WmiConfigurationAttribute)Attribute.GetCustomAttribute(asm, typeof(WmiConfigurationAttribute));
            foreach (Type t in asm.GetTypes())
            {
                ManagementEntityAttribute entity = (ManagementEntityAttribute)Attribute.GetCustomAttribute(t, typeof(ManagementEntityAttribute));
                string sLine = null;
                if (m_bEvents && t.IsDefined(typeof(InstrumentationClassAttribute), false))
                {
                    sLine = "WMI event class " + t.Name + " " + sDone;
                }
                else if (!m_bEvents && entity != null && config != null)
                {
                    sLine = "WMI class " + config.Scope + ":" + entity.Name + " " + sDone;
                }
                if (sLine != null)
                {
                    // Mono's installutil gives no Context: the console stands for its log
                    if (Context != null) Context.LogMessage(sLine); else Console.WriteLine(sLine);
                }
            }
        }
    }

    /// registers the [ManagementEntity] classes of the installer's assembly
    public class DefaultManagementInstaller : ManagementInstallerBase
    {
        public DefaultManagementInstaller() : base(false)
        {
        }
    }

    /// registers the [InstrumentationClass] event classes of the installer's assembly
    public class DefaultManagementProjectInstaller : ManagementInstallerBase
    {
        public DefaultManagementProjectInstaller() : base(true)
        {
        }
    }
}
