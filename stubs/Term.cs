// Stand-in for the worksheet host: the term of a postfix expression, as the plug-in calls it.
namespace SMath.Math
{
    public enum TermType { Function, Operator, Operand, Constant }

    /// <summary>One term of an expression in postfix order: it comes after its ArgsCount arguments.</summary>
    public class Term
    {
        public Term(string text, TermType type, int argsCount)
        {
            Text = text;
            Type = type;
            ArgsCount = argsCount;
        }

        public string Text { get; }
        public TermType Type { get; }
        public int ArgsCount { get; }
    }
}
