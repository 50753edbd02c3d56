namespace GallaVio.Core;

/// <summary>
/// One row of the Controls tab: the action and the label shown beside its bind.
/// </summary>
public readonly record struct HotkeyEntry(HotkeyAction Action, string Label);
