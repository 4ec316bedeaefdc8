/*
 * Turns the decoded script model back into big-endian ROM bytes, both command segments and entity
 * lists. The constructor lays out every segment from its base address, sizing each command through
 * the static Size path, and maps each label to an absolute address before any Encode call. Encode
 * then sends each command through the shared static Write switch. Jumps resolve through that label
 * table, and list, actscript and unknown-native references resolve through the decode. Size runs
 * the same switch without an encoder, so references become zero placeholders of the same width and
 * the sizes agree with the real output.
 */
using System;
using System.Collections.Generic;
using SF2.Core.Script;

namespace SF2.Import.Script;

/// <summary>Serializer from the typed model to ROM bytes, the inverse of the decoder.</summary>
/// <remarks>
/// Every command reference is emitted as an absolute ROM address, so the image is only loadable
/// where it originally lived. Jumps, script lists and native routines are resolved against a
/// <see cref="DecodedScripts"/>; a native routine is emitted from its recognised
/// <see cref="NativeRoutine"/> identity alone, so a model that no longer contains the decoded
/// instance is unaffected.
/// </remarks>
public sealed class ScriptEncoder
{
    /// <summary>
    /// Model whose segments the constructor lays out.
    /// </summary>
    readonly ScriptSet _set;
    /// <summary>
    /// Base address of each segment, keyed by segment Id; only the constructor reads it.
    /// </summary>
    readonly IReadOnlyDictionary<int, uint> _segmentBases;
    /// <summary>
    /// Base address of each entity list, keyed by the list label's Id; ListAddress reads it.
    /// </summary>
    readonly IReadOnlyDictionary<int, uint> _listBases;
    /// <summary>
    /// Decode kept for its address tables of actscripts, walk paths and unknown native routines,
    /// looked up by Id at write time.
    /// </summary>
    readonly DecodedScripts _decoded;
    /// <summary>
    /// Filled once in the constructor. Every command is at least two bytes, so labels on different
    /// lines of one segment get different addresses. For example, with base 0x1000, a Wait (2
    /// bytes) labelled A, a Jump (6 bytes) labelled B, then End labelled C give A=0x1000, B=0x1002
    /// and C=0x1008.
    /// </summary>
    readonly Dictionary<ScriptLabel, uint> _labelAddresses = new();

    /// <summary>Encoder from a decode, with the same model and base addresses it produced.</summary>
    public ScriptEncoder(DecodedScripts decoded)
    {
        _decoded = decoded;
        _set = decoded.Set;
        _segmentBases = decoded.SegmentBases;
        _listBases = decoded.EntityListBases;
        foreach (var segment in _set.Segments)
        {
            // A segment with no base entry makes the dictionary indexer throw
            // KeyNotFoundException, so construction fails before any bytes are produced.
            var address = _segmentBases[segment.Id];
            foreach (var line in segment.Lines)
            {
                // Labels are recorded before the address advances, so each label names the first
                // byte of its own line's command.
                foreach (var label in line.Labels)
                    _labelAddresses[label] = address;
                // Sizes never depend on label addresses, because sizing writes zero placeholders
                // of full width. That lets forward jumps be laid out in this single pass.
                address += (uint)Size(line.Command);
            }
        }
    }

    /// <summary>ROM address a label is reached at.</summary>
    public uint AddressOf(ScriptLabel label) => _labelAddresses[label];

    /// <summary>Segment of command bytes.</summary>
    public byte[] Encode(ScriptSegment segment)
    {
        // Writes the commands in model order with nothing appended. A terminating End must
        // therefore be in the model. The output length is the sum of the commands' sizes, matching
        // the addresses the constructor assigned.
        var w = new Writer();
        foreach (var line in segment.Lines)
            Write(w, line.Command);
        return w.ToArray();
    }

    /// <summary>Entity list, opener included.</summary>
    public byte[] Encode(EntityList list)
    {
        // The layout is an optional opener, then one record per entity, then a 16-bit terminator.
        var w = new Writer();
        // The opener is three 16-bit words and is written only when the list has a main entry.
        if (list.Main is { } main)
        {
            w.U16(main.X);
            w.U16(main.Y);
            w.U16(main.Facing);
        }
        // Each record starts with four single-byte fields, followed by a four-byte behavior, so
        // every record is eight bytes long.
        foreach (var entity in list.Entities)
        {
            w.U8(entity.X);
            w.U8(entity.Y);
            w.U8(entity.Facing);
            w.U8(entity.Mapsprite);
            switch (entity.Behavior)
            {
                case RunsActscript runs:
                    // The behavior is the actscript's absolute address, looked up by Id; an Id the
                    // decode lacks throws.
                    w.U32(_decoded.ActscriptAddresses[runs.Actscript.Id]);
                    break;
                case RandomWalk wander:
                    // A leading 0xFF byte, then origin and range, keep this behavior at four bytes
                    // like the address forms.
                    w.U8(0xFF);
                    w.U8(wander.OriginX);
                    w.U8(wander.OriginY);
                    w.U8(wander.Range);
                    break;
                case WalksPath path:
                    // The tag goes in the top byte and the path address in the low three bytes.
                    // Tag 2 with path address 0x012345 gives 0x02012345.
                    w.U32((uint)path.Tag << 24 | _decoded.WalkPathAddresses[path.Path.Id]);
                    break;
                default:
                    // An unrecognised behavior throws rather than leaving a half-written record.
                    throw new NotSupportedException($"entity behavior {entity.Behavior}");
            }
        }
        // 0xFFFF ends the list after the last record; an empty list with no opener is just these
        // two bytes.
        w.U16(0xFFFF);
        return w.ToArray();
    }

    /// <summary>Size of a command, by encoding it.</summary>
    /// <remarks>Nothing else in the format states sizes, so every size query encodes; the
    /// encoder is the single authority over it.</remarks>
    public static int Size(ScriptCommand command)
    {
        // A sizing writer tells the instance Write path not to hand on an encoder.
        var w = new Writer(sizing: true);
        // With no encoder, every reference writes 0 at the same width as a real address, so the
        // length equals the encoded length.
        Write(w, command, labels: null!);
        return w.Length;
    }

    /// <summary>
    /// Passes this encoder as the reference resolver unless the writer is only sizing.
    /// </summary>
    void Write(Writer w, ScriptCommand command) => Write(w, command, w.Sizing ? null! : this);

    static void Write(Writer w, ScriptCommand command, ScriptEncoder labels)
    {
        // Each case writes a 16-bit command word and then its operands. The first case whose type
        // matches wins, so a case for a derived type must stay above its base type's case.
        switch (command)
        {
            case End:
                w.U16(0xFFFF);
                break;
            case Wait wait:
                // The top bit marks a wait and the frame count fills the rest: 30 frames give
                // 0x801E.
                w.U16(0x8000 | wait.Frames);
                break;
            case NoOp nop:
                // The slot value itself is the whole command word, with no operands.
                w.U16(nop.Slot);
                break;
            case Jump jump:
                w.U16(0x000B);
                // Target looks up the label's absolute address, or writes 0 while sizing; every
                // jump form carries a four-byte address.
                w.U32(Target(jump.To));
                break;
            case JumpIfFlagSet jumpSet:
                w.U16(0x000C);
                w.U16(jumpSet.Flag);
                w.U32(Target(jumpSet.To));
                break;
            case JumpIfFlagClear jumpClear:
                w.U16(0x000D);
                w.U16(jumpClear.Flag);
                w.U32(Target(jumpClear.To));
                break;
            case JumpIfInDefeatedList inList:
                w.U16(0x000E);
                w.U16(inList.Character);
                w.U32(Target(inList.To));
                break;
            case JumpIfCharacterDead dead:
                w.U16(0x000F);
                w.U16(dead.Character);
                w.U32(Target(dead.To));
                break;
            case CallNative native:
                w.U16(0x000A);
                // A recognised routine's address comes from the routine identity alone, not from
                // the decode, so it is written even while sizing.
                w.U32(NativeRoutines.AddressOf(native.Routine));
                break;
            case CallUnknownNative unknown:
                w.U16(0x000A);
                // Unknown routines need the decode's table, looked up by Id, and fall back to 0
                // while sizing.
                w.U32(labels == null ? 0u : labels._decoded.UnknownNativeAddresses[unknown.Routine.Id]);
                break;
            case SingleTextbox single:
                w.U16(0x0000);
                w.U8(single.Portrait);
                w.U8(single.Speaker);
                break;
            case SingleTextboxWithNames singleNames:
                w.U16(0x0001);
                w.U8(singleNames.Portrait);
                w.U8(singleNames.Speaker);
                w.U16(singleNames.Name1);
                w.U16(singleNames.Name2);
                break;
            case Textbox textbox:
                w.U16(0x0002);
                w.U8(textbox.Portrait);
                w.U8(textbox.Speaker);
                break;
            case TextboxWithNames textboxNames:
                w.U16(0x0003);
                w.U8(textboxNames.Portrait);
                w.U8(textboxNames.Speaker);
                w.U16(textboxNames.Name1);
                w.U16(textboxNames.Name2);
                break;
            case SetTextIndex setText:
                w.U16(0x0004);
                w.U16(setText.Line);
                break;
            case PlaySound sound:
                w.U16(0x0005);
                w.U16(sound.Sound);
                break;
            case Warp warp:
                w.U16(0x0007);
                w.U8(warp.Map);
                w.U8(warp.X);
                w.U8(warp.Y);
                w.U8(warp.Facing);
                break;
            case JoinForce join:
                w.U16(0x0008);
                // Sad join is the top bit of the ally word: ally 5 with SadJoin gives 0x8005.
                w.U16(join.Ally | (join.SadJoin ? 0x8000 : 0));
                break;
            case HideTextAndPortrait:
                w.U16(0x0009);
                break;
            case SetFlag set:
                w.U16(0x0010);
                w.U16(set.Flag);
                // The boolean becomes a full word, 0xFFFF for true and 0x0000 for false.
                w.U16(set.Value ? 0xFFFF : 0x0000);
                break;
            case PromptYesNo:
                w.U16(0x0011);
                break;
            case ContextMenu menu:
                w.U16(0x0012);
                w.U16(menu.Menu);
                break;
            case SetStoryFlag story:
                w.U16(0x0013);
                w.U16(story.Battle);
                break;
            case SetEntityActscriptInline setBody:
                w.U16(0x0014);
                w.U8(setBody.Entity);
                // Here the wait flag is a single byte, 0xFF or 0x00.
                w.U8(setBody.WaitUntilIdle ? 0xFF : 0x00);
                // The inline actscript bytes are copied raw with no length prefix, so this
                // command's size grows with their count.
                foreach (var op in setBody.ActscriptBytes)
                    w.U8(op);
                break;
            case SetEntityActscript setShared:
                w.U16(0x0015);
                w.U8(setShared.Entity);
                w.U8(setShared.WaitUntilIdle ? 0xFF : 0x00);
                // The shared actscript is referenced by absolute address from the decode, or 0
                // while sizing.
                w.U32(labels == null ? 0u : labels._decoded.ActscriptAddresses[setShared.Actscript.Id]);
                break;
            case WaitUntilEntityIdle waitIdle:
                w.U16(0x0016);
                w.U16(waitIdle.Entity);
                break;
            case SetPositionWithFlash flash:
                w.U16(0x0017);
                w.U8(flash.Entity);
                w.U8(flash.X);
                w.U8(flash.Y);
                w.U8(flash.Facing);
                break;
            case FlashEntityWhite whiteFlash:
                w.U16(0x0018);
                w.U16(whiteFlash.Entity);
                w.U16(whiteFlash.Duration);
                break;
            case SetPosition setPosition:
                w.U16(0x0019);
                w.U8(setPosition.Entity);
                w.U8(setPosition.X);
                w.U8(setPosition.Y);
                w.U8(setPosition.Facing);
                break;
            case SetSprite setSprite:
                w.U16(0x001A);
                w.U16(setSprite.Entity);
                w.U16(setSprite.Sprite);
                break;
            case StartEntityAnimation startAnimation:
                w.U16(0x001B);
                w.U16(startAnimation.Entity);
                break;
            case StopEntityAnimation stopAnimation:
                w.U16(0x001C);
                w.U16(stopAnimation.Entity);
                break;
            case ShowPortrait showPortrait:
                w.U16(0x001D);
                w.U8(showPortrait.Modifier);
                w.U8(showPortrait.Entity);
                break;
            case HidePortrait:
                w.U16(0x001E);
                break;
            case AddDefeatedAlly addDefeatedAlly:
                w.U16(0x001F);
                w.U16(addDefeatedAlly.Ally);
                break;
            case UpdateDefeatedAllies:
                w.U16(0x0020);
                break;
            case ReviveAlly revive:
                w.U16(0x0021);
                w.U16(revive.Ally);
                break;
            case AnimateEntityTransition transition:
                w.U16(0x0022);
                w.U16(transition.Entity);
                w.U16(transition.Transition);
                break;
            case SetFacing facing:
                w.U16(0x0023);
                w.U8(facing.Entity);
                w.U8(facing.Facing);
                break;
            case SetCameraTarget target:
                w.U16(0x0024);
                w.U16(target.Entity);
                break;
            case CloneEntity clone:
                w.U16(0x0025);
                w.U16(clone.Source);
                w.U16(clone.Copy);
                break;
            case NodHead nod:
                w.U16(0x0026);
                w.U16(nod.Entity);
                break;
            case ShakeHead shake:
                w.U16(0x0027);
                w.U16(shake.Entity);
                break;
            case MoveEntityNextToPlayer nextToPlayer:
                w.U16(0x0028);
                w.U16(nextToPlayer.Entity);
                w.U16(nextToPlayer.Side);
                break;
            case SetEntityDestination destination:
                w.U16(0x0029);
                // The top bit is set when Wait is false: entity 3 with Wait false gives 0x8003.
                w.U16(destination.Entity | (destination.Wait ? 0 : 0x8000));
                w.U16(destination.X);
                w.U16(destination.Y);
                break;
            case EntityShiver shiver:
                w.U16(0x002A);
                w.U16(shiver.Entity);
                break;
            case InitializeNewEntity init:
                w.U16(0x002B);
                w.U16(init.Entity);
                w.U8(init.X);
                w.U8(init.Y);
                w.U8(init.Facing);
                w.U8(init.Mapsprite);
                break;
            case FollowEntity follow:
                w.U16(0x002C);
                // Two entity numbers share one word: dead-checked entity 2 and entity 7 give
                // 0x0207.
                w.U16((follow.DeadCheckedEntity << 8) | follow.Entity);
                w.U16(follow.Followed);
                w.U16(follow.Place);
                break;
            case EntityActionSequence sequence:
                w.U16(0x002D);
                w.U8(sequence.Entity);
                w.U8(sequence.WaitUntilDone ? 0xFF : 0x00);
                foreach (var action in sequence.Actions)
                {
                    // Each action is a kind byte then an amount byte; the amount is masked to its
                    // low eight bits.
                    w.U8((int)action.Kind);
                    w.U8(action.Amount & 0xFF);
                }
                // 0x8080 closes the action list. A sequence of three actions is 2 + 2 + 6 + 2 = 12
                // bytes.
                w.U16(0x8080);
                break;
            case HideEntity hide:
                w.U16(0x002E);
                w.U16(hide.Entity);
                break;
            case Fly fly:
                w.U16(0x002F);
                w.U16(fly.Entity);
                w.U16(fly.Roof ? 0xFFFF : 0x0000);
                break;
            case RemoveEntityShadow removeShadow:
                w.U16(0x0030);
                w.U16(removeShadow.Entity);
                break;
            case MoveEntityAboveEntity moveAbove:
                w.U16(0x0031);
                w.U16(moveAbove.Entity);
                w.U16(moveAbove.Other);
                break;
            case SetCameraDestination destinationCamera:
                w.U16(0x0032);
                w.U16(destinationCamera.X);
                w.U16(destinationCamera.Y);
                break;
            case SetQuake quake:
                w.U16(0x0033);
                w.U16(quake.Amount);
                break;
            case SetBlocks blocks:
                w.U16(0x0034);
                // All six block operands are single bytes, in source, size, destination order.
                BlockOperands(w, blocks.SourceX, blocks.SourceY, blocks.Width, blocks.Height,
                    blocks.DestinationX, blocks.DestinationY);
                break;
            case SetBlocksVar blocksVar:
                w.U16(0x0035);
                BlockOperands(w, blocksVar.SourceX, blocksVar.SourceY, blocksVar.Width, blocksVar.Height,
                    blocksVar.DestinationX, blocksVar.DestinationY);
                break;
            case ResetMap:
                w.U16(0x0036);
                break;
            case LoadMapAndFadeIn load:
                w.U16(0x0037);
                w.U16(load.Map);
                w.U16(load.CameraX);
                w.U16(load.CameraY);
                break;
            case FadeInFromBlack:
                w.U16(0x0039);
                break;
            case FadeOutToBlack:
                w.U16(0x003A);
                break;
            case SlowFadeInFromBlack:
                w.U16(0x003B);
                break;
            case SlowFadeOutToBlack:
                w.U16(0x003C);
                break;
            case TintMap:
                w.U16(0x003D);
                break;
            case FlickerOnce:
                w.U16(0x003E);
                break;
            case FadeMapOutToWhite:
                w.U16(0x003F);
                break;
            case FadeMapInFromWhite:
                w.U16(0x0040);
                break;
            case FlashScreenWhite flashScreenWhite:
                w.U16(0x0041);
                w.U16(flashScreenWhite.Duration);
                break;
            // This guarded case resolves the real list address; the unguarded case below serves
            // sizing with a zero of the same width. They must stay in this order.
            case LoadMapEntities loadEntities when labels != null:
                w.U16(0x0042);
                w.U32(labels.ListAddress(loadEntities.List));
                break;
            case LoadMapEntities:
                w.U16(0x0042);
                w.U32(0u);
                break;
            case RoofEvent roof:
                w.U16(0x0043);
                w.U16(roof.X);
                w.U16(roof.Y);
                break;
            // Same split as for loading map entities: the guarded case resolves the list address
            // and the next case covers sizing.
            case ReloadEntities reload when labels != null:
                w.U16(0x0044);
                w.U32(labels.ListAddress(reload.List));
                break;
            case ReloadEntities:
                w.U16(0x0044);
                w.U32(0u);
                break;
            case SetCameraSpeed speed:
                w.U16(0x0045);
                w.U16(speed.Speed);
                break;
            case ReloadMap reload:
                w.U16(0x0046);
                w.U16(reload.CameraX);
                w.U16(reload.CameraY);
                break;
            case StepEvent step:
                w.U16(0x0047);
                w.U16(step.X);
                w.U16(step.Y);
                break;
            case LoadMap load:
                w.U16(0x0048);
                w.U16(load.Map);
                w.U16(load.CameraX);
                w.U16(load.CameraY);
                break;
            case LoadEntitiesFromMapSetup setup:
                w.U16(0x0049);
                w.U16(setup.X);
                w.U16(setup.Y);
                w.U16(setup.Facing);
                break;
            case FadeInFromBlackHalf:
                w.U16(0x004A);
                break;
            case FadeOutToBlackHalf:
                w.U16(0x004B);
                break;
            case SetEntitySize size:
                w.U16(0x0050);
                w.U16(size.Entity);
                w.U16(size.Size);
                break;
            case JoinBattleParty join:
                w.U16(0x0051);
                w.U16(join.Entity);
                break;
            case FaceEntity face:
                w.U16(0x0052);
                w.U16(face.Entity);
                w.U16(face.Towards);
                break;
            case SetPriority priority:
                w.U16(0x0053);
                w.U16(priority.Entity);
                w.U16(priority.Layer);
                break;
            case JoinForceAi joinAi:
                w.U16(0x0054);
                w.U16(joinAi.Entity);
                w.U16(joinAi.AiControlled ? 0xFFFF : 0x0000);
                break;
            case ResetCharacterBattleStats:
                w.U16(0x0055);
                break;
            case AddFollower follower:
                w.U16(0x0056);
                w.U16(follower.Entity);
                break;
            default:
                throw new NotSupportedException($"no encoder for {command}");
        }

        uint Target(ScriptLabel label) =>
            labels == null ? 0u : labels.AddressOf(label);
    }

    /// <summary>
    /// Looks up the list's base address by label Id and throws for an unknown list.
    /// </summary>
    uint ListAddress(EntityListLabel label) => _listBases[label.Id];

    /// <summary>
    /// Writes each value as one byte, in argument order.
    /// </summary>
    static void BlockOperands(Writer w, params int[] six)
    {
        foreach (var b in six)
            w.U8(b);
    }

    /// <summary>
    /// Accumulates bytes big-endian, high byte first; when sizing, only Length is read.
    /// </summary>
    sealed class Writer(bool sizing = false)
    {
        readonly List<byte> _bytes = new();

        /// <summary>Whether only the size is wanted, so references need no address.</summary>
        public bool Sizing { get; } = sizing;

        public int Length => _bytes.Count;

        /// <summary>
        /// Keeps only the low eight bits of the value.
        /// </summary>
        public void U8(int v) => _bytes.Add((byte)v);

        /// <summary>
        /// High byte first: 0x1234 is written as 12 34.
        /// </summary>
        public void U16(int v)
        {
            U8(v >> 8);
            U8(v);
        }

        public void U32(uint v)
        {
            // Written as two words, high word first: 0x00012345 becomes 00 01 23 45.
            U16((int)(v >> 16));
            U16((int)(v & 0xFFFF));
        }

        /// <summary>
        /// Returns a new array, so later writes to this writer do not change the result.
        /// </summary>
        public byte[] ToArray() => [.. _bytes];
    }
}
