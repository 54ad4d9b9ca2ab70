/*
 * Tests that wrLog appends one line per call when bNewFile is false and replaces the file's
 * content when it is true.
 */
using System.IO;
using FlashTBT_100;
using Xunit;

public class LogFileTests
{
    [Fact]
    public void WrLogAppendsLinesAndStartsANewFile()
    {
        // GetTempFileName creates an empty file, so exactly the two appended lines follow.
        var eLog = new LogFile("FlashTBT") { mLogFile = Path.GetTempFileName() };
        try
        {
            eLog.wrLog("Current NVM Version is : 43.02", false);
            eLog.wrLog("File Native Express Mode: Enabled", false);
            string[] lines = File.ReadAllLines(eLog.mLogFile);
            Assert.Equal(2, lines.Length);
            // EndsWith skips the time stamp that opens each line.
            Assert.EndsWith("[FlashTBT] Current NVM Version is : 43.02", lines[0]);
            Assert.EndsWith("[FlashTBT] File Native Express Mode: Enabled", lines[1]);

            // True rewrites the file, leaving only this line.
            eLog.wrLog("new run", true);
            Assert.EndsWith("[FlashTBT] new run", Assert.Single(File.ReadAllLines(eLog.mLogFile)));
        }
        finally
        {
            File.Delete(eLog.mLogFile);
        }
    }
}
