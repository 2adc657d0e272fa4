using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("USB.FilterWheel.Controller")]
[assembly: AssemblyDescription("Controls a USB filter wheel over its serial port")]
[assembly: AssemblyCompany("Northfield Optical Instruments")]
[assembly: AssemblyProduct("USB Filter Wheel Controller")]
[assembly: AssemblyTrademark("www.northfield-optical.example")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("USB.FilterWheel.Controller.Tests")]
