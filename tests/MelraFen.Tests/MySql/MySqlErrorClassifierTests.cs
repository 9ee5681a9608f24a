/*
 * Checks that the MySQL classifier maps a listed code such as 1213 to ResourceConflict, and that
 * an unlisted or null code falls back to Unknown.
 */
using MelraFen.Core.Diagnostics;
using MelraFen.Providers.MySql;

namespace MelraFen.Tests.MySql;

public class MySqlErrorClassifierTests
{
    [Fact]
    public void Classifies_listed_numbers_and_leaves_the_rest_unknown()
    {
        IDbErrorClassifier classifier = new MySqlErrorClassifier();
        Assert.Equal(DbFailureKind.ResourceConflict, classifier.Classify(1213)); // deadlock
        Assert.Equal(DbFailureKind.Unknown, classifier.Classify(99999));
        Assert.Equal(DbFailureKind.Unknown, classifier.Classify(null));
    }
}
