using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Web Transaction Watcher")]
[assembly: AssemblyDescription("Records web transactions in a browser and plays them back.")]
[assembly: AssemblyCompany("ValteMex")]
[assembly: AssemblyProduct("ValteMex Web Transaction Watcher")]
[assembly: AssemblyCopyright("Copyright © ValteMex")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
