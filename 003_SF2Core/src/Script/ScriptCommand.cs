using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using SF2.Core.Script.Serialization;

namespace SF2.Core.Script;

/// <summary>
/// Strongly-typed representation of a decoded command.
///
/// Each record captures exactly the data its opcode's body needs.
/// </summary>
[JsonConverter(typeof(ScriptCommandConverter))]
public abstract record ScriptCommand
{
	/// <summary>
	/// Left out of JSON, and not unique per type: both native-call records pass 0xA.
	/// </summary>
	[JsonIgnore]
	public int Base { get; }

	public ScriptCommand(int @base)
	{
		this.Base = @base;
	}
}
