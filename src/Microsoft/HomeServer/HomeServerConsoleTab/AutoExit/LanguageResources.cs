/*
 * Looks up localized strings in the assembly's embedded resource table. When no translation
 * exists, or the resource table cannot be found, it falls back to the default the caller supplies.
 */
using System.Text;
using System.Reflection;
using System.Resources;
using System.Diagnostics;
using System.Threading;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    public static class LanguageResources
    {
        static ResourceManager rm = new ResourceManager("Microsoft.HomeServer.HomeServerConsoleTab.AutoExit.Properties.Resources", Assembly.GetExecutingAssembly());
        
        public static string GetString(string id, string defaultString)
        {
            try
            {
                // The key is the id, an underscore and the current thread's two-letter language
                // code, so id "Title" under a German culture looks up "Title_de"; no key without a
                // language suffix is tried.
                string retVal = rm.GetString( string.Format("{0}_{1}", id, Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName ));
                if (retVal == null || retVal.Length == 0)
                {
                    //Not found, return defaultValue(=English)
                    return defaultString;
                }
                else
                {
                    return retVal;
                }
            }
            catch (MissingManifestResourceException)
            {
                // Writes the names of all embedded resources to the trace listeners before falling
                // back to the default.
                PrintResources();
                return defaultString;
            }
        }

        public static void PrintResources()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string name in asm.GetManifestResourceNames())
            {
                Trace.WriteLine(name);
            }
        }
    }    
}
