using MelraFen.Core.Diagnostics;
using MelraFen.Providers.MySql;

namespace MelraFen.Tests.MySql;

public class MySqlErrorClassifierTests
{
    [Theory]
    [InlineData(1045, DbFailureKind.NotPermitted)]   // access denied (wrong password)
    [InlineData(1044, DbFailureKind.NotPermitted)]
    [InlineData(1142, DbFailureKind.NotPermitted)]
    [InlineData(1146, DbFailureKind.MissingObject)]  // no such table
    [InlineData(1049, DbFailureKind.MissingObject)]  // unknown database
    [InlineData(1305, DbFailureKind.MissingObject)]
    [InlineData(1064, DbFailureKind.Defect)]         // syntax
    [InlineData(1054, DbFailureKind.Defect)]         // unknown column
    [InlineData(1205, DbFailureKind.ResourceConflict)] // lock wait timeout
    [InlineData(1213, DbFailureKind.ResourceConflict)] // deadlock
    [InlineData(1062, DbFailureKind.SqlError)]       // duplicate entry
    [InlineData(1046, DbFailureKind.InvalidRequest)] // no database selected
    [InlineData(3024, DbFailureKind.Timeout)]
    [InlineData(1969, DbFailureKind.Timeout)]
    [InlineData(1317, DbFailureKind.Canceled)]
    [InlineData(2013, DbFailureKind.Disconnected)]
    [InlineData(1040, DbFailureKind.Transient)]
    [InlineData(1235, DbFailureKind.NotSupported)]
    public void Classifies_known_numbers(int number, DbFailureKind expected)
    {
        Assert.Equal(expected, new MySqlErrorClassifier().Classify(number));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(0)]
    [InlineData(99999)]
    public void Anything_else_is_unknown(int? number)
    {
        IDbErrorClassifier classifier = new MySqlErrorClassifier();
        Assert.Equal(DbFailureKind.Unknown, classifier.Classify(number));
    }
}
