using System.Drawing;
using System.Reflection;

namespace Valdavik.Properties
{
    /// <summary>
    /// The pictures embedded from the Resources folder, each under its own name.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap Valdavik_Logo_Vert
        {
            get { return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Valdavik.Properties.Valdavik_Logo_Vert.png")); }
        }
    }
}
