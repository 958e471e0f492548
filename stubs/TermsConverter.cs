// Stand-in for the worksheet host: reads and writes the text form of an expression.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SMath.Math
{
    /// <summary>
    /// Infix text: numbers, names (a "." or ";" may join their parts), 'units, "strings",
    /// + - * / ^, unary -, comparisons &lt; &gt; ≤ ≥, = for ≡, and calls name(a, b, …).
    /// </summary>
    public static class TermsConverter
    {
        static readonly Regex Token = new Regex(
            @"\s*(\d+(\.\d+)?([eE][+-]?\d+)?|'?[\p{L}_][\p{L}\p{N}_]*([.;][\p{L}\p{N}_]+)*|""[^""]*""|[-+*/^<>≤≥=≡(),])");

        static readonly Dictionary<string, int> Precedence = new Dictionary<string, int>
        {
            ["≡"] = 1, ["|"] = 2, ["<"] = 3, [">"] = 3, ["≤"] = 3, ["≥"] = 3, ["+"] = 4, ["-"] = 4, ["*"] = 5, ["/"] = 5, ["^"] = 7,
        };
        const int Unary = 6, Atom = 9;

        public static Term[] ToTerms(string text)
        {
            var tokens = new List<string>();
            int at = 0;
            for (Match m; at < text.Length && (m = Token.Match(text, at)).Success && m.Index == at; at += m.Length)
                tokens.Add(m.Groups[1].Value);
            if (text.Substring(at).Trim().Length > 0) throw new FormatException("Cannot read: " + text.Substring(at));
            var terms = new List<Term>();
            int next = 0;
            string Peek() => next < tokens.Count ? tokens[next] : "";
            void Expect(string token)
            {
                if (Peek() != token) throw new FormatException($"Expected {token} at {Peek()}");
                next++;
            }
            void Binary(int level)
            {
                if (level == Unary)
                {
                    if (Peek() == "-") { next++; Binary(Unary); terms.Add(new Term("-", TermType.Operator, 1)); }
                    else Power();
                    return;
                }
                Binary(level + 1);
                while (Precedence.TryGetValue(Peek() == "=" ? "≡" : Peek(), out int p) && p == level)
                {
                    string op = tokens[next++] == "=" ? "≡" : tokens[next - 1];
                    Binary(level + 1);
                    terms.Add(new Term(op, TermType.Operator, 2));
                }
            }
            void Power()
            {
                Primary();
                if (Peek() == "^") { next++; Binary(Unary); terms.Add(new Term("^", TermType.Operator, 2)); }
            }
            void Primary()
            {
                string token = Peek();
                next++;
                if (token == "(") { Binary(1); Expect(")"); return; }
                if (token == "" || Precedence.ContainsKey(token) || token is ")" or "," or "=")
                    throw new FormatException("Unexpected " + (token == "" ? "end" : token));
                if (Peek() != "(" || !char.IsLetter(token[0]) && token[0] != '_')
                {
                    terms.Add(new Term(token, TermType.Operand, 0));
                    return;
                }
                next++;
                int count = 0;
                if (Peek() != ")")
                    do { Binary(1); count++; } while (Peek() == "," && next++ >= 0);
                Expect(")");
                terms.Add(new Term(token, TermType.Function, count));
            }
            Binary(1);
            if (next < tokens.Count) throw new FormatException("Unexpected " + tokens[next]);
            return terms.ToArray();
        }

        public static string ToString(Term[] terms)
        {
            var stack = new Stack<(string Text, int Level)>();
            foreach (Term term in terms)
            {
                var args = new (string Text, int Level)[term.ArgsCount];
                for (int i = args.Length - 1; i >= 0; i--) args[i] = stack.Pop();
                if (term.Type == TermType.Operator && args.Length == 1)
                    stack.Push(("-" + Wrap(args[0], args[0].Level <= Unary), Unary));
                else if (term.Type == TermType.Operator && args.Length == 2)
                {
                    int p = Precedence.GetValueOrDefault(term.Text, Unary);
                    bool right = term.Text == "^";
                    stack.Push((Wrap(args[0], right ? args[0].Level <= p : args[0].Level < p) + (term.Text == "≡" ? "=" : term.Text) +
                                Wrap(args[1], right ? args[1].Level < p : args[1].Level <= p), p));
                }
                else if (args.Length > 0 || term.Type == TermType.Function)
                    stack.Push((term.Text + "(" + string.Join(", ", args.Select(a => a.Text)) + ")", Atom));
                else
                    stack.Push((term.Text, term.Text.StartsWith("-") ? Unary : Atom));
            }
            return string.Join(" ", stack.Reverse().Select(s => s.Text));
        }

        static string Wrap((string Text, int Level) arg, bool wrap) => wrap ? "(" + arg.Text + ")" : arg.Text;
    }
}
