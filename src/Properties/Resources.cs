namespace EvviTor.Properties
{
    using System.Drawing;

    internal class Resources
    {
        // favicon.ico is embedded in the assembly by EvviTor.csproj.
        internal static Icon favicon
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("EvviTor.favicon.ico")); }
        }
    }
}
