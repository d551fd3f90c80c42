/*
 * Checks the text helpers. AiText.Plain turns markdown into plain text. AiTutor.Clean and
 * BuildPrompt shape a one-line prompt. Checks.NumberCandidates and TryParsePoint read typed
 * numbers, Checks.Evaluate judges typed answers, and Checks.Singular reads a plural label as
 * singular. Most tests call static helpers directly. The prompt test builds a session over a
 * one-lesson pack through TestHome.Session and opens its second step.
 */
using System.Linq;
using LearnRhino9;
using Xunit;
using static TestHome;

public class TextTests
{
    [Fact]
    public void PlainTurnsAnAgentsMarkdownIntoPlainText()
    {
        string md = "## Next step\r\n\r\n- Use **Box** or __Cylinder__, *then* join: a*b*c and 2*x* stay\n" +
                    "* see [the guide](https://x.org) or [https://y.org](https://y.org)\n---\n\n\n" +
                    "Type `Join`.\n```\n  **kept** as code\n```\n";
        // Heading and emphasis marks go, and starred words inside a term stay. Bullets become •. A
        // link shows its URL in parentheses unless its text already is the URL. The rule and extra
        // blank lines collapse to one blank line, CRLF becomes \n, and backticks go. Fenced code
        // keeps its stars and gains four spaces of indent: two become six.
        Assert.Equal("Next step\n\n• Use Box or Cylinder, then join: a*b*c and 2*x* stay\n" +
                     "• see the guide (https://x.org) or https://y.org\n\nType Join.\n      **kept** as code", AiText.Plain(md));
    }

    [Fact]
    public void CleanKeepsAPromptToOneQuotedCommandLine()
    {
        // The tab and the line break with its indent each become one space. Double quotes turn
        // single, the control character is dropped and the trailing space is trimmed.
        Assert.Equal("a 'b' cd", AiTutor.Clean("a\t\"b\"\r\n  c\u0001d "));
        // Longer input is cut to 3500 characters.
        Assert.Equal(3500, AiTutor.Clean(new string('y', 4000)).Length);
    }

    [Fact]
    public void PromptNamesWhereTheLearnerIsAndKeepsTheQuestionShort()
    {
        // The second step suggests Box|_Line, and the expected prompt names only Box.
        var s = Session(("p.json", "{'title':'Pack','order':50,'lessons':[{'id':'P1','title':'Boxes','guide':'Book',"
            + "'steps':[{'text':'Read.'},{'text':'Draw a \\'box\\'.','command':'Box|_Line','check':{'type':'command','name':'Box'}}]}]}"));
        var lesson = s.FindLesson("P1");
        // Index 1 is the second step, which the prompt reports as step 2 of 2.
        s.OpenLesson(lesson, 1, quiet: true);
        string p = AiTutor.BuildPrompt(s, "Why\n\"this\"?", false);
        Assert.Contains("My question: Why 'this'?", p);
        Assert.Contains("lesson P1 'Boxes' in the Pack course, based on Book. Step 2 of 2: Draw a 'box'. Suggested command: Box. " +
                        "The plug-in's own check says: waiting.", p);
        Assert.DoesNotContain('"', p);
        Assert.DoesNotContain('\n', p);
        lesson.Course.Order = 10;                   // an official guide's course
        // With the review flag set, the prompt asks for a review in place of the question.
        p = AiTutor.BuildPrompt(s, new string('x', 1300), true);
        Assert.Contains("Review what I've done", p);
        Assert.DoesNotContain("My question", p);
        Assert.Contains("lesson P1 'Boxes', which follows McNeel's Book.", p);
        // A question of 1300 characters keeps its first 1200 and gains "...".
        Assert.Contains(new string('x', 1200) + "...", AiTutor.BuildPrompt(s, new string('x', 1300), false));
    }

    /// <summary>
    /// Each expected string joins the readings with spaces in invariant form, so an empty string
    /// means no number was found.
    /// </summary>
    [Theory]
    [InlineData("3,5", "3.5")]                  // a single comma is a decimal point
    [InlineData("3,550 mm", "3.55 3550")]       // ... or groups thousands: both readings, decimal first
    [InlineData("1 234,5", "1234.5")]           // grouping by space
    [InlineData("1.234,56", "1234.56")]         // the last separator is the decimal point
    [InlineData("1,234.56", "1234.56")]
    [InlineData("1,234,567", "1234567")]
    [InlineData("1.234.567", "1234567")]
    [InlineData("It is 3,5.", "3.5")]           // a trailing separator is no decimal mark
    [InlineData("-2.5e3", "-2500")]
    [InlineData("12 34", "12")]                 // not a group of three: first number only
    [InlineData("about ten", "")]
    public void NumberCandidatesReadWhatALearnerMeant(string typed, string readings) =>
        Assert.Equal(readings, string.Join(" ", Checks.NumberCandidates(typed).Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture))));

    [Fact]
    public void APointNeedsAtLeastTwoNumbers()
    {
        Assert.True(Checks.TryParsePoint("2500 4700", out var p));
        Assert.Equal((2500.0, 4700.0, 0.0), (p.X, p.Y, p.Z));              // z is 0 when not given
        Assert.True(Checks.TryParsePoint("-800,900,5,7", out p));
        Assert.Equal((-800.0, 900.0, 5.0), (p.X, p.Y, p.Z));               // the first three only
        // One number is not enough for a point, and a blank entry fails.
        Assert.False(Checks.TryParsePoint("7 mm", out _));
        Assert.False(Checks.TryParsePoint(" ", out _));
    }

    [Theory]
    [InlineData("{'value':3550}", "3,550 mm", "pass")]      // either reading of an ambiguous entry
    [InlineData("{'value':200}", "201", "pass")]            // 0.5% of 200 either way
    [InlineData("{'value':200}", "201.5", "wrong")]
    [InlineData("{'value':200,'tol':2}", "201.5", "pass")]  // an explicit tolerance is absolute
    [InlineData("{'value':30,'supplementary':true}", "150", "pass")]
    [InlineData("{'value':30}", "150", "wrong")]
    [InlineData("{'correct':'Top'}", "top", "pass")]
    [InlineData("{'correct':'Top'}", "Front", "wrong")]
    [InlineData("{'accept':['Control point']}", "control-point", "pass")]
    [InlineData("{'value':1}", "one", "fail")]              // no number is not a wrong answer
    [InlineData("{'value':1}", " ", "fail")]
    public void AnswerCheckJudgesTypedAnswers(string spec, string typed, string verdict)
    {
        // Insert(1, ...) puts the type just after the opening brace, making each spec an answer
        // check.
        var r = Checks.Evaluate(Json(spec.Insert(1, "'type':'answer',")), new CheckContext { Answer = typed });
        // A miss counts as wrong only when a number was read. For example, 201 lies within 0.5% of
        // 200 (1), but 201.5 does not. With supplementary, 150 passes because 180 − 30 = 150.
        Assert.Equal(verdict, r.Ok ? "pass" : r.WrongAnswer ? "wrong" : "fail");
    }

    /// <summary>
    /// A preposition ends the part that is made singular, and words from "inside" on are left as
    /// they are.
    /// </summary>
    [Theory]
    [InlineData("red rectangles", "red rectangle")]
    [InlineData("boxes on layers", "box on layers")]        // a preposition starts the qualifier
    [InlineData("curves inside circles", "curve inside circles")]
    [InlineData("Halves", "Half")]
    [InlineData("NURBS curves", "NURBS curve")]          // an acronym keeps its form
    [InlineData("copies", "copy")]
    [InlineData("branches", "branch")]
    [InlineData("brass gas pipes", "brass gas pipe")]       // -ss and short words stay
    public void SingularReadsALabelForOne(string label, string one) => Assert.Equal(one, Checks.Singular(label));
}
