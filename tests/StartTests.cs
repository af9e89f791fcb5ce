/*
 * Checks that loading the mod writes its preferences file with one section and fifteen entries,
 * and logs a ready line. It then checks that an Enabled value turned off in that file is reported
 * as OFF on the next load.
 */
using System.IO;
using System.Linq;
using MelonLoader;
using Xunit;

namespace NpcPhysics.Tests;

public class StartTests : World
{
    [Fact]
    public void LoadingSavesEveryEntryAndASavedOffIsReportedOnTheNextLoad()
    {
        Load();
        var saved = File.ReadAllLines(MelonPreferences.FilePath);
        Assert.Equal("[EuphoriaStyleNPCs]", saved[0]);
        // Only lines holding " = " are counted, so the section header is not part of the fifteen.
        Assert.Equal(15, saved.Count(l => l.Contains(" = ")));
        Assert.Contains("[NPC Physics Overhaul] Version 1.1.0, build 2026-10-15 ready. Enabled=True", Log);
        Assert.DoesNotContain("OFF", Log);

        // The edit is made to the saved file itself, so the second load can only report OFF by
        // reading that file.
        File.WriteAllText(MelonPreferences.FilePath, File.ReadAllText(MelonPreferences.FilePath).Replace("Enabled = true", "Enabled = false"));
        Loader.Quit();
        Load();
        Assert.Contains("Enabled=False", Log);
        Assert.Contains("The saved Enabled setting is OFF.", Log);
    }
}
