/*
 * Entry point that installs an AssemblyResolve handler before starting the WPF application.
 * Dependent DLLs embedded as manifest resources can then be loaded from memory when they cannot be
 * found on disk.
 */
using System;
using System.IO;
using System.Reflection;

namespace DsCamUpdater
{
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            App.Main();
        }

        static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            var path = assemblyName.Name + ".dll";

            if (assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture) == false)
            {
                // A satellite assembly named Foo for culture ja-JP is looked up as ja-JP\Foo.dll;
                // neutral ones are looked up as Foo.dll.
                path = String.Format(@"{0}\{1}", assemblyName.CultureInfo, path);
            }

            using (Stream stream = executingAssembly.GetManifestResourceStream(path))
            {
                // Returning null lets normal resolution fail as usual.
                if (stream == null) return null;

                byte[] assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }
    }
}
