namespace Melraren.Services;

/// <summary>Outcome of one slide sync: whether it worked, whether the deck changed, and a status message.</summary>
public record SyncResult(bool Ok, bool Changed, string Message);
