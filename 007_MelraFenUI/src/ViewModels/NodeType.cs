/*
 * Kinds of tree node: schemas, groups, categories, objects, their items, and placeholders.
 */
namespace MelraFen.UI.ViewModels;

public enum NodeType
{
    Schema,
    SchemaGroup,
    Category,
    Object,
    SubCategory,
    ColumnItem,
    IndexItem,
    TriggerItem,
    Placeholder
}
