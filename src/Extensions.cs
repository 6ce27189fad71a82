using System.Collections.Generic;
using System.Dynamic;

namespace elkcollect.Helper
{
    public static class Extensions
    {
        /// <summary>
        /// True when the object that the appliance answered has a member of that name.
        /// </summary>
        public static bool HasAttr(ExpandoObject obj, string name)
        {
            return ((IDictionary<string, object>)obj).ContainsKey(name);
        }
    }
}
