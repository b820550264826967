using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("SphereBrowser")]
[assembly: AssemblyDescription("A 3D file browser")]
[assembly: AssemblyProduct("SphereBrowser")]
[assembly: ComVisible(false)]

[assembly: AssemblyVersion("1.0.0.0")]
// AutoUpdate compares this four-part version with the one on the update server.
[assembly: AssemblyFileVersion("1.0.0.0")]

// the tests drive the controller as the form does (MainFormKeyDown, Win32.SendMessage)
[assembly: InternalsVisibleTo("Tests")]
