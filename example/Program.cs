// Does the host's part and no more: reads one call in the text form, hands it to the plug-in and
// prints the result in the text form, or the error's message.
using System;
using SMath.Math;

Term[] call = TermsConverter.ToTerms(args[0]);
Term root = call[^1];
Store context = new EvaluationContext().CreateStore();
Term[] result = null;
try
{
    if (new NonlinearSolvers.NonlinearSolversPlugin().TryEvaluate(root, Expression.Split(call, call.Length - 1), ref context, ref result))
    {
        Console.WriteLine(TermsConverter.ToString(result));
        return 0;
    }
    Console.WriteLine($"No function takes {root.Text} with {root.ArgsCount} arguments.");
}
catch (Exception e)
{
    Console.WriteLine(e.Message);
}
return 1;
