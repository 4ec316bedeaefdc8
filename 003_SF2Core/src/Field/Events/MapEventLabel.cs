namespace SF2.Core.Field.Events;

/// <summary>
/// A map-event line number — LDB_MapEvents' <c>$B050+n.</c>, which is also the
/// event number SetEvent/TestEvent key on, and, in a map's first-entry setup
/// script, how a never-run event handler names itself.
/// </summary>
public readonly record struct MapEventLabel(int Id);
