namespace SF2.Core.Data.Graphics;

/// <summary>
/// The poofing cloud left behind by a spell that cancels a target's action.
/// </summary>
/// <remarks>
/// The piece position depends only on whether the stage is mirrored.
/// </remarks>
public static class DodgeDust
{
    /// <summary>Tileset 10.</summary>
    public const int Tileset = 10;

    /// <summary>The animation counter layout has fifteen records.</summary>
    public const int Frames = 15;

    /// <summary>
    /// Both DustY and Construct read piece 0 of this table normally and piece 1 when mirrored. They
    /// must keep the same index rule so the position and the constructed piece agree.
    /// </summary>
    private const string Graphics = "dodge.graphics";

    /// <summary>First-frame vertical position for the current direction.</summary>
    public static int DustY(SpellStage stage) =>
        stage.Tables.Piece(Graphics, stage.Mirrored ? 1 : 0).Y;

    /// <summary>
    /// Hand-construct the preloaded dust with its status value 38.
    /// </summary>
    public static void Construct(SpellStage stage) =>
        stage.Construct(stage.Tables.Piece(Graphics, stage.Mirrored ? 1 : 0), 38);
}
