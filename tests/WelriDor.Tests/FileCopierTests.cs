/*
 * Checks FileCopier against real files in a temporary folder. A full copy must match the source
 * byte for byte with 100 as the last progress value, a cancel set from the progress handler must
 * stop the copy early yet still raise OnComplete, and an existing destination must make Copy throw
 * IOException without changing that file. Each test gets its own folder from the field
 * initializer, and Dispose deletes it with its contents.
 */
using System;
using System.IO;
using WelriDor;
using Xunit;

namespace WelriDor.Tests
{
    public class FileCopierTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so every test gets a fresh folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("filecopier").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteSource(int length)
        {
            byte[] data = new byte[length];
            // Fixed seed 1, so every run writes the same bytes.
            new Random(1).NextBytes(data);
            string path = Path.Combine(folder, "install.wim");
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void Copy_GivesTheSameBytesAndEndsAt100()
        {
            // The extra 12345 bytes keep the length off a whole number of MiB.
            string source = WriteSource(3 * 1024 * 1024 + 12345);
            string dest = Path.Combine(folder, "copy.wim");
            double lastPercentage = 0;
            FileCopier copier = new FileCopier(source, dest);
            // Only the last reported percentage is kept, so this checks where progress ends, not
            // its steps.
            copier.OnProgressChanged += (double Percentage, ref bool Cancel) => lastPercentage = Percentage;

            copier.Copy();

            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(dest));
            Assert.Equal(100.0, lastPercentage);
        }

        [Fact]
        public void Copy_StopsWhenCancelledAndStillCompletes()
        {
            string source = WriteSource(3 * 1024 * 1024);
            string dest = Path.Combine(folder, "copy.wim");
            bool completed = false;
            FileCopier copier = new FileCopier(source, dest);
            // Cancel is set on the first report, so the copy should stop well short of 3 MiB.
            copier.OnProgressChanged += (double Percentage, ref bool Cancel) => Cancel = true;
            copier.OnComplete += () => completed = true;

            copier.Copy();

            Assert.True(completed);
            Assert.True(new FileInfo(dest).Length < new FileInfo(source).Length);
        }

        [Fact]
        public void Copy_ThrowsWhenTheDestinationExists()
        {
            string source = WriteSource(1024);
            string dest = Path.Combine(folder, "copy.wim");
            File.WriteAllText(dest, "old");

            Assert.Throws<IOException>(() => new FileCopier(source, dest).Copy());
            // Reading "old" back shows the existing file was neither overwritten nor truncated.
            Assert.Equal("old", File.ReadAllText(dest));
        }
    }
}
