/*
 * Checks the log filter that hides Unity log messages tagged [DbsContentApi] whose text matches
 * one of the pipe-separated HiddenMessages entries. It also checks that an edited setting is read
 * again when the plugin restarts. Game.Mark and Game.LogSince limit each check to what was logged
 * during the test.
 */
using System.IO;
using System.Text.RegularExpressions;
using QuietLogs;
using UnityEngine;
using Xunit;

namespace Tests;

public class QuietLogsTests : GameTest
{
    private const string Notice = "Hiding DB's Content API material messages (set in IxreRel.QuietLogs.cfg)";

    [Fact]
    public void HidesTaggedMaterialMessagesOnly()
    {
        long mark = Game.Mark();
        Debug.Log("[DbsContentApi] Could not find material: Rock");
        Debug.Log("[DbsContentApi] Loaded 3 items");
        // The same text without the tag is kept, so only tagged messages are filtered. Warnings
        // are filtered as well as plain messages.
        Debug.Log("Could not find material: Rock");
        Debug.LogWarning("[DbsContentApi] Unique material names: Rock, Sand");

        string log = Game.LogSince(mark);
        Assert.DoesNotContain("[DbsContentApi] Could not find material", log);
        Assert.DoesNotContain("Unique material names", log);
        Assert.Contains("[Info: Unity Log] [DbsContentApi] Loaded 3 items", log);
        Assert.Contains("[Info: Unity Log] Could not find material: Rock", log);
        // The notice is written once for the whole log, not once per hidden message.
        Assert.Single(Regex.Matches(File.ReadAllText(Game.LogPath), Regex.Escape(Notice)));
        Assert.Contains("HiddenMessages = Could not find material:|Unique material names:",
            File.ReadAllText(Game.ConfigFile("IxreRel.QuietLogs")));
    }

    [Fact]
    public void EditedSettingIsUsedAtNextStart()
    {
        string cfg = Game.ConfigFile("IxreRel.QuietLogs");
        string original = File.ReadAllText(cfg);
        try
        {
            // The setting gets one real entry and one blank entry. The blank entry must not hide
            // everything, as the material message that still shows proves.
            File.WriteAllText(cfg, Regex.Replace(original, "HiddenMessages = .*", "HiddenMessages = Loaded |  "));
            Game.Restart<QuietLogsPlugin>("IxreRel.QuietLogs");
            long mark = Game.Mark();
            Debug.Log("[DbsContentApi] Loaded 3 items");
            Debug.Log("[DbsContentApi] Could not find material: Rock");
            string log = Game.LogSince(mark);
            Assert.DoesNotContain("Loaded 3 items", log);
            Assert.Contains("[DbsContentApi] Could not find material: Rock", log);

            // An empty setting hides nothing.
            File.WriteAllText(cfg, Regex.Replace(original, "HiddenMessages = .*", "HiddenMessages = "));
            Game.Restart<QuietLogsPlugin>("IxreRel.QuietLogs");
            mark = Game.Mark();
            Debug.Log("[DbsContentApi] Could not find material: Rock");
            Assert.Contains("[DbsContentApi] Could not find material: Rock", Game.LogSince(mark));
        }
        finally
        {
            // The original file is restored and the plugin restarted even when an assertion fails,
            // so later tests see the default filter.
            File.WriteAllText(cfg, original);
            Game.Restart<QuietLogsPlugin>("IxreRel.QuietLogs");
        }
    }
}
