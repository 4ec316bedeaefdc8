/*
 * Godot node that passes itself to an assigned callback whenever Godot redraws it.
 */
using System;
using Godot;
using SF2.Host.Battle;

namespace SF2.Host.Battle;

public partial class DrawNode : Node2D
{
    public Action<CanvasItem>? OnDraw { get; set; }

    public override void _Draw()
    {
        // With no callback set, the node draws nothing.
        OnDraw?.Invoke(this);
    }
}
