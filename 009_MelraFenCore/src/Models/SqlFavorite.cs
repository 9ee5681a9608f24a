/*
 * Stores one saved SQL snippet; a new instance gets a fresh Guid, the local creation time and a
 * default tag.
 */
namespace MelraFen.Core.Models;

public class SqlFavorite
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Tag { get; set; } = "기본";
    public string Sql { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
