using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

/// <summary>表报表规格。每个章节以 <see cref="SpecSection{T}"/> 承载。</summary>
/// <param name="Name">表完整名。</param>
/// <param name="TableComment">表注释。</param>
/// <param name="Columns">列集合。</param>
/// <param name="Indexes">索引集合。</param>
/// <param name="OutgoingForeignKeys">本表引用其他表的外键。</param>
/// <param name="IncomingForeignKeys">其他表引用本表的外键。</param>
/// <param name="PrimaryKeyColumns">主键列。</param>
/// <param name="Triggers">触发器集合。</param>
/// <param name="UniqueAndCheckConstraints">唯一约束与 Check 约束。</param>
/// <param name="Partitions">分区信息。</param>
/// <param name="Storage">存储信息。</param>
/// <param name="Statistics">统计信息。</param>
/// <param name="Ddl">建表 DDL。</param>
public sealed record TableSpec(
    ObjectName Name,
    SpecSection<string> TableComment,
    SpecSection<ColumnSpec> Columns,
    SpecSection<IndexSpec> Indexes,
    SpecSection<ForeignKeyInfo> OutgoingForeignKeys,
    SpecSection<ForeignKeyInfo> IncomingForeignKeys,
    SpecSection<string> PrimaryKeyColumns,
    SpecSection<TriggerSpec> Triggers,
    SpecSection<ConstraintSpec> UniqueAndCheckConstraints,
    SpecSection<PartitionSpec> Partitions,
    SpecSection<StorageSpec> Storage,
    SpecSection<StatisticsSpec> Statistics,
    SpecSection<string> Ddl)
    : SpecEntry(Name, DbObjectType.Table);
