/*
 * Routes a call from the host to a solver through one ordered table of paired checks and
 * evaluators. TermsHandled is a separate list, so a form it names is only served when some
 * handler's IsSupport also accepts that root.
 */
using System;
using SMath.Manager;
using SMath.Math;
using NonlinearSolvers.Primitives;

namespace NonlinearSolvers
{
    /// <summary>
    /// The plug-in: the class the host creates. It lists every function form the handlers describe
    /// and hands a call to the first handler whose IsSupport takes it.
    /// </summary>
    public class NonlinearSolversPlugin
    {
        /// <summary>
        /// Same shape as every handler's LowLevelEvaluation; context and result go by reference so
        /// the handler can replace the store and set the result.
        /// </summary>
        delegate bool Evaluation(Term root, Term[][] args, ref Store context, ref Term[] result);

        /// <summary>
        /// Order matters: a root that two IsSupport checks accept always goes to the earlier entry.
        /// </summary>
        static readonly (Func<Term, bool> IsSupport, Evaluation Evaluate)[] handlers =
        {
            (BDQRF.IsSupport, BDQRF.LowLevelEvaluation),
            (NewtonRaphson.IsSupport, NewtonRaphson.LowLevelEvaluation),
            (NewtonRaphson_CD.IsSupport, NewtonRaphson_CD.LowLevelEvaluation),
            (NewtonMethod_CD.IsSupport, NewtonMethod_CD.LowLevelEvaluation),
            (NelderMead.IsSupport, NelderMead.LowLevelEvaluation),
            (Maximize.IsSupport, Maximize.LowLevelEvaluation),
            (Minimize.IsSupport, Minimize.LowLevelEvaluation),
            (Test.IsSupport, Test.LowLevelEvaluation),
        };

        /// <summary>
        /// A new array on every read. It is built from the handlers' GetTermInfos methods and is
        /// never checked against the table above.
        /// </summary>
        public TermInfo[] TermsHandled => new[]
        {
            BDQRF.GetTermInfos_3(), BDQRF.GetTermInfos_4(), BDQRF.GetTermInfos_5(), BDQRF.GetTermInfos_9(),
            NewtonRaphson.GetTermInfos_2(), NewtonRaphson.GetTermInfos_3(), NewtonRaphson.GetTermInfos_4(), NewtonRaphson.GetTermInfos_8(),
            NewtonRaphson_CD.GetTermInfos_2(), NewtonRaphson_CD.GetTermInfos_3(), NewtonRaphson_CD.GetTermInfos_4(),
            NewtonRaphson_CD.GetTermInfos_5(), NewtonRaphson_CD.GetTermInfos_9(),
            NewtonMethod_CD.GetTermInfos_2(), NewtonMethod_CD.GetTermInfos_3(), NewtonMethod_CD.GetTermInfos_4(), NewtonMethod_CD.GetTermInfos_8(),
            NewtonMethod_CD.GetTermInfos_GSS_2(), NewtonMethod_CD.GetTermInfos_GSS_3(), NewtonMethod_CD.GetTermInfos_GSS_4(),
            NewtonMethod_CD.GetTermInfos_GSS_8(),
            NelderMead.GetTermInfos_2(), NelderMead.GetTermInfos_3(), NelderMead.GetTermInfos_6(), NelderMead.GetTermInfos_10(),
            Maximize.GetTermInfos_2(), Maximize.GetTermInfos_3(), Maximize.GetTermInfos_4(),
            Minimize.GetTermInfos_2(), Minimize.GetTermInfos_3(), Minimize.GetTermInfos_4(),
            Test.GetTermInfos(),
        };

        /// <summary>The result of the handler that takes the call; false, with no result, when none does.</summary>
        public bool TryEvaluate(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // The chosen handler's own return value is passed on. A handler that accepts the root
            // but returns false ends the search, and later handlers are never tried.
            foreach (var handler in handlers)
                if (handler.IsSupport(root)) return handler.Evaluate(root, args, ref context, ref result);
            return false;
        }
    }
}
