using System;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data.Graphics;
using SF2.Core.Text;
using SF2.Core.Data;

namespace SF2.Host.Battle;

/// <summary>
/// What playing battlescene beats needs: the animations, the fade table, the text, the graphics for a choice,
/// the name lookups, and optional spell and invocation data.
/// </summary>
public sealed record SceneMotion(
    BattlesceneAnimations Animations,
    FadeTable Fade,
    TextData Text,
    Func<BattlesceneChoice, BattlesceneGraphics> Graphics,
    Func<Combatant, string> NameOf,
    Func<int, string> SpellName,
    Func<int, string> ItemName,
    Func<int, string> ClassName,
    Func<int, SpellTileset>? SpellTilesets = null,
    SpellTables? SpellTables = null,
    Func<int, bool>? BackgroundSwitchesEnemy = null,
    Func<int, InvocationSprite>? Invocations = null,
    InvocationLayout? InvocationLayout = null,
    InvocationLayout? InvocationMirrorLayout = null);
