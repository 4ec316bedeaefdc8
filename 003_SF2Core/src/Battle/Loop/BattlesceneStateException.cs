/*
 * An InvalidOperationException subtype that carries only a message, so battle scene state errors
 * can be caught on their own.
 */
using SF2.Core.Data.Graphics;
using SF2.Core.Text;

namespace SF2.Core.Battle.Loop;

public sealed class BattlesceneStateException : InvalidOperationException
{
    public BattlesceneStateException(string message) : base(message) { }
}
