/*
 * Checks that Exercise.LayerName joins a lesson's id and title, keeping the id's dot but dropping
 * '/' and '!'.
 */
using LearnRhino9;
using Xunit;

public class LessonTests
{
    [Fact]
    public void LayerNameKeepsIdAndTitleAndDropsWhatALayerCannotHold()
    {
        var lesson = new Lesson { Id = "3.2", Title = "Curves / Lines, Arcs!" };
        Assert.Equal("3.2 Curves Lines Arcs", Exercise.LayerName(lesson));
    }
}
