namespace SF2.Host.Services;

/// <summary>The kind of service screen.</summary>
public enum ServiceKind
{
    Church,
    Shop,
}
