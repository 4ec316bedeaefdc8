using Godot;
using SF2.Host.Battle;

namespace SF2.Host.Field;

public sealed partial class FieldScriptPlayer : Node2D, ICutsceneStage, IGameFrameTick
{
    /// <summary>The jiggle patterns a cutscene sprite can play.</summary>
    private enum JiggleMode
    {
        /// <summary>
        /// Being zero, Nod is what an unset JiggleMode holds.
        /// </summary>
        Nod,
        /// <summary>
        /// Moves the sprite side to side.
        /// </summary>
        Shake,
        Shiver,
    }
}
