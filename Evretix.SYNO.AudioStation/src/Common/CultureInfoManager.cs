using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evretix.Common
{
    public static class CultureInfoManager
    {
        /// <summary>
        /// The cultures named in a setting such as "en;fr", in order.
        /// </summary>
        public static IList<CultureInfo> CultureInfoListFromCultureInfoString(string cultureInfoString)
        {
            return cultureInfoString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => new CultureInfo(name.Trim())).ToList();
        }
    }
}
