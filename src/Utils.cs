/*
 * Reads company and trademark text from the executing assembly's attributes through one generic
 * lookup that passes the found attribute to a selector.
 */
using System.Linq;
using System.Reflection;

namespace USB.FilterWheel.Controller
{
    public class Utils
    {
        public static string GetAssemblyAttribute<T>(System.Func<T, string> value) where T : System.Attribute
        {
            var attribute = (T) System.Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof (T));
            return value(attribute);
        }

        public static string GetCompanyName()
        {
            return GetAssemblyAttribute<AssemblyCompanyAttribute>(x => x.Company);
        }

        public static string GetWebSite()
        {
            // The trademark attribute's text is what is returned as the web site.
            return GetAssemblyAttribute<AssemblyTrademarkAttribute>(x => x.Trademark);
        }

        public static string GetShortCompanyName()
        {
            // Keeps the text before the first space, e.g. "Alpha Beta" gives "Alpha"; a name
            // without spaces comes back whole.
            return GetCompanyName().Split(' ').First();
        }
    }
}
