using System;
using System.Collections.Generic;
using System.Linq;

namespace SF2.Host;

/// <summary>One device's documented button layout, as SDL's own mapping tables publish it.</summary>
public sealed record KnownPad(string Name, int Vendor, int Product, PadSource[] C, string Source);

/// <summary>Every Genesis layout whose source states both a vendor:product id and the button
/// placement — the table is data, the detector below is code. Adding a device is a row.</summary>
public static class KnownPads
{
    /// <summary>8BitDo. C is R1 in D-input and RT in X-input; each mode reports its own product
    /// id, so each is its own entry below.</summary>
    public const int Vendor8BitDo = 0x2DC8;
    public const int VendorSega = 0x0CA3;
    public const int VendorNintendo = 0x057E;
    /// <summary>Retro-Bit.</summary>
    public const int VendorRetroBit = 0x1292;

    public const string M30Hint =
        "8BitDo M30 modes (manual download.8bitdo.com/Manual/Controller/M30/M30_Manual.pdf): " +
        "hold X+Start while powering on for X-input (USB: plug in after), B+Start for D-input, " +
        "Y+Start for Switch, A+Start for macOS. C is R1 in D-input and RT in X-input; the star " +
        "button is not C.";

    /// <summary>
    /// Every index becomes a button source, never an axis.
    /// </summary>
    private static PadSource[] Buttons(params int[] indices) => indices.Select(PadSource.Button).ToArray();

    /// <summary>
    /// A and B go on SDL buttons 0 and 1, and C goes on the right shoulder button (index 10).
    /// </summary>
    public static PadBinding Generic(string why) => new(
        "Genesis", why, Buttons(PadSource.A), Buttons(PadSource.B),
        Buttons(PadSource.RightShoulder));

    // Entries transcribed from https://github.com/gabomdq/SDL_GameControllerDB (the community
    // SDL mapping table).
    public static readonly IReadOnlyList<KnownPad> Table = new KnownPad[]
    {
        new("8BitDo M30 (USB)", Vendor8BitDo, 0x5101, new[] { PadSource.Axis(PadSource.TriggerRight) },
            "03000000c82d00000151000000010000,8BitDo M30: a:b0,b:b1,rightshoulder:b6,righttrigger:b7,x:b3,y:b4 " +
            "(godot + db; C = b7 inferred from 0x0651)"),
        new("8BitDo M30 (Bluetooth, D-input)", Vendor8BitDo, 0x5006,
            Buttons(PadSource.RightShoulder),
            "03000000c82d00000650000011010000,8BitDo M30: " +
            "a:b0,b:b1,guide:b2,leftshoulder:b6,rightshoulder:b7,x:b3,y:b4 " +
            "(godot + db; manual: C is R1)"),
        // The maintainer's own M30, over Bluetooth.
        new("8BitDo M30 (Bluetooth)", Vendor8BitDo, 0x0651, new[] { PadSource.Axis(PadSource.TriggerRight) },
            "05000000c82d00005106000000010000,8BitDo M30: " +
            "a:b0,b:b1,rightshoulder:b6,righttrigger:b7,x:b3,y:b4 " +
            "(godot + db; maintainer's M30, 2026-11-07, Bluetooth 0x0651)"),
        new("8BitDo M30 (XInput)", Vendor8BitDo, 0x200A, new[] { PadSource.Axis(PadSource.TriggerRight) },
            "03000000c82d00000a20000000020000,8BitDo M30 Xbox: " +
            "a:b0,b:b1,righttrigger:a5,x:b2,y:b3 (godot + db; manual: C is RT)"),
        new("Sega Genesis Mini 3B pad", VendorSega, 0x0025, new[] { PadSource.Axis(PadSource.TriggerRight) },
            "03000000a30c00002500000011010000,Sega Genesis Mini 3B Controller: " +
            "a:b2,b:b1,righttrigger:b5,start:b9 (godot + db)"),
        new("Sega Mega Drive Mini 6B pad", VendorSega, 0x0024, new[] { PadSource.Axis(PadSource.TriggerRight) },
            "03000000a30c00002400000000000000,Sega Mega Drive Mini 6B Controller: " +
            "a:b2,b:b1,righttrigger:b5,x:b3,y:b0 (db, Windows)"),
        new("Nintendo Switch Online SEGA Genesis pad", VendorNintendo, 0x201E,
            Buttons(PadSource.RightShoulder),
            "030000007e0500001e20000011810000,NSO Sega Genesis Controller: " +
            "a:b0,b:b1,rightshoulder:b2,start:b5 (godot + db)"),
        // C comes through the right trigger axis, like the 8BitDo lines.
        new("Retro-Bit Sega Genesis pad (USB)", VendorRetroBit, 0x4745,
            new[] { PadSource.Axis(PadSource.TriggerRight) },
            "03000000921200004547000000000000,Retro Bit Sega Genesis Adapter: " +
            "a:b0,b:b1,righttrigger:b2,x:b3,y:b4,rightshoulder:b5 (db, Windows)"),
    };

    /// <summary>
    /// True for a table M30 id, or else for a name holding both "M30" and "8bitdo" in any case.
    /// Unlike in Detect, a matching vendor does not stand in for "8bitdo" in the name.
    /// </summary>
    public static bool IsM30(PadIdentity device)
    {
        if (device.Ids is { } ids)
        {
            var (vendor, product) = ids;
            // A row only counts when its name starts with "8BitDo M30", so other 8BitDo rows do
            // not make a pad an M30.
            if (vendor == Vendor8BitDo && Table.Any(p => p.Vendor == vendor && p.Product == product
                && p.Name.StartsWith("8BitDo M30", StringComparison.Ordinal)))
                return true;
        }
        var name = device.Name ?? "";
        return name.Contains("M30", StringComparison.OrdinalIgnoreCase)
            && name.Contains("8bitdo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The compiled-in Genesis layout for a device, naming itself for the record — or
    /// null for a device nothing here recognises (which then takes the modern layout).</summary>
    public static PadBinding? Detect(PadIdentity device)
    {
        // Lowercased once, so the ordinal Contains checks below match any case.
        var name = (device.Name ?? "").ToLowerInvariant();
        if (device.Ids is { } ids)
        {
            var (vendor, product) = ids;
            // The first row with the same vendor and product wins, so a duplicate id further down
            // is never reached.
            foreach (var pad in Table)
                if (pad.Vendor == vendor && pad.Product == product)
                    return Of(pad);
        }
        // A pad naming itself an 8BitDo M30 with no table line: C is taken from both the right
        // shoulder and the right trigger, so either mode works.
        if (name.Contains("m30") && ((device.Ids?.Vendor == Vendor8BitDo) || name.Contains("8bitdo")))
            return new PadBinding("Genesis",
                "8BitDo M30 by name (no table line for this id)",
                Buttons(PadSource.A), Buttons(PadSource.B),
                new[] { PadSource.Button(PadSource.RightShoulder), PadSource.Axis(PadSource.TriggerRight) });
        // Either "mega drive" or "megadrive" is enough on its own, but "genesis" counts only next
        // to "sega", so a name with "genesis" alone gives null.
        if ((name.Contains("sega") && (name.Contains("genesis") || name.Contains("mega drive")
                || name.Contains("megadrive"))) || name.Contains("mega drive") || name.Contains("megadrive"))
            return Generic("a pad that names itself a Sega Genesis / Mega Drive pad");
        // Null leaves the choice to the caller: Auto falls back to the modern layout, and Genesis
        // falls back to the generic one.
        return null;
    }

    /// <summary>
    /// Table rows vary only C; A and B are always SDL buttons 0 and 1. Why keeps the row's name and
    /// its mapping text.
    /// </summary>
    private static PadBinding Of(KnownPad pad) => new(
        "Genesis", pad.Name + ": " + pad.Source, Buttons(PadSource.A), Buttons(PadSource.B), pad.C);
}
