/*
 * Checks that a PlayAreaManager built over a PlayArea.xml whose root element is never closed
 * leaves the play area uncalibrated and deletes the file.
 */
using System;
using System.IO;
using Xunit;

namespace InteractiveSurfaceDetectionSoftware
{
    public class PlayAreaTests
    {
        [Fact]
        public void An_unreadable_play_area_file_is_deleted_and_the_start_runs_uncalibrated()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlayArea.xml");
            File.WriteAllText(file, "<PlayAreaDataContainer>");

            new PlayAreaManager();

            Assert.False(PlayAreaManager.IsCallibrated());
            Assert.False(File.Exists(file));
        }
    }
}
