using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NonlinearSolvers;
using SMath.Math;

/// <summary>Does the host's part, as the example does: a call in the text form through the plug-in class.</summary>
static class Host
{
    /// <summary>The result in the text form; null when no handler takes the call.</summary>
    public static string Run(string call, string fileName = "")
    {
        Term[] terms = TermsConverter.ToTerms(call);
        Store context = new EvaluationContext().CreateStore();
        context.FileName = fileName;
        Term[] result = null;
        bool handled = new NonlinearSolversPlugin().TryEvaluate(terms[^1], Expression.Split(terms, terms.Length - 1), ref context, ref result);
        return handled ? TermsConverter.ToString(result) : null;
    }

    /// <summary>The numbers of a result in the text form, in order.</summary>
    public static double[] Numbers(string text) =>
        Regex.Matches(text, @"-?\d+(\.\d+)?(E[-+]?\d+)?").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>A worksheet file name in a new folder, for the summaries a run saves beside it.</summary>
    public static string Worksheet() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "sheet.sm");
}
