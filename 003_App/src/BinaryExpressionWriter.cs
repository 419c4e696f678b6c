/// <summary>
/// Writes a binary expression tree through the axh writer, recursing into each operand that is
/// itself a cbp and writing other operands with pdj. Each level writes the left operand, a
/// looked-up separator, the operator text from vwj, the separator again and then the right operand.
/// A child is wrapped in the strings written at the start and end of WriteExpression when its
/// operator's vwi rank requires it.
/// </summary>
internal sealed class BinaryExpressionWriter
{
    private readonly axh writer;
    public BinaryExpressionWriter(axh writer)
    {
        this.writer = writer;
    }
    public void Write(cbp expression)
    {
        WriteExpression(false, expression);
    }

    private static bool LeftNeedsParentheses(byn parentOperator, cbp child)
    {
        byn childOperator = byn.vwk(child.xyh());
        return childOperator.vwi() < parentOperator.vwi();
    }

    /// <summary>
    /// Example: with a parent of rank 3, a right child of rank 2 is wrapped and one of rank 4 is
    /// not. At equal ranks the parent's vwh decides, unlike the left side, where equal ranks never
    /// wrap.
    /// </summary>
    private static bool RightNeedsParentheses(byn parentOperator, cbp child)
    {
        byn childOperator = byn.vwk(child.xyh());
        if (parentOperator.vwi() < childOperator.vwi())
        {
            return false;
        }

        if (parentOperator.vwi() > childOperator.vwi())
        {
            return true;
        }

        return parentOperator.vwh();
    }

    private void WriteExpression(bool parenthesize, cbp expression)
    {
        if (parenthesize)
        {
            writer.pdi(ResourceLookup.con(-925730186));
        }

        byn op = byn.vwk(expression.xyh());
        cbp left = expression.Left as cbp;
        if (left != null)
        {
            WriteExpression(LeftNeedsParentheses(op, left), left);
        }
        else
        {
            writer.pdj(expression.Left);
        }

        writer.pdi(ResourceLookup.con(-925760077));
        writer.pdi(op.vwj());
        writer.pdi(ResourceLookup.con(-925760077));

        cbp right = expression.xyi() as cbp;
        if (right != null)
        {
            WriteExpression(RightNeedsParentheses(op, right), right);
        }
        else
        {
            writer.pdj(expression.xyi());
        }

        if (parenthesize)
        {
            writer.pdi(ResourceLookup.con(-925731449));
        }
    }
}
