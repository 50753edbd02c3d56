/*
 * Immutable copy of updater state, built under AutoUpdater's lock.
 */
using System;

namespace GallaVio.Core;

public readonly record struct UpdateSnapshot(
    UpdateStatus Status,
    string AvailableVersion,
    string Notes,
    float Progress,
    string ErrorMessage,
    bool ShouldQuitForUpdate);
