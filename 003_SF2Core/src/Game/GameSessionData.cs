using SF2.Core.Battle.Loop;
using SF2.Core.Field;
using SF2.Core.Script;

namespace SF2.Core.Game;

/// <summary>The data a <see cref="GameSession"/> needs beyond the state:
/// the space tables its two machines run on, one per side's interface.</summary>
/// <param name="Battle">the battle's tables: actions, staging, the text
/// arena.</param>
/// <param name="Field">the field's tables: the room, the items, the
/// frame runner, the spell rows.</param>
/// <param name="Scripts">the opening script's roster data (story battles
/// only); a battle without it plays no opening script.</param>
/// <param name="BattleOptions">the invocation options EVERY battle this
/// session starts carries — the field invokes these differently per
/// battle type (mapload.asm:189, ∴committed-battle-invocation-options,
/// banked until probed): the status effect degrade and the egress
/// effect routing must reach the fights the field starts, so the
/// session face OWNS them. Null =
/// <see cref="BattleSessionOptions"/> defaults.</param>
/// <param name="Actors">the reader that builds a map's persistent entity
/// memory from its declared entity table; null = the session tracks no
/// actors.</param>
public sealed record GameSessionData(
    BattleSessionData Battle,
    FieldData Field,
    BattleScriptsData? Scripts = null,
    BattleSessionOptions? BattleOptions = null,
    Func<GameState, MapEntitiesDeclared, FieldActors>? Actors = null);
