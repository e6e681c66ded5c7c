using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace BreakingPoint
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // On assembly load failures, call this function.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                //This handler is called only when the common language runtime tries to bind to the assembly and fails.

                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                string path = args.Name.Substring(0, args.Name.IndexOf(',')) + ".dll";

                // Suffix matching lets a resource stored under a namespace prefix, such as
                // "BreakingPoint.Foo.dll", satisfy a request for "Foo.dll".
                var resources = thisAssembly.GetManifestResourceNames().Where(s => s.EndsWith(path));
                if (resources.Count() > 0)
                {
                    // If several resources share the suffix, the first listed one wins.
                    string resourceName = resources.First();

                    //Extract the resource from the assembly.
                    using (Stream stream = thisAssembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream == null) return null;

                        var block = new byte[stream.Length];

                        //Read the given assembly resource into a Byte Array.
                        stream.Read(block, 0, block.Length);

                        //Load the Assembly from the Byte Array.
                        return Assembly.Load(block);
                    }
                }
                else
                {
                    // Returning null lets the runtime report its normal load failure.
                    return null;
                }

            };
        }


    }
}
