// Stand-in for the worksheet host: the tree that Computation evaluates, of numbers with units,
// matrices, and terms that stay symbolic.
using System.Collections.Generic;
using System.Linq;

namespace SMath.Math.Numeric
{
    /// <summary>
    /// A number with its units (unit term → power), or a term with its arguments: a symbol, a
    /// string, a matrix mat(e1, …, en, rows, cols) with its elements row by row, or a call that
    /// could not be evaluated.
    /// </summary>
    public sealed class Node
    {
        public readonly string Text;
        public readonly TermType Type;
        public readonly Node[] Args;
        public readonly double Value;
        /// <summary>Null for anything but a number.</summary>
        public readonly SortedDictionary<string, double> Units;

        public Node(string text, TermType type, params Node[] args)
        {
            Text = text;
            Type = type;
            Args = args;
        }

        public Node(double value, SortedDictionary<string, double> units = null)
            : this("", TermType.Operand)
        {
            Value = value;
            Units = units ?? new SortedDictionary<string, double>();
        }

        public bool IsNumber => Units != null;
        /// <summary>A number of the value given, without units.</summary>
        public bool Is(double value) => IsNumber && Units.Count == 0 && Value == value;
        public bool IsMatrix => Type == TermType.Function && Text == Functions.Mat && Args.Length > 2 &&
                                Args[^1].IsNumber && Args[^2].IsNumber && Args.Length == Rows * Cols + 2;
        public int Rows => (int)Args[^2].Value;
        public int Cols => (int)Args[^1].Value;
        public Node[] Elements => Args[..^2];

        public static Node Matrix(int rows, int cols, IEnumerable<Node> elements) =>
            new Node(Functions.Mat, TermType.Function, elements.Append(new Node(rows)).Append(new Node(cols)).ToArray());
    }
}
