using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
    /// <summary>
    /// The table of a solver's passes: a header row of strings, then a row a pass. Lines added with
    /// save on are also written, tab-separated, to the text file "worksheet.title.txt" beside the
    /// worksheet, or "title.txt" in the working folder for a worksheet with no file name.
    /// </summary>
    public class Summary
    {
        readonly string path;
        readonly List<Term[][]> rows = new List<Term[][]>();

        public Summary(string title, string fileName)
        {
            path = (string.IsNullOrEmpty(fileName) ? "" : Path.ChangeExtension(fileName, null) + ".") + title + ".txt";
        }

        public void AddLine(string[] header, bool save)
        {
            rows.Add(header.Select(h => new[] { new Term("\"" + h + "\"", TermType.Operand, 0) }).ToArray());
            if (save) File.WriteAllText(path, string.Join("\t", header) + Environment.NewLine);
        }

        public void AddLine(EvaluationContext scope, Term[][] row, bool save)
        {
            rows.Add(row);
            if (save) File.AppendAllText(path, string.Join("\t", row.Select(TermsConverter.ToString)) + Environment.NewLine);
        }

        public Term[] GetMatrix()
        {
            int cols = rows.Count > 0 ? rows[0].Length : 0;
            var terms = rows.SelectMany(row => row.SelectMany(cell => cell)).ToList();
            terms.AddRange(new[] { SharedFunctions.number(rows.Count), SharedFunctions.number(cols), new Term(Functions.Mat, TermType.Function, rows.Count * cols + 2) });
            return terms.ToArray();
        }
    }
}
