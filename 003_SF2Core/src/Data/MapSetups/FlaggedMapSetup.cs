namespace SF2.Core.Data.MapSetups;

/// <summary>
/// A variant <see cref="MapSetupGroup"/>'s <see cref="MapSetup"/>, selected by a data flag.
/// </summary>
/// <param name="Flag">Data flag that, when set, switches to this setup.</param>
/// <param name="Setup">The setup to use when <paramref name="Flag"/> is set.</param>
public sealed record FlaggedMapSetup(int Flag, MapSetup Setup);
