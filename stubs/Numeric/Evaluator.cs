// Stand-in for the worksheet host: evaluates a postfix expression as far as it can, leaving what
// holds a symbol with no value as it is (eval refuses it), and differentiates symbolically.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace SMath.Math.Numeric
{
    public static class Evaluator
    {
        public static Node Parse(Term[] terms)
        {
            var stack = new Stack<Node>();
            foreach (Term term in terms)
            {
                var args = new Node[term.ArgsCount];
                for (int i = args.Length - 1; i >= 0; i--) args[i] = stack.Pop();
                stack.Push(args.Length > 0 ? new Node(term.Text, term.Type, args) : Leaf(term));
            }
            return stack.Pop();
        }

        static Node Leaf(Term term)
        {
            if (double.TryParse(term.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                return new Node(value);
            if (term.Text.StartsWith("'"))
                return new Node(1, new SortedDictionary<string, double> { [term.Text] = 1 });
            return new Node(term.Text, term.Type);
        }

        static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        public static Term[] ToTerms(Node node)
        {
            var terms = new List<Term>();
            Write(node, terms);
            return terms.ToArray();
        }

        static void Write(Node node, List<Term> terms)
        {
            if (!node.IsNumber)
            {
                foreach (Node arg in node.Args) Write(arg, terms);
                terms.Add(new Term(node.Text, node.Type, node.Args.Length));
                return;
            }
            // A number with units is written as value * unit ^ power * …, the value left out when 1.
            bool first = node.Value == 1 && node.Units.Count > 0;
            if (!first) terms.Add(new Term(Format(node.Value), TermType.Operand, 0));
            foreach (var (unit, power) in node.Units)
            {
                terms.Add(new Term(unit, TermType.Operand, 0));
                if (power != 1)
                {
                    terms.Add(new Term(Format(power), TermType.Operand, 0));
                    terms.Add(new Term("^", TermType.Operator, 2));
                }
                if (!first) terms.Add(new Term("*", TermType.Operator, 2));
                first = false;
            }
        }

        public static Node Evaluate(Node node)
        {
            if (node.IsNumber || node.Args.Length == 0) return node;
            Node[] args = node.Args.Select(Evaluate).ToArray();
            if (node.Type != TermType.Operator) return Call(node.Text, args);
            if (args.Length == 2) return Binary(node.Text, args[0], args[1]);
            return node.Text == "-" && args.Length == 1 ? Negate(args[0]) : new Node(node.Text, node.Type, args);
        }

        static Node Substitute(Node node, string name, Node value)
        {
            if (node.IsNumber) return node;
            if (node.Args.Length == 0) return node.Text == name ? value : node;
            return new Node(node.Text, node.Type, node.Args.Select(a => Substitute(a, name, value)).ToArray());
        }

        static Node Bool(bool value) => new Node(value ? 1 : 0);

        static Node Negate(Node a)
        {
            if (a.IsNumber) return new Node(-a.Value, a.Units);
            if (a.IsMatrix) return Node.Matrix(a.Rows, a.Cols, a.Elements.Select(Negate));
            if (a.Text == "-" && a.Type == TermType.Operator && a.Args.Length == 1) return a.Args[0];
            return new Node("-", TermType.Operator, a);
        }

        static Node Binary(string op, Node a, Node b)
        {
            bool elementwise = op is "+" or "-" or "*" or "/";
            if (a.IsMatrix && b.IsMatrix)
            {
                if (op is "+" or "-" && a.Rows == b.Rows && a.Cols == b.Cols)
                    return Node.Matrix(a.Rows, a.Cols, a.Elements.Zip(b.Elements, (x, y) => Binary(op, x, y)));
                if (op == "*" && a.Cols == b.Rows) return Product(a, b);
            }
            else if (a.IsMatrix && elementwise)
                return Node.Matrix(a.Rows, a.Cols, a.Elements.Select(x => Binary(op, x, b)));
            else if (b.IsMatrix && elementwise)
                return Node.Matrix(b.Rows, b.Cols, b.Elements.Select(y => Binary(op, a, y)));
            else if (a.IsMatrix && op == "^" && b.IsNumber)
                return Power(a, b.Value) ?? new Node(op, TermType.Operator, a, b);
            else if (a.IsNumber && b.IsNumber)
                return Numbers(op, a, b);
            return Symbolic(op, a, b);
        }

        static Node Numbers(string op, Node a, Node b)
        {
            bool sameUnits = a.Units.SequenceEqual(b.Units);
            // A zero adds to, and compares with, a value of any units.
            if (op is "+" or "-" or "<" or ">" or "≤" or "≥" && !sameUnits && a.Value != 0 && b.Value != 0)
                throw new Exception("The units do not match.");
            var units = a.Value == 0 ? b.Units : a.Units;
            switch (op)
            {
                case "+": return new Node(a.Value + b.Value, units);
                case "-": return new Node(a.Value - b.Value, units);
                case "*": return new Node(a.Value * b.Value, Combine(a.Units, b.Units, 1));
                case "/": return new Node(a.Value / b.Value, Combine(a.Units, b.Units, -1));
                case "^":
                    if (b.Units.Count > 0) throw new Exception("A power takes no units.");
                    return new Node(System.Math.Pow(a.Value, b.Value), Combine(new SortedDictionary<string, double>(), a.Units, b.Value));
                case "<": return Bool(a.Value < b.Value);
                case ">": return Bool(a.Value > b.Value);
                case "≤": return Bool(a.Value <= b.Value);
                case "≥": return Bool(a.Value >= b.Value);
                case "≡": return Bool(a.Value == b.Value && sameUnits);
                case "|": return Bool(a.Value != 0 || b.Value != 0);
            }
            return new Node(op, TermType.Operator, a, b);
        }

        static SortedDictionary<string, double> Combine(SortedDictionary<string, double> a, SortedDictionary<string, double> b, double factor)
        {
            var units = new SortedDictionary<string, double>(a);
            foreach (var (unit, power) in b)
            {
                double sum = units.GetValueOrDefault(unit) + power * factor;
                if (sum == 0) units.Remove(unit); else units[unit] = sum;
            }
            return units;
        }

        static Node Symbolic(string op, Node a, Node b)
        {
            switch (op)
            {
                case "+": if (a.Is(0)) return b; if (b.Is(0)) return a; break;
                case "-": if (b.Is(0)) return a; if (a.Is(0)) return Negate(b); break;
                case "*":
                    if (a.Is(0) || b.Is(0)) return new Node(0);
                    if (a.Is(1)) return b;
                    if (b.Is(1)) return a;
                    break;
                case "/": if (b.Is(1) || a.Is(0)) return a; break;
                case "^": if (b.Is(1)) return a; if (b.Is(0)) return new Node(1); break;
            }
            return new Node(op, TermType.Operator, a, b);
        }

        static Node Sum(IEnumerable<Node> nodes) => nodes.Aggregate((x, y) => Binary("+", x, y));

        static Node Product(Node a, Node b) =>
            Node.Matrix(a.Rows, b.Cols, Enumerable.Range(0, a.Rows * b.Cols).Select(ij =>
                Sum(Enumerable.Range(0, a.Cols).Select(k => Binary("*", a.Elements[ij / b.Cols * a.Cols + k], b.Elements[k * b.Cols + ij % b.Cols])))));

        /// <summary>M^-1 of a square matrix, v^2 = v·v of a vector, M^k of a square matrix; null otherwise.</summary>
        static Node Power(Node m, double k)
        {
            if (k == -1 && m.Rows == m.Cols) return Inverse(m);
            if (k == 2 && (m.Rows == 1 || m.Cols == 1)) return Sum(m.Elements.Select(e => Binary("*", e, e)));
            if (k >= 1 && k == System.Math.Floor(k) && m.Rows == m.Cols)
                return Enumerable.Repeat(m, (int)k).Aggregate(Product);
            return null;
        }

        /// <summary>The inverse of a matrix of plain numbers, by Math.NET Numerics.</summary>
        static Node Inverse(Node m)
        {
            if (!m.Elements.All(e => e.IsNumber && e.Units.Count == 0)) return null;
            var inverse = Matrix<double>.Build.DenseOfRowMajor(m.Rows, m.Cols, m.Elements.Select(e => e.Value)).Inverse();
            return Node.Matrix(m.Rows, m.Cols, inverse.ToRowMajorArray().Select(v => new Node(v)));
        }

        static readonly Dictionary<string, Func<double, double>> Elementary = new Dictionary<string, Func<double, double>>
        {
            [Functions.Sin] = System.Math.Sin, [Functions.Cos] = System.Math.Cos, [Functions.Tan] = System.Math.Tan,
            [Functions.Exp] = System.Math.Exp, [Functions.Ln] = System.Math.Log,
        };

        /// <summary>The names with no value that a term still holds, in order; a "string" is none.</summary>
        static IEnumerable<string> Names(Node node) =>
            node.IsNumber || node.Text.StartsWith("\"") ? Enumerable.Empty<string>() : node.Args.Length == 0 ? new[] { node.Text } : node.Args.SelectMany(Names);

        static Node Call(string name, params Node[] a)
        {
            switch (name, a.Length)
            {
                case (Functions.Eval, 1):
                    string undefined = Names(a[0]).FirstOrDefault();
                    if (undefined != null) throw new Exception(undefined + " is not defined.");
                    return a[0];
                case (_, 1) when Elementary.TryGetValue(name, out var function) && a[0].IsNumber && a[0].Units.Count == 0:
                    return new Node(function(a[0].Value));
                case (Functions.El, 2) when a[0].IsMatrix && a[1].IsNumber:
                    return a[0].Elements[(int)a[1].Value - 1];
                case (Functions.Sum, 1) when a[0].IsMatrix:
                    return Sum(a[0].Elements);
                case (Functions.Sum, 4) when a[2].IsNumber && a[3].IsNumber:
                    return Sum(Enumerable.Range((int)a[2].Value, (int)a[3].Value - (int)a[2].Value + 1)
                        .Select(k => Evaluate(Substitute(a[0], a[1].Text, new Node(k)))));
                case (Functions.Sqrt, 1) when a[0].IsNumber:
                    return new Node(System.Math.Sqrt(a[0].Value), Combine(new SortedDictionary<string, double>(), a[0].Units, 0.5));
                case (Functions.Abs, 1) when a[0].IsNumber:
                    return new Node(System.Math.Abs(a[0].Value), a[0].Units);
                case (Functions.Abs, 1) when a[0].IsMatrix:
                    // The norm: the square root of the sum of the squared moduli of the elements.
                    return Call(Functions.Sqrt, Sum(a[0].Elements.Select(e => Binary("*", Call(Functions.Abs, e), Call(Functions.Abs, e)))));
                case (Functions.Sign, 1) when a[0].IsNumber:
                    return new Node(a[0].Value > 0 ? 1 : a[0].Value < 0 ? -1 : a[0].Value);
                case (Functions.Cols, 1) when a[0].IsMatrix:
                    return new Node(a[0].Cols);
                case (Functions.Col, 2) when a[0].IsMatrix && a[1].IsNumber:
                    return Node.Matrix(a[0].Rows, 1, a[0].Elements.Where((e, i) => i % a[0].Cols == (int)a[1].Value - 1));
                case (Functions.Identity, 1) when a[0].IsNumber:
                    int n = (int)a[0].Value;
                    return Node.Matrix(n, n, Enumerable.Range(0, n * n).Select(ij => new Node(ij / n == ij % n ? 1 : 0)));
                case (Functions.If, 3) when a[0].IsNumber:
                    return a[0].Value != 0 ? a[1] : a[2];
                case (Functions.Diff, 2):
                    return Derivative(a[0], a[1]);
            }
            return new Node(name, TermType.Function, a);
        }

        static string Key(Node node) => string.Join(" ", ToTerms(node).Select(t => t.Text + "/" + t.ArgsCount));

        static bool Contains(Node node, string key) => Key(node) == key || node.Args.Any(a => Contains(a, key));

        /// <summary>The derivative of f by v, where v is a symbol or any subexpression (el(x, 2), say).</summary>
        static Node Derivative(Node f, Node v)
        {
            string key = Key(v);
            Node D(Node n)
            {
                if (Key(n) == key) return new Node(1);
                if (!Contains(n, key)) return new Node(0);
                Node[] a = n.Args;
                switch (n.Text, a.Length)
                {
                    case ("+", 2):
                    case ("-", 2):
                        return Binary(n.Text, D(a[0]), D(a[1]));
                    case ("-", 1):
                        return Negate(D(a[0]));
                    case ("*", 2):
                        return Binary("+", Binary("*", D(a[0]), a[1]), Binary("*", a[0], D(a[1])));
                    case ("/", 2):
                        return Binary("/", Binary("-", Binary("*", D(a[0]), a[1]), Binary("*", a[0], D(a[1]))), Binary("^", a[1], new Node(2)));
                    case ("^", 2) when !Contains(a[1], key):
                        return Binary("*", Binary("*", a[1], Binary("^", a[0], Binary("-", a[1], new Node(1)))), D(a[0]));
                    case (Functions.Sqrt, 1):
                        return Binary("/", D(a[0]), Binary("*", new Node(2), n));
                    case (Functions.Abs, 1):
                        return Binary("*", Call(Functions.Sign, a[0]), D(a[0]));
                    case (Functions.Sin, 1):
                        return Binary("*", Call(Functions.Cos, a[0]), D(a[0]));
                    case (Functions.Cos, 1):
                        return Binary("*", Negate(Call(Functions.Sin, a[0])), D(a[0]));
                    case (Functions.Tan, 1):
                        return Binary("/", D(a[0]), Binary("^", Call(Functions.Cos, a[0]), new Node(2)));
                    case (Functions.Exp, 1):
                        return Binary("*", n, D(a[0]));
                    case (Functions.Ln, 1):
                        return Binary("/", D(a[0]), a[0]);
                }
                throw new Exception("Cannot differentiate " + n.Text + " symbolically.");
            }
            return D(f);
        }
    }
}
