using MelraFen.Abstractions;

namespace MelraFen.Tests.Abstractions;

public class ContractRulesTests
{
    [Fact]
    public void ObjectName_prints_only_the_parts_it_has()
    {
        Assert.Equal("EMP", new ObjectName("EMP").ToString());
        Assert.Equal("HR.EMP", new ObjectName("HR", "EMP").ToString());
        Assert.Equal("DB.HR.EMP", new ObjectName("DB", "HR", "EMP").ToString());
        Assert.False(new ObjectName(" ", "EMP").HasSchema);
        Assert.Equal(new ObjectName("HR", "EMP"), new ObjectName(null, "HR", "EMP"));
    }

    [Fact]
    public void ForeignKeyInfo_tells_self_reference_cross_schema_and_composite()
    {
        var pair = new ForeignKeyColumnPair("MGR_ID", "ID", 1);
        var self = new ForeignKeyInfo("FK_MGR", new ObjectName("HR", "EMP"), new ObjectName("HR", "EMP"),
            [pair], default, default, default);
        Assert.True(self.IsSelfReference);
        Assert.False(self.IsCrossSchema);
        Assert.False(self.IsComposite);

        var cross = self with { ToTable = new ObjectName("SALES", "EMP"), Columns = [pair, pair with { Position = 2 }] };
        Assert.False(cross.IsSelfReference);
        Assert.True(cross.IsCrossSchema);
        Assert.True(cross.IsComposite);
        Assert.Null((self with { ToTable = new ObjectName("EMP") }).IsCrossSchema);
    }

    [Fact]
    public void DbFeature_flags_stay_distinct_when_combined()
    {
        var all = Enum.GetValues<DbFeature>().Where(f => f != DbFeature.None).ToList();
        long combined = 0;
        foreach (var f in all)
        {
            Assert.Equal(0, combined & (long)f);
            combined |= (long)f;
        }
    }
}
