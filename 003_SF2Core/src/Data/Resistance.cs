namespace SF2.Core.Data
{
    /// <summary>
    /// The sixteen-bit resistance field, two bits per element, read at the bit offset given by the
    /// element's value.
    /// </summary>
    public readonly record struct Resistance(ushort Raw)
    {
        /// <summary>
        /// Raw 0x0030 with element value 4 gives setting 3.
        /// </summary>
        public ResistanceSetting Of(SpellElement element) => (ResistanceSetting)((Raw >> (byte)element) & 0b11);
    }
}
