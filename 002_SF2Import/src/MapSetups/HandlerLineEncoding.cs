namespace SF2.Import.MapSetups;

/// <summary>
/// <c>null</c> is a form this line could not have taken, not a planner default:
/// re-encoding uses the form recorded here.
/// </summary>
/// <param name="Branch">The width of a handler's own <c>bra</c>.</param>
/// <param name="Argument">How a handler's argument register is loaded.</param>
/// <param name="Address">The width of a routine call.</param>
/// <param name="Result">How a handler hands back a result.</param>
public readonly record struct HandlerLineEncoding(
    HandlerBranchWidth? Branch = null,
    HandlerArgumentForm? Argument = null,
    HandlerAddressForm? Address = null,
    HandlerResultForm? Result = null);
