/*
 * Builds and caches map-sprite frame textures for the entity nodes, and lists present entities as
 * text lines. Each combination of sprite, pose, frame, orientation and effects is built once, then
 * reused.
 */
using System.Collections.Generic;
using Godot;
using SF2.Core.Data.Graphics;
using SF2.Core.Field;

namespace SF2.Host.Field;

/// <summary>Frame texture caching and entity listing for the field view.</summary>
public sealed partial class MapView
{
    /// <summary>
    /// A cached map-sprite frame: the facing's pose, the immersed and ghost effects, then the orientation.
    /// </summary>
    private Texture2D FrameTexture(int sprite, int variant, int frame, int orientation, bool immersed, bool ghost)
    {
        if (_frames.TryGetValue((sprite, variant, frame, orientation, immersed, ghost), out var cached)) return cached;
        var member = _content.GetMapSprite(sprite);
        // Variant 0 is up, 1 side, anything else down.
        var pose = variant switch {
            0 => member.Up, 1 => member.Side, _ => member.Down };
        if (immersed) pose = MapSpriteEffects.Apply(pose, MapSpriteEffects.Immersed);
        if (ghost) pose = MapSpriteEffects.Apply(pose, MapSpriteEffects.Ghost);
        // Effects apply before orientation; orientations 0 and 2 leave the pose unchanged here.
        pose = orientation switch {
            OrientationLeft => MapSpriteEffects.Apply(pose, MapSpriteEffects.OrientLeft) ,
            OrientationRight => MapSpriteEffects.Apply(pose, MapSpriteEffects.OrientRight) ,
            _ => pose
        };
        // Frame 0 takes the pose's first frame, any other its second.
        var texture = Art.SpriteFrame(frame == 0 ? pose.Frame1 : pose.Frame2);
        _frames[(sprite, variant, frame, orientation, immersed, ghost)] = texture;
        return texture;
    }

    public IEnumerable<string> EntityLines()
    {
        SpecialsSkipped = 0;
        for (var slot = 0; slot < EntitySlots; slot++)
        {
            var e = _field.Entities[slot];
            if (!e.Present) continue;
            // Positions are the cell times 384 camera units.
            yield return $"  entity {slot}: cell ({e.X},{e.Y}) pos ({e.X * 384},{e.Y * 384}) " +
                         $"facing {e.Facing} sprite {e.Sprite} layer {e.Layer} " +
                         $"flags {CollisionByte(e.Collision):X2}/{EntityLookByte(e.Look):X2} counter {_counters[slot]}";
        }
    }

    /// <summary>
    /// Uses the top three bits: entity- and map-collidable give 0x60.
    /// </summary>
    private static int CollisionByte(EntityCollision collision)
        => (collision.EntityCollidable ? 0x20 : 0) | (collision.MapCollidable ? 0x40 : 0) | (collision.Obstructable ? 0x80 : 0);

    /// <summary>
    /// Orientation stays in the low bits: orientation 3 with blinking prints as 83.
    /// </summary>
    private static int EntityLookByte(EntityLook look)
        => look.Orientation | (look.Ghost ? 4 : 0) | (look.Resize ? 8 : 0) | (look.DoubleAnimationSpeed ? 16 : 0)
           | (look.Immersed ? 32 : 0) | (look.AutoFacing ? 64 : 0) | (look.Blinking ? 128 : 0);
}
