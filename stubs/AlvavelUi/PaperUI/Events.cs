// Stand-in replacing the maker's Alvavel.PaperUI.Events library (not available): the event records
// handed to OnClick and OnScroll handlers.
using Alvavel.Vector;

namespace Alvavel.PaperUI.Events;

/// <summary>A left-button press on an element (or a child it bubbled up from).</summary>
public readonly record struct ClickEvent(Float2 Position, PaperMouseBtn Button);

/// <summary>A wheel movement over an element; positive <see cref="Delta"/> scrolls up.</summary>
public readonly record struct ScrollEvent(Float2 Position, float Delta);
