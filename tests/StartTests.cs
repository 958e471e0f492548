/*
 * Checks that the plug-in lists 32 function forms and hands a call only to a handler that takes
 * it, leaving BDQRF with two arguments, TEST() and Solve unhandled. It also checks that Maximize
 * and Minimize return the quoted under-development text.
 */
using NonlinearSolvers;
using Xunit;

public class StartTests
{
    [Fact]
    public void ListsEveryFunctionForm_HandsACallToTheHandlerThatTakesIt_AndLeavesAnyOtherUnhandled()
    {
        Assert.Equal(32, new NonlinearSolversPlugin().TermsHandled.Length);
        Assert.Equal("mat(x, y, 2, 1)", Host.Run("TEST(mat(x, y, 2, 1)=mat(1, 2, 2, 1))"));
        Assert.Null(Host.Run("BDQRF(x, 1)"));
        Assert.Null(Host.Run("TEST()"));
        Assert.Null(Host.Run("Solve(x, 1)"));
    }

    [Theory]
    [InlineData("Maximize(x^2, x=1)")]
    [InlineData("Minimize(x^2, x=1, 0, 0)")]
    public void PlaceholdersAnswerThatTheyAreUnderDevelopment(string call)
    {
        Assert.Equal("\"under development :)\"", Host.Run(call));
    }
}
