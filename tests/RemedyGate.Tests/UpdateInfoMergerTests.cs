/*
 * Checks UpdateInfoMerger.MergeUpdateInfos. Files are matched by name, with later lists overriding
 * earlier ones, and the version comes from the last non-null list. Null lists are skipped, and
 * calling with no lists gives null.
 */
using System.Linq;
using RemedyGate.Models;
using RemedyGate.Services;
using Xunit;

namespace RemedyGate.Tests
{
    public class UpdateInfoMergerTests
    {
        /// <summary>
        /// Builds a list without archive names, since only names and hashes matter to the merge
        /// checks.
        /// </summary>
        private static UpdateInfo List(string version, params (string Name, string Hash)[] files) => new UpdateInfo
        {
            Version = version,
            Files = files.Select(f => new UpdateFileMeta { Name = f.Name, Hash = f.Hash }).ToList()
        };

        [Fact]
        public void MergeUpdateInfos_LaterListsWinAndNullListsAreSkipped()
        {
            var first = List("1", ("a", "A1"), ("b", "B1"));
            var second = List("2", ("a", "A2"));

            foreach (var merged in new[] { UpdateInfoMerger.MergeUpdateInfos(first, second), UpdateInfoMerger.MergeUpdateInfos(first, second, null) })
            {
                Assert.Equal("2", merged.Version);
                // Sorting makes the check independent of the order in which the merge emits files.
                Assert.Equal(new[] { "a:A2", "b:B1" }, merged.Files.Select(f => $"{f.Name}:{f.Hash}").OrderBy(f => f));
            }

            // No lists at all yield null, not an empty list.
            Assert.Null(UpdateInfoMerger.MergeUpdateInfos());
        }
    }
}
