/*
 * Calls the Updater program's non-public static Main through reflection and checks its exit codes:
 * -1 for fewer than four arguments, and 0 for a mode other than appupdate.
 */
using System.Reflection;

namespace CalendarView.Tests;

public class UpdaterTests
{
    private static int RunUpdater(params string[] args)
    {
        var main = Assembly.Load("Updater").GetType("Updater.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        return (int)main.Invoke(null, new object[] { args })!;
    }

    [Fact]
    public void Updater_needs_four_arguments_and_ignores_other_modes()
    {
        Assert.Equal(-1, RunUpdater("appupdate", "setup.exe", "app.exe"));
        Assert.Equal(0, RunUpdater("other", "setup.exe", "app.exe", ""));
    }
}
