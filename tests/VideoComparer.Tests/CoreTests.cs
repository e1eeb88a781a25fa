/*
 * xUnit tests of the core library: VcProcess defaults, its refusals and its lock, the cache file
 * format, ageing and deletion, change notices, reader shutdown, group selection and phase
 * correlation. Parallel runs are turned off for the whole assembly because several tests touch
 * shared files such as the real cache paths. Private state is read through reflection, and
 * protected members through small subclasses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using VideoComparerCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class VcProcessTests
{
    [Fact]
    public void NewProcessIsValidWithSortedExtensionsAndStatusTexts()
    {
        using (VcProcess process = new VcProcess())
        {
            Assert.True(process.IsMasterValid);
            // There are 28 default extensions, sorted ordinally.
            Assert.Equal(28, process.ListDefaultVideoExtension.Count);
            Assert.Equal(process.ListDefaultVideoExtension.OrderBy(s => s, StringComparer.Ordinal), process.ListDefaultVideoExtension);
            // The status texts are indexed by casting a ReportStatus value to int.
            Assert.Equal(14, process.listStrReportStatus.Count);
            Assert.Equal("File error", process.listStrReportStatus[(int)ReportStatus.ErrorFile]);
            Assert.Equal("The maximum number of files is reached", process.listStrReportStatus[(int)ReportStatus.MaxFileReached]);

            process.SetIgnoreVideoExtension(new List<string> { "mkv", "avi" });
            // The list of extensions in use is private, so it is read by its field name.
            List<string> used = (List<string>)typeof(VcProcess).GetField("m_listVideoExtensionUsed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(process);
            // Ignored extensions are dropped and the rest keep their sorted order.
            Assert.Equal(process.ListDefaultVideoExtension.Where(s => s != "mkv" && s != "avi"), used);
        }
    }

    [Fact]
    public void RunIsRefusedWithoutDateInstallAndByTheLicenceCheck()
    {
        using (VcProcess process = new VcProcess())
        {
            List<string> search = new List<string> { Path.GetTempPath() };
            // Refused first because DateInstall is unset.
            Assert.False(process.Run(null, search));
            process.DateInstall = DateTime.Now;
            // Refused again because each licence manager call returns false; IsProcessing confirms
            // no scan began.
            Assert.False(process.Run(null, search));
            Assert.False(process.IsProcessing);
        }
    }

    [Fact]
    public void LockIsExclusiveUntilUnlocked()
    {
        using (VcProcess process = new VcProcess())
        {
            // Lock takes a timeout in milliseconds and reports whether it got the lock.
            Assert.True(process.Lock(100));
            bool fromOther = true;
            // The lock is tried from another thread while this one still holds it, so the 50 ms
            // attempt fails.
            Thread other = new Thread(() => fromOther = process.Lock(50));
            other.Start();
            other.Join();
            Assert.False(fromOther);
            process.Unlock();
            // The other thread unlocks after it succeeds, so the process is not left locked when
            // it is disposed.
            other = new Thread(() => { fromOther = process.Lock(50); if (fromOther) process.Unlock(); });
            other.Start();
            other.Join();
            Assert.True(fromOther);
        }
    }
}

public class CacheStorageTests
{
    static CacheStorage MakeStorage(string name)
    {
        CacheStorage storage = new CacheStorage();
        VcCacheFile file = new VcCacheFile();
        file.Name = name;
        file.Length = 123456;
        file.ArnDiffKfTimeStamp = new int[] { 0, 2000, 3500 };
        storage.Container.ListVcCacheFile.Add(file);
        return storage;
    }

    [Fact]
    public void SavedContainerLoadsWholeAndAChangedByteIsRefused()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string path = Path.Combine(dir, "cache.vcc");
        const string name = "clip-name-to-find.mp4";
        using (CacheStorage storage = MakeStorage(name))
        {
            // The GUID folder does not exist yet, so this also shows that Save creates missing
            // directories.
            Assert.True(storage.Save(path));
        }
        using (CacheStorage loaded = new CacheStorage())
        {
            Assert.True(loaded.Load(path));
            VcCacheFile file = Assert.Single(loaded.Container.ListVcCacheFile);
            Assert.Equal(name, file.Name);
            Assert.Equal(123456, file.Length);
            Assert.Equal(new int[] { 0, 2000, 3500 }, file.ArnDiffKfTimeStamp);
        }

        // The body is transformed byte by byte, so one bit flipped in the name's place still
        // deserializes: only the checksum can refuse it.
        MemoryStream plain = new MemoryStream();
        using (CacheStorage storage = MakeStorage(name))
        {
            // A plain serialization of the same container shows where the name's bytes fall before
            // the file's transformation.
            new BinaryFormatter().Serialize(plain, storage.Container);
        }
        int offset = IndexOf(plain.ToArray(), Encoding.UTF8.GetBytes(name));
        byte[] bytes = File.ReadAllBytes(path);
        // The bytes at that place differ from the plain name, so the name is not stored in clear.
        Assert.NotEqual(Encoding.UTF8.GetBytes(name), bytes.Skip(offset).Take(name.Length).ToArray());
        // Flipping the lowest bit changes one byte of the transformed body.
        bytes[offset] ^= 0x01;
        File.WriteAllBytes(path, bytes);
        using (CacheStorage loaded = new CacheStorage())
        {
            Assert.False(loaded.Load(path));
        }
        Directory.Delete(dir, true);
    }

    static int IndexOf(byte[] data, byte[] part)
    {
        // A simple scan that returns the first match, or -1 when there is none.
        for (int i = 0; i + part.Length <= data.Length; i++)
        {
            if (data.Skip(i).Take(part.Length).SequenceEqual(part))
            {
                return i;
            }
        }
        return -1;
    }

    [Fact]
    public void OldestFilesLeaveTheNewestOfThemAndEqualDiskIdsHashAlike()
    {
        VcCacheContainer container = new VcCacheContainer();
        // Files 0, 1 and 2 were scanned three, two and one days ago.
        for (int days = 3; days >= 1; days--)
        {
            VcCacheFile file = new VcCacheFile();
            file.LastVcScanTime = DateTime.Now.AddDays(-days);
            container.ListVcCacheFile.Add(file);
        }
        // Keeping one leaves only the newest file, index 2, out of the result.
        Assert.Equal(new[] { 0, 1 }, container.GetOldestFileIndices(1, DateTime.Now));
        Assert.Equal(new[] { 0, 1, 2 }, container.GetOldestFileIndices(0, DateTime.Now));
        container.ListVcCacheFile.Add(new VcCacheFile());
        // With the cutoff one minute back, the added default-constructed file is not among the
        // indices.
        Assert.Equal(new[] { 0, 1, 2 }, container.GetOldestFileIndices(0, DateTime.Now.AddMinutes(-1)));

        // Equal ids hash and compare equal, so the set keeps only one.
        HashSet<VcDiskFileId> ids = new HashSet<VcDiskFileId> { new VcDiskFileId(7, 42), new VcDiskFileId(7, 42) };
        Assert.Single(ids);
    }

    [Fact]
    public void DeleteCacheFileRemovesBothCachesAndTheirTempCopies()
    {
        // These are the real cache locations and their temp copies, which is one reason parallel
        // runs are off.
        string[] paths = { ComparisonSession.DataCachePath(), ComparisonSession.DataCachePath() + ".temp", ComparisonSession.PartCachePath(), ComparisonSession.PartCachePath() + ".temp" };
        foreach (string path in paths)
        {
            using (CacheStorage storage = MakeStorage("a.mp4"))
            {
                Assert.True(storage.Save(path));
            }
        }
        using (VcProcess process = new VcProcess())
        {
            Assert.True(process.DeleteCacheFile());
        }
        Assert.All(paths, path => Assert.False(File.Exists(path)));
    }
}

public class BindingTests
{
    [Fact]
    public void ChangeNoticesCarryTheNewValue()
    {
        VcDataBase row = new VcDataBase();
        Dictionary<string, object> seen = new Dictionary<string, object>();
        // The handler reads the property when the notice fires, so the value recorded shows it was
        // already set.
        row.PropertyChanged += (sender, e) => seen[e.PropertyName] = typeof(VcDataBase).GetProperty(e.PropertyName).GetValue(row);
        row.Extension = "mp4";
        row.Codec = "avc1";
        row.Bitrate = "1 Mb/s";
        VcSequenceSync sequence = new VcSequenceSync();
        row.ImageSequence = sequence;
        VcSequenceDispBimap delay = new VcSequenceDispBimap();
        row.Delay = delay;
        row.Similarity = "90%";
        Assert.Equal(new object[] { "mp4", "avc1", "1 Mb/s", sequence, delay, "90%" }, new[] { "Extension", "Codec", "Bitrate", "ImageSequence", "Delay", "Similarity" }.Select(name => seen[name]));

        VcFileReport source = new VcFileReport();
        source.Extension = "mkv";
        source.Codec = "hevc";
        source.Bitrate = "2 Mb/s";
        // Copy raises a notice for each copied field, carrying the source's values.
        row.Copy(source);
        Assert.Equal(new object[] { "mkv", "hevc", "2 Mb/s" }, new[] { "Extension", "Codec", "Bitrate" }.Select(name => seen[name]));
    }
}

public class ReaderTests
{
    [Fact]
    public void DisposingARunningReaderStopsItsLoopAtOnce()
    {
        FrameCacheCleaner reader = new FrameCacheCleaner();
        Stopwatch watch = Stopwatch.StartNew();
        // Dispose has to stop the reader's loop and return well within the five-second bound.
        reader.Dispose();
        Assert.True(watch.ElapsedMilliseconds < 5000);
    }
}

public class GroupSelectorTests
{
    static VcFileReport Report(long durationMs, long size)
    {
        VcFileReport report = new VcFileReport();
        report.nDurationMs = durationMs;
        report.nFileSize = size;
        return report;
    }

    [Theory]
    [InlineData(GroupKeepSel.None, -1)]
    [InlineData(GroupKeepSel.LongestDuration, 0)]
    [InlineData(GroupKeepSel.ShorterDuration, 1)]
    [InlineData(GroupKeepSel.HighestQuality, 1)]
    [InlineData(GroupKeepSel.LowestQuality, 0)]
    [InlineData(GroupKeepSel.HighestQualityAndLongestDuration, 2)]
    public void SelectKeepsTheFileTheModeChooses(GroupKeepSel mode, int expected)
    {
        // Long and low bitrate, short and the highest bitrate, and the best of both together.
        List<VcFileReport> reports = new List<VcFileReport> { Report(300000, 30000000), Report(130000, 40000000), Report(200000, 60000000) };
        using (VcVideoGroupSelector selector = new VcVideoGroupSelector())
        {
            Assert.Equal(expected, selector.Select(mode, reports));
        }
    }
}

public class CorrelationTests
{
    class Matcher : FrameMatcherBase
    {
        /// <summary>
        /// Exposes the protected ComputeCorrelation; fixed pins the arrays while their pointers are
        /// in use.
        /// </summary>
        public unsafe float[] Correlate(float[] img1, float[] img2, int size)
        {
            float[] result = new float[size * size];
            fixed (float* p1 = img1, p2 = img2, pr = result)
            {
                ComputeCorrelation(size, p1, p2, pr);
            }
            return result;
        }
    }

    static float[] Noise(int seed, int size)
    {
        Random random = new Random(seed);
        return Enumerable.Range(0, size * size).Select(i => (float)random.NextDouble()).ToArray();
    }

    [Fact]
    public void PeakStandsAtTheShiftAndIsLowForAnUnrelatedImage()
    {
        const int size = 32, dx = 3, dy = 5;
        float[] image = Noise(1, size);
        float[] shifted = new float[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // The shift wraps around the edges, matching the periodic assumption of the FFT,
                // so the correlation peak is exact.
                shifted[((y + dy) % size) * size + (x + dx) % size] = image[y * size + x];
            }
        }
        using (Matcher matcher = new Matcher())
        {
            float[] same = matcher.Correlate(image, shifted, size);
            int peak = Array.IndexOf(same, same.Max());
            // The peak index is dy * size + dx = 5 * 32 + 3 = 163.
            Assert.Equal(dy * size + dx, peak);
            // For an exact circular shift, the normalized spectrum inverts to a single spike near
            // 1 once divided by the pixel count.
            Assert.True(same.Max() > 0.9f);

            float[] other = matcher.Correlate(image, Noise(2, size), size);
            // Unrelated noise has no common shift, so its highest value stays below a third of the
            // matched peak.
            Assert.True(other.Max() < same.Max() / 3);
        }
    }
}
