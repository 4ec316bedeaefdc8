using SF2.Host.Options;

namespace SF2.Host;

/// <summary>The button layouts the pad can run under, resolved per device.</summary>
public static class PadLayouts
{
    /// <summary>The modern layout: A the left face button, B the right one, C the bottom one.</summary>
    public static readonly PadBinding Modern = new(
        "Modern", "the left, right and bottom face buttons",
        new[] { PadSource.Button(PadSource.X) }, new[] { PadSource.Button(PadSource.B) },
        new[] { PadSource.Button(PadSource.A) });

    /// <summary>Resolves a choice for a device: Auto tries the compiled-in table and falls back to
    /// the modern layout.</summary>
    public static PadBinding For(PadLayoutMode choice, PadIdentity device) => choice switch
    {
        PadLayoutMode.Modern => Modern,
        PadLayoutMode.Genesis => KnownPads.Detect(device)
            ?? KnownPads.Generic("Genesis chosen for a pad the table does not list"),
        _ => KnownPads.Detect(device) ?? Modern,
    };
}
