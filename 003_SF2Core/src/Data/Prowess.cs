namespace SF2.Core.Data
{
    /// <summary>
    /// The prowess byte: the critical setting in the low nibble, the double and counter settings in
    /// two bits each above it.
    /// </summary>
    public readonly record struct Prowess(byte Raw)
    {
        public int CriticalSetting => Raw & 0x0F;
        public int DoubleSetting => (Raw >> 4) & 0b11;
        /// <summary>
        /// A byte has eight bits, so the shift alone leaves two.
        /// </summary>
        public int CounterSetting => Raw >> 6;
    }
}
