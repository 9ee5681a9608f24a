using System;

namespace MelraFen.Core.Services;

/// <summary>Not kaydı.</summary>
public record QueryNote(string Id, string Title, string Content, string Tags, DateTime CreatedAt);
