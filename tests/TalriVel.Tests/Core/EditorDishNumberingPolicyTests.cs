using TalriVel.Core;

namespace TalriVel.Tests.Core;

// The exclusion lists are process-wide: run with the other tests that set them, apart from the rest.
[Collection("DataTextImportTests")]
public sealed class EditorDishNumberingPolicyTests
{
    [Fact]
    public void ExcludesByExactNameAndByKeyword()
    {
        EditorDishNumberingPolicy.SetExcludedDishNames(EditorDishNumberingPolicy.NormalizeSetting(" 米饭 \n\n米饭\r\n"), "水果");
        try
        {
            Assert.True(EditorDishNumberingPolicy.IsExcluded("米饭"));
            Assert.False(EditorDishNumberingPolicy.IsExcluded("扬州炒饭米饭"));
            Assert.True(EditorDishNumberingPolicy.IsExcluded("时令水果拼盘"));
            Assert.False(EditorDishNumberingPolicy.IsExcluded("红烧肉"));
        }
        finally
        {
            EditorDishNumberingPolicy.SetExcludedDishNames("", "");
        }
    }
}
