using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Tests.Abstractions;

public class QueryOutcomeTests
{
    [Fact]
    public void Success_carries_value_and_no_failure()
    {
        var outcome = QueryOutcome<int>.Ok(42);

        Assert.True(outcome.IsSuccess);
        Assert.Equal(DbFailureKind.None, outcome.Kind);
        Assert.Equal(42, outcome.Value);
        Assert.False(outcome.TryGetFailure(out _));
        Assert.Throws<InvalidOperationException>(() => outcome.Failure);
        Assert.Throws<ArgumentNullException>(() => QueryOutcome<string>.Ok(null!));
    }

    [Fact]
    public void Default_outcome_reads_as_failure_never_as_success()
    {
        var outcome = default(QueryOutcome<string>);

        Assert.False(outcome.IsSuccess);
        Assert.Equal(DbFailureKind.Unknown, outcome.Kind);
        Assert.True(outcome.TryGetFailure(out var failure));
        Assert.NotNull(failure);
        Assert.False(outcome.TryGetValue(out _));
    }

    [Fact]
    public void Unknown_NotPermitted_and_NotSupported_keep_their_details()
    {
        var unknown = QueryOutcome<string>.Unknown("no table", errorCode: 17, objectName: "HR.EMP");
        Assert.Equal(DbFailureKind.Unknown, unknown.Kind);
        Assert.Equal(17, unknown.Failure.ErrorCode);
        Assert.Equal("HR.EMP", unknown.Failure.ObjectName);

        var denied = QueryOutcome.NotPermitted("HR.EMP", 1031);
        Assert.Equal(DbFailureKind.NotPermitted, denied.Kind);
        Assert.Contains("HR.EMP", denied.Failure.Message);

        var unsupported = QueryOutcome<int>.NotSupported(DbFeature.Packages);
        Assert.Equal(DbFailureKind.NotSupported, unsupported.Kind);
        Assert.Equal(DbFeature.Packages, unsupported.MissingFeature);
        // Dropping the value keeps the failure and the missing feature.
        var discarded = unsupported.Discard();
        Assert.False(discarded.IsSuccess);
        Assert.Equal(DbFeature.Packages, discarded.MissingFeature);
    }

    [Fact]
    public void Failed_refuses_a_failure_of_kind_None()
    {
        Assert.Throws<ArgumentException>(() => QueryOutcome.Failed(new DbFailure(DbFailureKind.None, Message: "x")));
        var failed = QueryOutcome<int>.Failed(new DbFailure(DbFailureKind.Timeout, 1013, "timed out"));
        Assert.Equal(DbFailureKind.Timeout, failed.Kind);
        Assert.Throws<InvalidOperationException>(() => failed.Value);
    }
}
