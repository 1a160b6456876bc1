/*
 * Checks that WorldBuildingCatalog.Contains accepts a name with a "(Clone)" suffix or surrounding
 * spaces, rejects a name in different letter case, and gives false for null.
 */
using UnityEngine;
using ValheimInstanceCombiner;
using Xunit;

public class CatalogTests
{
    [Fact]
    public void ContainsMatchesExactNameWithoutCloneSuffix()
    {
        Assert.True(WorldBuildingCatalog.Contains(new GameObject("Ashlands_Altar(Clone)")));
        Assert.True(WorldBuildingCatalog.Contains(new GameObject(" Ashlands_Altar ")));
        Assert.False(WorldBuildingCatalog.Contains(new GameObject("ashlands_altar")));
        Assert.False(WorldBuildingCatalog.Contains(null));
    }
}
