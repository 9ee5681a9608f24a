/*
 * Result of closing a session: it was closed, or none existed.
 */
namespace MelraFen.Core.Connection;

public enum CloseOutcome { Closed, NotFound }
