namespace Ixvidor.Updater.Internal;

/// <summary>
/// Downloaded and verified update material; ApplyAsync hands it to the installer.
/// </summary>
internal interface IPreparedUpdate : IAsyncDisposable
{
    bool CanRestart { get; }

    ValueTask ApplyAsync(bool restart);
}
