/*
 * Checks that Program.Build splits a tab-separated listing line into name, size and mtime, and how
 * it treats a line without tabs or with a non-numeric size.
 */
using System;
using Xunit;

namespace EntityContrast.Tests
{
    public class BuildTests
    {
        [Fact]
        public void BuildParsesListingLinesAndRejectsBadSizes()
        {
            var file = Program.Build("name: a1\tsize: 1073741824\tmtime: 2024-01-02 03:04:05.12345");
            Assert.Equal("a1", file.Name);
            Assert.Equal(1073741824, file.Size);
            // The fraction .12345 s is 1,234,500 ticks of 100 ns.
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5).AddTicks(1234500), file.Mtime);

            var noTab = Program.Build("name: a1 size: 1 mtime: 2024-01-02 03:04:05");
            Assert.Equal("", noTab.Name);
            Assert.Equal(0, noTab.Size);
            Assert.Null(noTab.Mtime);

            Assert.Throws<FormatException>(() => Program.Build("name: a1\tsize: big\tmtime: 2024-01-02 03:04:05"));
        }
    }
}
