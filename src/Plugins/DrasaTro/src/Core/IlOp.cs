namespace DrasaTro.Core;

/// <summary>
/// The IL operations that the Dual Wield repair tells apart; everything else is Other.
/// </summary>
public enum IlOpKind
{
    Arg0,
    Arg1,
    Arg2,
    ModeThree,
    BranchIfNotEqual,
    BranchIfTrue,
    Call,
    Other,
}

/// <summary>
/// One IL instruction as the repair sees it: its kind and, for branches and calls, the target or method name.
/// </summary>
public record struct IlOp(IlOpKind Kind, string? Operand);
