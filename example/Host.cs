// Example host: does WMI's part for MegaWmiProvider, which WMI would load and call.
// Reads one request a line from standard input until it ends:
//   CLASS                lists the instances of a WMI class
//   CLASS=KEY            binds the instance with that key
//   CLASS.TASK [ARG]     calls a task on each instance
// Events that the provider fires meanwhile appear on standard output through stubs/Wmi.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Management.Instrumentation;

namespace melbenex
{
    static class Host
    {
        static void Main()
        {
            // Each line is trimmed before it is handled, and blank lines are skipped, so Answer
            // never sees leading or trailing spaces.
            string sRequest;
            // Console.ReadLine returns null once standard input ends, which ends the loop and the
            // host.
            while ((sRequest = Console.ReadLine()) != null)
            {
                if (sRequest.Trim().Length > 0)
                {
                    Answer(sRequest.Trim());
                }
            }
        }

        static void Answer(string sRequest)
        {
            string sArg = null;
            // Only the first space splits the line: "Disk.Resize 5 GB" gives the request
            // "Disk.Resize" and the argument "5 GB", which is passed on whole.
            int nSpace = sRequest.IndexOf(' ');
            if (nSpace > 0)
            {
                sArg = sRequest.Substring(nSpace + 1);
                sRequest = sRequest.Substring(0, nSpace);
            }
            // The count of 2 splits only at the first '=' or '.', so "Volume=C.x" gives the class
            // "Volume" and the key "C.x".
            string[] sParts = sRequest.Split(new[] { '=', '.' }, 2);
            // The class is looked up by the Name in its ManagementEntity attribute, not by its
            // type name, among all types in the assembly that holds MegaSSPProvider; if two names
            // match, the first type found wins.
            Type tClass = typeof(MegaSSPProvider).Assembly.GetTypes().FirstOrDefault(t =>
            {
                ManagementEntityAttribute entity = t.GetCustomAttribute<ManagementEntityAttribute>();
                return entity != null && entity.Name == sParts[0];
            });
            if (tClass == null)
            {
                Console.WriteLine("unknown class " + sParts[0]);
            }
            else if (sRequest.Contains("="))
            {
                // Binding calls the first public static method marked ManagementBind, with the key
                // string as its only argument; if there is no such method or it returns null, the
                // request is reported as having no instance.
                MethodInfo miBind = Tagged<MethodInfo, ManagementBindAttribute>(tClass.GetMethods(BindingFlags.Public | BindingFlags.Static));
                object instance = miBind == null ? null : miBind.Invoke(null, new object[] { sParts[1] });
                if (instance == null)
                {
                    Console.WriteLine("no instance of " + sParts[0] + " with key " + sParts[1]);
                }
                else
                {
                    Print(sParts[0], instance);
                }
            }
            else if (sRequest.Contains("."))
            {
                // A task is matched by method name, and only among public methods that carry
                // ManagementTask directly on themselves.
                MethodInfo miTask = tClass.GetMethods().FirstOrDefault(m => m.Name == sParts[1] && m.IsDefined(typeof(ManagementTaskAttribute), false));
                if (miTask == null)
                {
                    Console.WriteLine("unknown task " + sRequest);
                    return;
                }
                foreach (object instance in Instances(tClass))
                {
                    // A task gets at most one argument, sArg, which is null when the request had
                    // no space.
                    object[] args = miTask.GetParameters().Length == 0 ? new object[0] : new object[] { sArg };
                    object result = miTask.Invoke(instance, args);
                    // Invoke gives null for a void method, so "(void)" is printed instead of an
                    // empty result.
                    Console.WriteLine(sRequest + " returned " + (miTask.ReturnType == typeof(void) ? "(void)" : result));
                }
            }
            else
            {
                foreach (object instance in Instances(tClass))
                {
                    Print(sParts[0], instance);
                }
            }
        }

        /// the instances of a class: its [ManagementEnumerator], or for a singleton its [ManagementBind] constructor
        static IEnumerable Instances(Type tClass)
        {
            MethodInfo miEnumerator = Tagged<MethodInfo, ManagementEnumeratorAttribute>(tClass.GetMethods(BindingFlags.Public | BindingFlags.Static));
            if (miEnumerator != null)
            {
                // The enumerator is static and takes no parameters; what it returns is used as the
                // class's full list of instances.
                return (IEnumerable)miEnumerator.Invoke(null, null);
            }
            // With no enumerator, the class counts as a singleton: its ManagementBind constructor
            // is called with no arguments, and the result is wrapped in a one-element array.
            return new[] { Tagged<ConstructorInfo, ManagementBindAttribute>(tClass.GetConstructors()).Invoke(null) };
        }

        /// <summary>
        /// Returns the first member that carries TAttribute itself, ignoring inherited attributes,
        /// or null when none does.
        /// </summary>
        static T Tagged<T, TAttribute>(T[] members) where T : MemberInfo
        {
            return members.FirstOrDefault(m => m.IsDefined(typeof(TAttribute), false));
        }

        static void Print(string sClass, object instance)
        {
            Console.WriteLine("instance of " + sClass);
            foreach (PropertyInfo pi in instance.GetType().GetProperties())
            {
                // Only key and probe properties are printed, so every other public property stays
                // hidden from the listing.
                if (pi.IsDefined(typeof(ManagementKeyAttribute), false) || pi.IsDefined(typeof(ManagementProbeAttribute), false))
                {
                    Console.WriteLine("    " + pi.Name + " = " + pi.GetValue(instance, null));
                }
            }
        }
    }
}
