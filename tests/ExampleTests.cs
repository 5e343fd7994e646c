/*
 * Runs the example's entry point with argument "1" on a new opened scene, capturing the console,
 * and expects two graphs plus a one-second status line.
 */
using Warudo.Core;
using Warudo.Core.Scenes;
using Xunit;

public class ExampleTests
{
    [Fact]
    public void TheStartRunsThePluginAndPrintsOnceASecond()
    {
        Context.OpenedScene = new Scene();
        var output = Host.Capture(() => typeof(Humanoid).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "1" } }));
        Assert.Equal(2, Context.OpenedScene.Graphs.Count);
        Assert.Matches(@"  1s ● Running \(Port: \d+\) \| \S.* \| actors: None \| props: None\n     hips \(", output);
    }
}
