using System.Linq;
using Evretix.Common;
using Xunit;

public class CultureInfoManagerTests
{
    [Fact]
    public void CultureInfoList_HoldsTheNamedCulturesInOrder()
    {
        // Expects the semicolon-separated input to yield cultures named exactly as given, in input
        // order, including neutral "en".
        Assert.Equal(new[] { "fr-FR", "en", "de" },
            CultureInfoManager.CultureInfoListFromCultureInfoString("fr-FR;en;de").Select(culture => culture.Name));
    }
}
