using System.Runtime.CompilerServices;
using System.Text;

namespace valdario
{
    internal static class ModuleInitializer
    {
        /// <summary>Registers the code pages, so that Lib gets its iso-8859-15 encoding on .NET.</summary>
        [ModuleInitializer]
        internal static void registerCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
