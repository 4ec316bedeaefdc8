namespace SF2.Host.Field;

/// <summary>The field's scroll camera.</summary>
public sealed class FieldCamera
{
}
