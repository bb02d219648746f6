/*
 * Checks that the extension base class's protected command runner reports success for a child
 * process that fills both stdout and stderr beyond a pipe's buffer.
 */
using Microsoft.SharePoint;
using QuaviVan;
using Xunit;

namespace docPreview.Tests
{
    public class PreviewExtensionTests
    {
        private class CommandExtension : PreviewExtension
        {
            protected override string GetLicenseName() { return "command"; }
            public override string CreateThumbnail(SPListItem itm, int sitePagesCount, string tempDirectory, ref bool bRetryNextRun) { return ""; }
            public override string[] SupportedFormats() { return new string[0]; }

            public bool Run(string sCommand, string sArgs)
            {
                return ExecuteCommand(sCommand, sArgs);
            }
        }

        [Fact]
        public void ACommandSucceedsWhenItWritesMoreThanAPipeHolds()
        {
            CommandExtension oExtension = new CommandExtension();

            // 300000 bytes on each stream is more than a usual pipe buffer holds, so both streams
            // must be read while the command runs.
            Assert.True(oExtension.Run("sh", "-c \"head -c 300000 /dev/zero; head -c 300000 /dev/zero >&2\""));
        }
    }
}
