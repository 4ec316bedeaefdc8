using SF2.Core.Data;
using SF2.Core.Script;

namespace SF2.Core.Field;

/// <remarks>
/// The per-map actor setup the field step reads: the actscript library, the flag gate, the map cells and
/// the optional hooks the placement runs with.
/// </remarks>
/// <param name="ReleaseStandOffs">
/// While the effect runs, the actors' busy holds are released so the suspended observers never block the
/// scene.
/// </param>
/// <param name="EntityLibrary">
/// The entity record table's library; <c>null</c> leaves the library at <see cref="ActscriptLibrary"/>'s
/// default.
/// </param>
/// <param name="AllyMapSprite">
/// The ally sprite lookup, so <c>setcharanim</c> rewrites an ally's body id from its character number.
/// </param>
public sealed record FieldActorsSetup(
    ActscriptLibrary Library,
    Func<int, bool> IsFlagSet,
    Func<int, Data.Graphics.MapCellInfo> MapCell,
    int Map,
    // The raised layer when the current viewports are not drawn.
    Func<(int Layer, int StructStart)>? RaisedLayerStart = null,
    IReadOnlyDictionary<int, ActorStart>? DeclaredStarts = null,
    IReadOnlyList<ActscriptLibrary>? OtherLibraries = null,
    // MapLayer3_Actscripts.s's callacs readentity actscripts: a bare script name runs its own library.
    Func<IReadOnlyList<byte>, ActPointer?>? InlineActscript = null,
    Action<int>? SoundCommand = null,
    // The presentation rng, shared with the battle state, so a setup script's rnd draw feeds the same
    // generator.
    PresentationRandom? Random = null,
    bool ReleaseStandOffs = false,
    ActscriptLibrary? EntityLibrary = null,
    Func<int, int>? AllyMapSprite = null);
