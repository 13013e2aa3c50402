/*
 * Two Json.NET naming strategies that change only the case of a property name's first character.
 */
using Newtonsoft.Json.Serialization;
using System;

namespace ZALRIRO.System.Hostd.Util
{
    public class LowercaseNamingStrategy : NamingStrategy
    {
        protected override string ResolvePropertyName(string name)
        {
            // A null or empty name is returned unchanged, because name[0] needs at least one
            // character.
            if (string.IsNullOrEmpty(name)) return name;

            // For example "OrderNo" becomes "orderNo", and UppercaseNamingStrategy turns "orderNo"
            // back into "OrderNo".
            return char.ToLower(name[0]) + name.Substring(1);
        }
    }

    public class UppercaseNamingStrategy : NamingStrategy
    {
        protected override string ResolvePropertyName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;

            return char.ToUpper(name[0]) + name.Substring(1);
        }
    }
}
