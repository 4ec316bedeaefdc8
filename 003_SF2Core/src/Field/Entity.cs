/*
 * Groups a field entity's settings into immutable records with value equality: collision flags,
 * look options, and an actscript kind paired with a position made of a program kind and a line.
 */
using System.Collections.Immutable;

namespace SF2.Core.Field;

public sealed record EntityCollision(
    bool EntityCollidable,
    bool MapCollidable,
    bool Obstructable);

public sealed record EntityLook(
    int Orientation,
    bool Ghost,
    bool Resize,
    bool DoubleAnimationSpeed,
    bool Immersed,
    bool AutoFacing,
    bool Blinking);

public sealed record EntityActscript(
    EntityActscriptKind Kind,
    ActscriptPosition Position);

public sealed record ActscriptPosition(
    ActscriptProgramKind Program,
    int Line);
