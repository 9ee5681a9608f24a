/*
 * Classifies a query result as selected rows, non-query, or error.
 */
namespace MelraFen.Core.Models
{
    public enum QueryResultType { Select, NonQuery, Error }
}
