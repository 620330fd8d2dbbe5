namespace Ixvidor.Updater;

/// <summary>
/// One page of release history; NextOffset is null after the last page.
/// </summary>
public sealed record UpdateHistoryPage(IReadOnlyList<UpdateHistoryItem> Items, int? NextOffset);

public sealed record UpdateHistoryItem(string Version, DateTimeOffset? ReleaseDate, string Notes);
