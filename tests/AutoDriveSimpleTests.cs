using System;
using System.IO;
using GTA;
using Xunit;

// The stand-in's world is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AutoDriveSimpleTests : IDisposable
{
    private readonly StringWriter output = new StringWriter();
    private readonly string previousDirectory = Environment.CurrentDirectory;
    private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public AutoDriveSimpleTests()
    {
        Sim.Reset();
        Sim.Out = output;
        Directory.CreateDirectory(Path.Combine(directory, "scripts"));
        Environment.CurrentDirectory = directory;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = previousDirectory;
        Directory.Delete(directory, true);
    }

    // Writes a file of the script's scripts/ folder.
    private void Write(string name, params string[] lines) => File.WriteAllLines(Path.Combine("scripts", name), lines);

    // Creates the script as the host does, then runs host commands; returns what they printed.
    private string Start(params string[] lines)
    {
        new AutoDriveSimple();
        return Run(lines);
    }

    private string Run(params string[] lines)
    {
        output.GetStringBuilder().Clear();
        foreach (string line in lines)
        {
            Host.Execute(line);
        }

        return output.ToString();
    }

    [Fact]
    public void StartShowsHowManyRoadNodesAndParkingSpotsItLoaded()
    {
        Write("paths.csv", "x,y,z,speed", "0,0,0,1", "100.5,20,0,3", "bad,0,0,1");
        Write("cargens.csv", "x,y,z,heading,radius", "10,10,0,90,4", "20,10,0,-90,2", "5,5", "not,a,row,0,4");

        new AutoDriveSimple();

        Assert.Contains("Subtitle: Loaded: 2 road nodes | 2 parking spots", output.ToString());
    }

    [Fact]
    public void WanderIssuesTheWanderTaskAndTicksDoNotReplaceIt()
    {
        string printed = Start("car 0 0 0", "press F9", "tick 2000", "tick 2000");

        string wandering = printed.Substring(printed.IndexOf("TASK_VEHICLE_DRIVE_WANDER(1, 2,"));
        Assert.DoesNotContain("TASK_VEHICLE_DRIVE_TO_COORD", wandering);
        Assert.DoesNotContain("Destination reached", wandering);
        Assert.Equal(2, wandering.Split(new[] { "SET_DRIVE_TASK_CRUISE_SPEED" }, StringSplitOptions.None).Length - 1);
    }
}
