/*
 * Progress states of an update check, from Idle through Applying or Failed.
 */
namespace GallaVio.Core;

public enum UpdateStatus
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Applying,
    Failed
}
