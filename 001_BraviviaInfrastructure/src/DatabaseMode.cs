namespace Bravivia.Infrastructure;

/// <summary>
/// Where a company's database lives: a MySQL server on this computer, a remote MySQL server, the
/// online workspace only, a local copy that syncs with the online service, or the main computer's
/// database on the local network.
/// </summary>
public enum DatabaseMode { Local, DirectRemote, Cloud, Hybrid, Lan }
