namespace SF2.Core.Data
{
    /// <summary>
    /// One class table row. The move type and the AI command set are kept as separate fields;
    /// <see cref="MoveTypeAndAiCommandSet"/> packs them into one byte with the move type in the high
    /// nibble.
    /// </summary>
    public sealed record ClassDefinition(
        int Index,
        string Name,
        ClassType Type,
        byte Mov,
        Resistance Resistance,
        MoveType MoveType,
        byte AiCommandSet,
        Prowess Prowess)
    {
        /// <summary>
        /// Move type 2 with command set 5 gives 0x25; a command set above 15 spills into the
        /// move-type nibble.
        /// </summary>
        public byte MoveTypeAndAiCommandSet => (byte)(((byte)MoveType << 4) | AiCommandSet);
    }
}
