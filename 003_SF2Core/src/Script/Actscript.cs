/*
 * Defines the control-flow actscript commands and ActscriptProgram, which maps each label to the
 * index of the line carrying it. On construction it checks that labels are unique, that every
 * branch target exists, and that no line which can fall through is the last line. MovesEntity then
 * searches the lines reachable from a start index, following both branch targets and fall-through,
 * and reports whether any of them is a movement command.
 */
namespace SF2.Core.Script;

public sealed record ActBranchIfFlagSet(int Flag, ActLabel To) : ActCommand(49)
{
	public override ActLabel? Target => To;
}

public sealed record ActBranchIfFlagClear(int Flag, ActLabel To) : ActCommand(50)
{
	public override ActLabel? Target => To;
}

public sealed record ActRandomBranch(int Unused, ActLabel To) : ActCommand(51)
{
	public override ActLabel? Target => To;
}

public sealed record ActJump(ActLabel To) : ActCommand(52)
{
	public override ActLabel? Target => To;
	/// <summary>
	/// Only the jump ends the flow, so the conditional and random branches both continue to the
	/// next line as well as to their target.
	/// </summary>
	public override bool EndsFlow => true;
}

public sealed record ActCheckMapBlockCopy() : ActCommand(64);

public sealed record ActPass(int Operand) : ActCommand(65);

public sealed record ActLine(IReadOnlyList<ActLabel> Labels, ActCommand Command);

/// <summary>
/// An actscript: its lines, with every label resolved to the line it marks.
/// </summary>
public sealed class ActscriptProgram
{
	/// <summary>
	/// Label to line index, filled once by the constructor and read by Position and Contains.
	/// </summary>
	private readonly Dictionary<ActLabel, int> _positions = new();

	public ActscriptProgram(IReadOnlyList<ActLine> lines)
	{
		Lines = lines;
		for (var i = 0; i < lines.Count; i++)
		{
			foreach (var label in lines[i].Labels)
				if (!_positions.TryAdd(label, i))
					throw new ArgumentException($"actscript label {label.Id} is defined twice");
		}

		for (var i = 0; i < lines.Count; i++)
		{
			var command = lines[i].Command;
			if (command.Target is { } target && !_positions.ContainsKey(target))
				throw new ArgumentException($"line {i} ({command}) goes to label {target.Id}, which is not in the program");
			// A line that does not end the flow must have a line after it.
			if (!command.EndsFlow && i + 1 >= lines.Count)
				throw new ArgumentException($"line {i} ({command}) falls off the end of the program");
		}
	}

	public IReadOnlyList<ActLine> Lines { get; }

	/// <summary>Where a label points. Throws if the program has no such label.</summary>
	public int Position(ActLabel label)
	{
		if (!_positions.TryGetValue(label, out var position))
			throw new KeyNotFoundException($"actscript label {label.Id} is not in the program");
		return position;
	}

	public bool Contains(ActLabel label) => _positions.ContainsKey(label);

	public bool MovesEntity(int start)
	{
		if ((uint)start >= (uint)Lines.Count) throw new ArgumentOutOfRangeException(nameof(start), start, "not a line of this program");
		// Seen lines are skipped, so a loop in the script (for example a jump back to start) ends
		// the search instead of repeating forever.
		var seen = new HashSet<int>();
		var work = new Stack<int>();
		work.Push(start);
		while (work.Count > 0)
		{
			var position = work.Pop();
			if (!seen.Add(position)) continue;
			var command = Lines[position].Command;
			{
				if (command is
					ActMoveRelative or
					ActMoveAbsolute or
					ActMoveFacingRelative or
					ActMoveEntityFacingRelative or
					ActWalkRandomly or
					ActFollow or
					ActSetPosition or
					ActClonePosition
				) return true;
				// A conditional branch pushes both its target and the next line, since either may
				// run; Position cannot fail here because the constructor already checked every
				// target.
				if (command.Target is { } next) work.Push(Position(next));
				if (!command.EndsFlow && position + 1 < Lines.Count) work.Push(position + 1);
			}
		}
		return false;
	}
}

public sealed record WalkPath(IReadOnlyList<int> Directions, int Terminator);
