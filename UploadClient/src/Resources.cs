using System.IO;
using System.Reflection;

namespace Valdavik.Properties
{
  /// <summary>
  /// The files embedded from the Resources folder, each under its own name.
  /// </summary>
  internal static class Resources
  {
    static byte[] Read(string name)
    {
      using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Valdavik.Properties." + name))
      using (var bytes = new MemoryStream())
      {
        stream.CopyTo(bytes);
        return bytes.ToArray();
      }
    }

    internal static byte[] yRtpfxD1 { get { return Read("yRtpfxD1"); } }

    internal static byte[] CreateUser_yRtpfxD1 { get { return Read("CreateUser_yRtpfxD1"); } }
  }
}
