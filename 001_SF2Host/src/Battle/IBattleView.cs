/*
 * Defines the contract between the battle screen and whatever drives a battle. The screen reads
 * state, log, prompt, highlights and menu through it, and sends input back through Confirm, Cancel
 * and ChooseMenuItem. Every other member has a default body that returns a neutral value, such as
 * -1, an empty list or false, or else does nothing. An implementation that overrides only the
 * required members therefore gives a screen that can only observe.
 */
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;

namespace SF2.Host.Battle;

/// <summary>
/// What the battle screen reads, and what it may ask.
/// </summary>
public interface IBattleView
{
    BattleState State { get; }
    int Revision { get; }
    IReadOnlyList<string> Log { get; }
    string Prompt { get; }
    IReadOnlyList<CellHighlight> Highlights { get; }
    IReadOnlyList<string> Menu { get; }

    /// <summary>
    /// These three input methods have no default body, so every implementation must supply them.
    /// </summary>
    void Confirm(int x, int y);
    void Cancel();
    void ChooseMenuItem(int index);

    /// <summary>
    /// From here on every member has a default body, so an implementation that skips one reports
    /// the observe stage, no actor (-1), an empty menu and no pending work.
    /// </summary>
    ViewStage Stage => ViewStage.Observe;
    int Actor => -1;
    void SteerFacing(int facing) { }
    bool CanWalk(int x, int y) => false;
    (int X, int Y) ActorStart => default;
    /// <summary>
    /// By default the path is only the target cell, so a caller that draws a route gets a route one
    /// cell long.
    /// </summary>
    IReadOnlyList<(int X, int Y)> PathFromStart(int x, int y) => [(x, y)];
    int MenuStart => 0;
    IReadOnlyList<bool> MenuEnabled => System.Array.Empty<bool>();
    MenuMode MenuMode => MenuMode.None;
    IReadOnlyList<SpellOption> SpellOptions => System.Array.Empty<SpellOption>();
    IReadOnlyList<ItemOption> ItemOptions => System.Array.Empty<ItemOption>();
    void ChooseSpellAtLevel(int index, int level) { }
    /// <summary>Whether anything is carried. When nothing is, the Give box never opens.</summary>
    bool OpenGive() => false;
    void BeginGive(int slot) { }
    IReadOnlyList<ItemOption> TradeOptions => System.Array.Empty<ItemOption>();
    IReadOnlyList<EquipOption> EquipOptions(SF2.Core.Battle.Rules.EquipKind kind)
        => System.Array.Empty<EquipOption>();
    void Equip(SF2.Core.Battle.Rules.EquipKind kind, int? slot) { }
    void Drop(int slot) { }

    string SpellNameAsStored(int spell) => "";
    string ItemNameAsStored(int item) => "";

    int SpellMpCost(int slot, int level) => 0;

    /// <summary>
    /// The default of -1 tells the caller that no land-effect value is known for the cell.
    /// </summary>
    int LandEffectPercent(int x, int y) => -1;

    IReadOnlyList<UnitWalk> DrainWalks() => System.Array.Empty<UnitWalk>();

    IReadOnlyList<SF2.Core.Sound.SoundCommand> DrainSounds() => System.Array.Empty<SF2.Core.Sound.SoundCommand>();

    /// <summary>The machine is mid-walk, mid-advance, mid-reveal, or short of a step: nothing the
    /// player sees should be read as an order.</summary>
    bool Busy => false;

    bool ActorWindowsUp => true;

    int TargetFocus => -1;

    bool ActorBlinking => false;

    bool ActorFacesDown => false;

    IReadOnlyList<int> Dying => System.Array.Empty<int>();

    IReadOnlyCollection<int> PendingDeaths => System.Array.Empty<int>();

    (int X, int Y) PendingDeathCell(int combatant) => (-1, -1);

    int DeathFrame => -1;
    int CursorRadius => 0;
    bool TargetWindowUp => false;

    /// <summary>
    /// By default the setter drops the value and the getter returns null, so a callback assigned to
    /// an implementation that doesn't override this is never kept.
    /// </summary>
    System.Action<int>? HostSound { get => null; set { } }

    System.Action<int>? Bleep { get => null; set { } }

    int AiTurnsShown => 0;

    BattlesceneShow? Scene => null;

    void AdvanceScene() { }

    void SetSceneButtonHeld(bool anyButton, bool actionButton) { }

    int FieldFade => 0;

    int ScenesShown => 0;

    /// <summary>
    /// This is true while a scene object exists or the field fade is nonzero, so overriding Scene
    /// and FieldFade is enough to drive it.
    /// </summary>
    bool SceneTransition => Scene != null || FieldFade != 0;

    bool TakeBattleMusicDue() => false;
    int SceneReturns => 0;

    int ReturnFocus => -1;
    (int X, int Y) ReturnCell => (-1, -1);

    CutscenePlayback? Cutscene => null;

    int CutscenesShown => 0;

    int CutsceneDialogues => 0;

    void Tick(bool settled) { }
}
