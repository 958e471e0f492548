// Stand-in for the worksheet host: the descriptions a plug-in gives of its functions.
namespace SMath.Manager
{
    public enum FunctionSections { None, Unknown }

    /// <summary>Kinds of argument; a plug-in may add them together, as text.</summary>
    public static class ArgumentSections
    {
        public const string Boolean = "Boolean", Default = "Default", Expression = "Expression", General = "General",
            Integer = "Integer", Interval_Optional = "Interval_Optional", Matrix = "Matrix", NotConvertable = "NotConvertable",
            NotPrecompilable = "NotPrecompilable", Open = "Open", Range = "Range", RealNumber = "RealNumber",
            ScalarOrPoint = "ScalarOrPoint", ScalarOrProgramOrIdentifier = "ScalarOrProgramOrIdentifier", Simple = "Simple",
            SystemOfEquations = "SystemOfEquations", Vector = "Vector";
    }

    public class ArgumentInfo
    {
        public ArgumentInfo(string section) { }
    }

    /// <summary>What the host lists of a function: its name, description and arguments.</summary>
    public class TermInfo
    {
        public TermInfo(string text, SMath.Math.TermType type, string description, FunctionSections section, bool canBeUsed,
                        params ArgumentInfo[] arguments)
        {
        }
    }
}
