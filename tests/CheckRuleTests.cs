/*
 * Tests each kind of step check by building objects, layers, command records or typed answers,
 * then evaluating a JSON spec. Each test asserts whether the check passes and that its Detail
 * contains the expected wording. Most tests first empty the shared document, and the tests that
 * change layers, units or tolerance put them back. StepState.Capture takes a snapshot before a
 * change, and checks such as created and moved measure what happened after it. A lesson id, when
 * given, picks which lesson's exercise objects and layers a tagged lookup sees.
 */
using System;
using System.Linq;
using System.Text.Json;
using LearnRhino9;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

// The checks as the session runs them (Checks.Evaluate with a context like RunCheck's), on objects
// added to the stand-in's document. Specs are written with ' for ".
public class CheckRuleTests
{
    static RhinoDoc Doc => DocKit.Doc;
    static Point3d P(double x, double y, double z = 0) => new Point3d(x, y, z);
    static Curve Line(Point3d a, Point3d b) => new LineCurve(a, b);
    static Curve Circle(double r, double x = 0) => new ArcCurve(new Circle(new Plane(P(x, 0), Vector3d.ZAxis), r));

    /// <summary>
    /// Tol comes from the model tolerance times ten, but is never below 0.01. A tolerance of 0.001
    /// gives 0.01 and one of 0.1 gives 1. A null lesson leaves the check without a lesson.
    /// </summary>
    static CheckResult Eval(string spec, StepState state = null, string answer = null, string lesson = null) =>
        Checks.Evaluate(JsonDocument.Parse(spec.Replace('\'', '"')).RootElement, new CheckContext
        {
            Doc = Doc, State = state ?? new StepState(), Answer = answer, Lesson = DocKit.S.FindLesson(lesson),
            Tol = Math.Max(0.01, Doc.ModelAbsoluteTolerance * 10),
        });

    static void Is(bool ok, string detail, CheckResult r)
    {
        // The detail is checked first, so a failure shows the wording that was actually produced.
        Assert.Contains(detail, r.Detail);
        Assert.Equal(ok, r.Ok);
    }

    static int Layer(string name, System.Drawing.Color colour, Guid parent = default)
    {
        // A nested layer's path joins the parent's full path and the name with "::".
        var path = parent == default ? name : Doc.Layers.FindId(parent).FullPath + "::" + name;
        int i = Doc.Layers.FindByFullPath(path, -1);
        // Reuses a layer that already exists at that path, so repeated runs don't add duplicates.
        return i >= 0 ? i : Doc.Layers.Add(new Layer { Name = name, Color = colour, ParentLayerId = parent });
    }

    [Fact]
    public void CreatedCountsOnlyWhatWasMadeSinceTheStepBeganAndNamesTheNearestMiss()
    {
        DocKit.Empty();
        DocKit.Add(Circle(5));
        // The snapshot is taken after the first radius-5 circle, so that circle never counts.
        var state = StepState.Capture(Doc);
        const string spec = "{'type':'created','kind':'curve','label':'circles','where':{'radius':5}}";
        Is(false, "New circles: found 0, need one.", Eval(spec, state));
        DocKit.Add(Circle(4));
        // A new circle of the wrong radius is named as the nearest miss.
        Is(false, "Nearest miss: radius 4 (want 5)", Eval(spec, state));
        DocKit.Add(Circle(5, 20));
        Is(true, "Found 1 circle.", Eval(spec, state));
    }

    [Theory]
    [InlineData("{'type':'exists','kind':'brep','where':{'bboxSize':[10,10,10]}}", true, "Found 1 ")]
    [InlineData("{'type':'exists','kind':'brep','where':{'bboxSize':[10,10,5]}}", false, "sized 10 x 10 x 10")]
    [InlineData("{'type':'exists','kind':'curve','where':{'radius':5}}", true, "Found 1 curve.")]
    [InlineData("{'type':'exists','kind':'curve','where':{'radius':2.5,'center':[20,0,0]}}", false, "radius 5 (want 2.5). That's twice the size")]
    [InlineData("{'type':'exists','kind':'curve','where':{'radius':5,'center':[0,0,0]}}", false, "centre at 20,0,0 (want 0,0,0)")]
    [InlineData("{'type':'exists','kind':'polyline','where':{'vertices':[[0,0,0],[10,0,0],[10,10,0],[0,10,0]]}}", true, "Found 1 ")]
    [InlineData("{'type':'exists','kind':'polyline','where':{'vertices':[[0,0,0],[10,0,0],[10,20,0],[0,10,0]]}}", false, "a polyline with corners")]
    [InlineData("{'type':'exists','where':{'layer':'RuleWalls'}}", true, "Found 1 ")]
    [InlineData("{'type':'exists','kind':'line','where':{'layer':'RuleDoors'}}", false, "a line on layer RuleWalls, not RuleDoors")]
    [InlineData("{'type':'exists','kind':'curve','where':{'closed':true},'count':2}", true, "Found 2 ")]
    [InlineData("{'type':'exists','kind':'line','where':{'closed':true}}", false, "a line that is open")]
    [InlineData("{'type':'exists','kind':'curve','count':1}", false, "curves: found 3, need 1.")]
    [InlineData("{'type':'exists','tag':'gone'}", false, "The exercise objects aren't in the model.")]
    public void ExistsCountsObjectsThatMeetEveryWhereField(string spec, bool ok, string detail)
    {
        DocKit.Empty();
        DocKit.Add(DocKit.Box(0, 0, 0, 10, 10, 10));
        DocKit.Add(Circle(5, 20));
        DocKit.Add(new PolylineCurve(new[] { P(0, 0), P(10, 0), P(10, 10), P(0, 10), P(0, 0) }));
        // The fixture is a 10 box, a radius-5 circle centred at 20,0,0, a closed 10 by 10 square
        // polyline, and a line on layer RuleWalls.
        DocKit.Add(Line(P(0, -5), P(10, -5)), layer: Layer("RuleWalls", System.Drawing.Color.Gray));
        Is(ok, detail, Eval(spec));
    }

    [Fact]
    public void MovedFollowsTheTaggedObjectFromItsStartAndCatchesACopyLeftBehind()
    {
        DocKit.Empty();
        var box = DocKit.Add(DocKit.Box(0, 0, 0, 10, 10, 10), "box", "L1-04");
        var state = StepState.Capture(Doc);
        const string spec = "{'type':'moved','tag':'box','delta':[0,20,0]}";
        // The move is measured from where the tagged object was when the snapshot was taken.
        Is(false, "It hasn't moved yet: it needs to move by 0,20,0.", Eval(spec, state, lesson: "L1-04"));
        Doc.Objects.Transform(Doc.Objects.FindId(box), Transform.Translation(new Vector3d(0, 5, 0)));
        Is(false, "Largest move so far: 0,5,0.", Eval(spec, state, lesson: "L1-04"));
        Doc.Objects.Transform(Doc.Objects.FindId(box), Transform.Translation(new Vector3d(0, 15, 0)));
        // 5 and then 15 add up to the 20 wanted.
        Is(true, "Moved by 0,20,0.", Eval(spec, state, lesson: "L1-04"));
        // Under another lesson, the box tagged for L1-04 is not found.
        Is(false, "aren't in the model", Eval(spec, state, lesson: "L1-05"));
        DocKit.Add(DocKit.Box(0, 0, 0, 10, 10, 10), "box", "L1-04");
        // A fresh untagged-position copy left at the start makes all:true fail even though the
        // first box moved.
        Is(false, "Only some of it has moved, or a copy is left behind.", Eval("{'type':'moved','tag':'box','all':true}", state, lesson: "L1-04"));
    }

    [Fact]
    public void SelectionWantsTheRightObjectsAndNothingElse()
    {
        DocKit.Empty();
        var box = DocKit.Add(DocKit.Box(0, 0, 0, 1, 1, 1), "box");
        var line = DocKit.Add(Line(P(0, 0), P(1, 0)));
        Doc.Objects.Select(box);
        Is(true, "1 selected.", Eval("{'type':'selection','tag':'box'}"));
        Doc.Objects.Select(line);
        // By default, any other selected object fails the check; only:false allows extras.
        Is(false, "Selected: 1 of the right objects and 1 other. Want at least 1 ", Eval("{'type':'selection','tag':'box'}"));
        Is(true, "1 selected.", Eval("{'type':'selection','tag':'box','only':false}"));
        Is(false, "2 objects are still selected.", Eval("{'type':'selection','count':0}"));
        Doc.Objects.UnselectAll();
        Is(true, "Nothing is selected.", Eval("{'type':'selection','count':0}"));
    }

    [Fact]
    public void CommandWantsAFinishedRunAndNamesOnlyCommandsRhinoHas()
    {
        var state = new StepState();
        state.Commands.Add(new CmdRecord { Name = "Line", Success = false });
        // A run that did not finish fails by default, and the detail mentions that Esc cancels.
        Is(false, "Run the Line command and finish it. Esc cancels it", Eval("{'type':'command','name':'Line'}", state));
        // Names match without regard to case, and result 'any' also accepts an unfinished run.
        Is(true, "You ran Line.", Eval("{'type':'command','name':'line','result':'any'}", state));
        // The unknown NoSuchCmd is left out of the message, so only Circle is named.
        Is(false, "Run the Circle command and finish it.", Eval("{'type':'command','names':['NoSuchCmd','Circle']}", state));
        state.Commands.Add(new CmdRecord { Name = "Line", Success = true });
        Is(true, "You ran Line.", Eval("{'type':'command','names':['Polyline','Line']}", state));
    }

    [Fact]
    public void AnswerTakesAChoiceAValueWithinToleranceOrOneComputedFromTheModel()
    {
        const string choice = "{'type':'answer','choices':['Circle','Sphere'],'correct':'Sphere'}";
        // Whitespace alone counts as no answer, not as a wrong one.
        Is(false, "Choose an answer, then press Submit.", Eval(choice, answer: " "));
        Is(true, "Correct: Sphere.", Eval(choice, answer: "sphere"));
        var wrong = Eval(choice, answer: "Circle");
        Is(false, "Not quite.", wrong);
        // WrongAnswer separates a real wrong answer from a missing one.
        Assert.True(wrong.WrongAnswer);
        // The number is taken out of surrounding words: 30.4 is within 0.5 of 30, while 30.6 is
        // not.
        Is(true, "Correct. The answer is 30.", Eval("{'type':'answer','value':30,'tol':0.5}", answer: "about 30.4 mm"));
        Assert.True(Eval("{'type':'answer','value':30,'tol':0.5}", answer: "30.6").WrongAnswer);
        // Without tol, the default lets 1004 pass for 1000 and makes 1006 wrong.
        Is(true, "Correct.", Eval("{'type':'answer','value':1000}", answer: "1004"));
        Assert.True(Eval("{'type':'answer','value':1000}", answer: "1006").WrongAnswer);
        Is(false, "Type a number.", Eval("{'type':'answer','value':1}", answer: "many"));
        DocKit.Empty();
        const string computed = "{'type':'answer','compute':{'length':'rail'}}";
        Is(false, "aren't in the model", Eval(computed, answer: "30", lesson: "L1-04"));
        DocKit.Add(Line(P(0, -20), P(30, -20)), "rail", "L1-04");
        // The expected value is the length of the object tagged rail, 30 here.
        Is(true, "Correct. The length is 30.", Eval(computed, answer: "30", lesson: "L1-04"));
        Assert.True(Eval(computed, answer: "20", lesson: "L1-04").WrongAnswer);
    }

    [Fact]
    public void NoDuplicatesFindsStackedCopiesReversedOnesToo()
    {
        DocKit.Empty();
        DocKit.Add(Line(P(0, 0), P(10, 0)));
        DocKit.Add(Line(P(0, 5), P(10, 5)));
        Is(true, "No duplicates.", Eval("{'type':'noduplicates'}"));
        Is(false, "2 objects left. Expected 3.", Eval("{'type':'noduplicates','count':3}"));
        DocKit.Add(Line(P(10, 0), P(0, 0)));
        // The line drawn from 10,0 to 0,0 matches the first line even though it runs the other
        // way.
        Is(false, "1 duplicate object still in the model.", Eval("{'type':'noduplicates'}"));
    }

    [Fact]
    public void LayerFindsTheLessonsOwnLayerFirstAndChecksItsSettings()
    {
        DocKit.Empty();
        int top = Layer("RuleRoof", System.Drawing.Color.Red);
        var root = Doc.Layers[Layer(Exercise.ParentLayer, System.Drawing.Color.Blue)].Id;
        // RuleEaves exists only under the two lessons' own layers: yellow for L1-05 and green for
        // L1-04.
        foreach (var (id, colour) in new[] { ("L1-05", System.Drawing.Color.Yellow), ("L1-04", System.Drawing.Color.Green) })
            Layer("RuleEaves", colour, Doc.Layers[Layer(Exercise.LayerName(DocKit.S.FindLesson(id)), colour, root)].Id);
        Doc.Layers.SetCurrentLayerIndex(top, true);
        Is(true, "Layer RuleRoof is set up.", Eval("{'type':'layer','name':'RuleRoof','color':'red','current':true}"));
        Is(false, "RuleRoof is red. Make it blue.", Eval("{'type':'layer','name':'RuleRoof','color':'blue'}"));
        // With lesson L1-04, the check finds that lesson's green RuleEaves.
        Is(false, "RuleEaves is green. Make it yellow.", Eval("{'type':'layer','name':'RuleEaves','color':'yellow'}", lesson: "L1-04"));
        // Without a lesson, the nested RuleEaves layers are not found.
        Is(false, "There's no layer called RuleEaves yet.", Eval("{'type':'layer','name':'RuleEaves'}"));
        Is(false, "Make RuleEaves the current layer.", Eval("{'type':'layer','name':'RuleEaves','current':true}", lesson: "L1-05"));
        Is(false, "The layer RuleRoof still exists.", Eval("{'type':'layer','name':'RuleRoof','exists':false}"));
        Is(false, "There's no layer called RuleAttic yet.", Eval("{'type':'layer','name':'RuleAttic'}"));
        Is(true, "No layer called RuleAttic.", Eval("{'type':'layer','name':'RuleAttic','exists':false}"));
        // Makes layer 0 current again so later tests don't start on RuleRoof.
        Doc.Layers.SetCurrentLayerIndex(0, true);
    }

    [Fact]
    public void UnitsCheckTheSystemAndTheLargestTolerance()
    {
        TestRhino.Start();
        try
        {
            Doc.ModelUnitSystem = UnitSystem.Millimeters;
            const string spec = "{'type':'units','system':'millimeters','maxTolerance':0.01}";
            Is(true, "Model units are Millimeters, tolerance 0.001.", Eval(spec));
            Doc.ModelAbsoluteTolerance = 0.1;
            // 0.1 is above the 0.01 maximum, so the check fails.
            Is(false, "The absolute tolerance is 0.1. Set it to 0.01 or smaller", Eval(spec));
            Doc.ModelUnitSystem = UnitSystem.Inches;
            Is(false, "Model units are Inches. Set them to millimeters.", Eval(spec));
        }
        finally { Doc.ModelUnitSystem = UnitSystem.Millimeters; Doc.ModelAbsoluteTolerance = 0.001; }
    }

    [Fact]
    public void AllWantsEveryCheckAndAnyOneGivingTheFirstFailure()
    {
        TestRhino.Start();
        const string pass = "{'type':'answer','value':1}", a = "{'type':'layer','name':'RuleNoA'}", b = "{'type':'layer','name':'RuleNoB'}";
        // all stops at the first failing check, so its detail names RuleNoA rather than RuleNoB.
        Is(false, "RuleNoA", Eval("{'type':'all','checks':[" + pass + "," + a + "," + b + "]}", answer: "1"));
        Is(true, "Correct.", Eval("{'type':'all','checks':[" + pass + "," + pass + "]}", answer: "1"));
        // When every option fails, any reports the first failure.
        Is(false, "RuleNoA", Eval("{'type':'any','checks':[" + a + "," + b + "]}"));
        Is(true, "Correct.", Eval("{'type':'any','checks':[" + a + "," + pass + "]}", answer: "1"));
        // An empty list fails instead of passing.
        Is(false, "Nothing to check.", Eval("{'type':'any','checks':[]}"));
    }

    [Fact]
    public void SetUpClearsAnEarlierExercisesHiddenAndLockedObjects()
    {
        DocKit.Empty();
        var lesson = DocKit.S.FindLesson("L1-04");
        Assert.True(Exercise.Build(Doc, lesson, out _));
        var before = Doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).ToList();
        Doc.Objects.Hide(before.First(o => o.Attributes.GetUserString("lr9.tag") == "ball").Id, true);
        Doc.Objects.Lock(before.First(o => o.Attributes.GetUserString("lr9.tag") == "box").Id, true);
        // A hidden exercise object fails the check and gets its own message.
        Is(false, "The exercise objects are hidden, or on a layer that's off.", Eval("{'type':'exists','tag':'ball'}", lesson: "L1-04"));
        int li = Doc.Layers.FindByFullPath(Exercise.LayerPath(lesson), -1);
        var layer = Doc.Layers[li];
        layer.IsLocked = true; layer.IsVisible = false;
        Doc.Layers.Modify(layer, li, true);
        // Building again has to work even though the lesson's layer is now locked and off.
        Assert.True(Exercise.Build(Doc, lesson, out _));
        var after = Doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }).ToList();
        Assert.Equal(4, after.Count);
        // HiddenObjects includes hidden objects in the count, so these 4 are all new and the
        // earlier hidden and locked ones are gone.
        Assert.Empty(after.Select(o => o.Id).Intersect(before.Select(o => o.Id)));
        // Excluding locked objects still counts 4, so none of the rebuilt objects is locked.
        Assert.Equal(4, Doc.Objects.GetObjectList(new ObjectEnumeratorSettings { LockedObjects = false }).Count());
    }

    [Fact]
    public void BlockInstancesPutTheBasePointAtEachPlaceAndTurnAboutIt()
    {
        DocKit.Empty();
        var op = TestHome.Json("{'op':'block','name':'RulePost','base':[10,0,0],'items':[{'op':'box','min':[10,0,0],'max':[12,2,5]}],'at':[[30,0,0]],'angle':90}");
        // With one place in 'at', the block op adds exactly one instance.
        var xf = ((InstanceObject)Doc.Objects.FindId(Exercise.AddOp(Doc, "block", op, new ObjectAttributes()).Single())).InstanceXform;
        // The base point and (12,0,0), as the definition keeps them, land at the place and a quarter turn about it.
        Assert.True(xf.Apply(Point3d.Origin).DistanceTo(P(30, 0)) < 1e-9, xf.Apply(Point3d.Origin).ToString());
        Assert.True(xf.Apply(P(2, 0)).DistanceTo(P(30, 2)) < 1e-9, xf.Apply(P(2, 0)).ToString());
    }
}
