using System;
using System.Globalization;
using System.Linq;

namespace SF2.Host;

/// <summary>OS-neutral identity of a pad, as Godot reports it: a display name plus SDL's own
/// GUID string. The GUID carries bus, vendor and product; the name is the last resort.</summary>
public readonly record struct PadIdentity(string Name, string Guid)
{
    /// <summary>Vendor and product out of an SDL GUID, or null when there is none to read.</summary>
    public (int Vendor, int Product)? Ids
    {
        get
        {
            var guid = Guid ?? "";
            // Anything but exactly 32 hex digits (16 bytes) yields null.
            if (guid.Length != 32 || !guid.All(Uri.IsHexDigit)) return null;
            // bytes 4-5 are the vendor and 8-9 the product, little-endian (vendor 0 = unknown);
            // nonzero bytes at 6-7 or 10-11 mean the GUID is not of this form
            int Byte(int at) => int.Parse(guid.AsSpan(at * 2, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture);
            if (Byte(6) != 0 || Byte(7) != 0 || Byte(10) != 0 || Byte(11) != 0) return null;
            // Little-endian: bytes 4 and 5 reading 0x34 and 0x12 give vendor 0x1234.
            var vendor = Byte(4) | (Byte(5) << 8);
            var product = Byte(8) | (Byte(9) << 8);
            // Product 0 is kept; only vendor 0 means there are no ids.
            return vendor == 0 ? null : (vendor, product);
        }
    }
}
