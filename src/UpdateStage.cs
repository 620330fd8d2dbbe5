/*
 * Enumerates the updater's stages; Idle comes first, so it is the enum's default value.
 */
namespace Ixvidor.Updater;

public enum UpdateStage {
    Idle,
    Checking,
    Preparing,
    SwitchingChannel,
    SavingPreferences,
    Stopping
}
