/*
 * Pairs decoded text data with each string's ROM provenance and the bank addresses.
 */
using System.Collections.Immutable;
using SF2.Core.Text;

namespace SF2.Import.Text;

public sealed record TextImport(TextData Data, ImmutableArray<StringProvenance> Provenance, ImmutableArray<uint> BankAddresses);
