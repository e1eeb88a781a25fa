/*
 * Runs the scanner end to end on the ffmpeg clips from Media. Each test copies clips into a fresh
 * folder and scans it with Media.Scan, which blocks until the worker thread ends, then checks the
 * reports, pairs, counters and cache left on the VcProcess. ReadingTests cover which files are
 * listed and how each is read, the hint to use thorough mode, the cache across two process
 * instances, and stopping a running scan. ComparingTests cover pairing in each mode, source
 * against search folders, the time ratio limit, and marking and removing files in groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VideoComparerCore;
using Xunit;

public class ReadingTests
{
    [Fact]
    public void ReportsEachVideoNamedFileWithItsStatusAndHiddenOnesOnlyWhenAsked()
    {
        string folder = Media.Folder(Media.X, Media.Y, Media.Short);
        // A file with a video extension but text content still gets a report, while notes.txt gets
        // none.
        File.WriteAllText(Path.Combine(folder, "text.mp4"), "not a video");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a video either");
        string hidden = Path.Combine(folder, ".hidden");
        Directory.CreateDirectory(hidden);
        File.Copy(Media.Short, Path.Combine(hidden, "hidden.mp4"));
        using (VcProcess process = new VcProcess())
        {
            Media.Scan(process, null, new List<string> { folder });
            Assert.False(process.IsProcessing);
            Assert.Equal(ReadStatus.ReadKeyFrameCompleted, process.readStatus);
            // Names are sorted ordinally so the check does not depend on scan order; the expected
            // order is short, text, x, y.
            Assert.Equal(new[] { "short.mp4", "text.mp4", "x.mp4", "y.mp4" }, process.ListVcFileReport.Select(r => r.FileName).OrderBy(n => n, StringComparer.Ordinal));

            VcFileReport x = Media.Report(process, "x.mp4");
            // X is 17+23+13+19+29+15+21+23 = 160 s, so about 160000 ms; Y below is 151 s.
            Assert.InRange(x.nDurationMs, 159900, 160100);
            Assert.Equal(new FileInfo(Path.Combine(folder, "x.mp4")).Length, x.nFileSize);
            Assert.Equal("avc1", x.Codec);
            Assert.Equal(160, x.VideoWidth);
            Assert.Equal("OK", x.Status);
            Assert.InRange(Media.Report(process, "y.mp4").nDurationMs, 150900, 151100);
            // Short is 21+17+22 = 60 s, which this assertion shows is under the default minimum.
            Assert.Equal(ReportStatus.ErrorDurationLessMin, Media.Report(process, "short.mp4").reportStatus);
            Assert.Equal("Duration less than the minimum (see advanced options)", Media.Report(process, "short.mp4").Status);
            Assert.Equal("File error", Media.Report(process, "text.mp4").Status);
            // Four reports exist, but only two are counted; these match x and y, the only reports
            // without an error status.
            Assert.Equal(2, process.FileCount);

            process.ScanHiddenFolder = true;
            Media.Scan(process, null, new List<string> { folder });
            // The second scan finds 5 reports, not 4+5, so a new scan replaces the earlier list
            // rather than adding to it.
            Assert.Equal(5, process.ListVcFileReport.Count);
            Assert.Equal(Path.Combine(hidden, "hidden.mp4"), Media.Report(process, "hidden.mp4").strFullFileName);
        }
    }

    [Fact]
    public void IgnoredExtensionIsNotReadAndTheMinimumDurationMarksAShorterClip()
    {
        string folder = Media.Folder(Media.X, Media.Y);
        File.Copy(Media.Y, Path.Combine(folder, "y.mkv"));
        using (VcProcess process = new VcProcess())
        {
            process.SetIgnoreVideoExtension(new List<string> { "mkv" });
            // With 155 s as the minimum, X (160 s) stays Valid and Y (151 s) is marked too short.
            process.VideoDurationMinSecond = 155;
            Media.Scan(process, null, new List<string> { folder });
            // y.mkv is a copy of Y, but its extension is ignored, so it gets no report at all.
            Assert.Equal(new[] { "x.mp4", "y.mp4" }, process.ListVcFileReport.Select(r => r.FileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(ReportStatus.Valid, Media.Report(process, "x.mp4").reportStatus);
            Assert.Equal(ReportStatus.ErrorDurationLessMin, Media.Report(process, "y.mp4").reportStatus);
        }
    }

    [Fact]
    public void KeyFramesAtAFixedPeriodNeedTheThoroughAnalysis()
    {
        // XFixed gets a key frame every 100 frames, 4 s at 25 fps, and scenecut=0 stops extra key
        // frames at the cuts.
        string folder = Media.Folder(Media.X, Media.XFixed);
        using (VcProcess process = new VcProcess())
        {
            Media.Scan(process, null, new List<string> { folder });
            Assert.Equal(ReportStatus.RequiredScanThorough, Media.Report(process, "x-fixed.mp4").reportStatus);
            Assert.Equal(1, process.RequiredScanThoroughCount);
            // In Standard mode a file needing the thorough analysis is left out of pairing, so X
            // has nothing to match.
            Assert.Empty(process.ListVcDataPair);

            process.ScanMode = ScanType.Thorough;
            Media.Scan(process, null, new List<string> { folder });
            Assert.Equal(ReportStatus.Valid, Media.Report(process, "x-fixed.mp4").reportStatus);
            // Rescanning the same process in Thorough mode clears the count and pairs the two
            // clips.
            Assert.Equal(0, process.RequiredScanThoroughCount);
            Assert.Single(process.ListVcDataPair);
        }
    }

    [Fact]
    public void SecondScanTakesEveryFileFromTheCache()
    {
        string folder = Media.Folder(Media.X, Media.Short);
        File.WriteAllText(Path.Combine(folder, "text.mp4"), "not a video");
        string[] first;
        using (VcProcess process = new VcProcess())
        {
            // Deleting the cache first makes the first scan start empty, so its records are new
            // and have their key frames written.
            Assert.True(process.DeleteCacheFile());
            Media.Scan(process, null, new List<string> { folder });
            // Each file is reduced to one string of name, duration and status, so both scans can
            // be compared as sorted arrays.
            first = process.ListVcFileReport.Select(r => r.FileName + r.nDurationMs + r.Status).OrderBy(s => s).ToArray();
            Assert.True(Media.Cache(process).Container.ListVcCacheFile.Exists(file => file.bKfsUpdated));
        }
        // The cache file exists once the first process is disposed, and the second instance starts
        // from it.
        Assert.True(File.Exists(ComparisonSession.DataCachePath()));
        using (VcProcess process = new VcProcess())
        {
            Media.Scan(process, null, new List<string> { folder });
            Assert.Equal(first, process.ListVcFileReport.Select(r => r.FileName + r.nDurationMs + r.Status).OrderBy(s => s));
            List<VcCacheFile> records = Media.Cache(process).Container.ListVcCacheFile;
            Assert.Equal(3, records.Count);
            // All three records, including the one for the text file, are read back without being
            // marked new or updated.
            Assert.All(records, file => Assert.False(file.bIsNewFile || file.bKfsUpdated));
        }
    }

    [Fact]
    public void StopOnExceptionEndsARunningScan()
    {
        string folder = Media.Folder(Media.X, Media.Y, Media.XBig, Media.YBig);
        using (VcProcess process = new VcProcess())
        {
            Thread scan = Media.Start(process, null, new List<string> { folder });
            // readStatus is compared by enum order; polling every 10 ms waits until file listing
            // is done and reading has begun.
            while (process.readStatus < ReadStatus.EnumFilesCompleted)
            {
                Thread.Sleep(10);
            }
            process.StopOnException();
            // Join returns false if the worker has not ended within 10 s after the stop.
            Assert.True(scan.Join(10000));
            Assert.False(process.IsProcessing);
        }
    }
}

public class ComparingTests
{
    /// <summary>
    /// The caller owns the returned process and must dispose it.
    /// </summary>
    static VcProcess Compare(ScanType mode, List<string> src, params string[] files)
    {
        VcProcess process = new VcProcess();
        process.ScanMode = mode;
        Media.Scan(process, src, new List<string> { Media.Folder(files) });
        return process;
    }

    static string[] Names(VcDataPair pair)
    {
        // Both sides' names are sorted ordinally, so the check does not depend on which side comes
        // first.
        return pair.arVcDataBase.Select(side => side.FileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void StandardScanGroupsTheReencodeAndLeavesTheOtherClip()
    {
        using (VcProcess process = Compare(ScanType.Standard, null, Media.X, Media.XBig, Media.Y))
        {
            VcDataPair pair = Assert.Single(process.ListVcDataPair);
            Assert.Equal(new[] { "x-big.mp4", "x.mp4" }, Names(pair));
            Assert.True(pair.arVcDataBase[0].dSimilarityValue > 0.6);
            Assert.All(pair.arVcDataBase[0].ImageSequence.arVcSequenceDispBimap, side => Assert.All(side.arVcBitmapInfo, info => Assert.NotNull(info.pBitmap)));
            Assert.False(Media.Report(process, "y.mp4").Duplicate);
            Assert.Equal(2, process.VideoDuplicatedCount);
            Assert.Equal(1, process.GroupDuplicatedCount);
            // Three files give 3 pairs to compare, and all were compared.
            Assert.Equal(3, process.ComparisonTotalCount);
            Assert.Equal(process.ComparisonTotalCount, process.ComparisonDoneCount);
            Assert.Equal(ProcessStatus.ReportPairCompleted, process.processStatus);
        }
    }

    [Fact]
    public void ACopyWithItsStartCutIsFoundOnlyByThorough()
    {
        using (VcProcess process = Compare(ScanType.Standard, null, Media.X, Media.XCut))
        {
            // XCut drops the first 20 s of X: the 17 s first segment and 3 s of the second are
            // gone, so the Standard comparison finds no match.
            Assert.Empty(process.ListVcDataPair);
        }
        using (VcProcess process = Compare(ScanType.Thorough, null, Media.X, Media.XCut))
        {
            Assert.Equal(new[] { "x-cut.mp4", "x.mp4" }, Names(Assert.Single(process.ListVcDataPair)));
        }
    }

    [Fact]
    public void WithSourceFoldersOnlySourceBySearchPairsAreCompared()
    {
        using (VcProcess process = Compare(ScanType.Standard, new List<string> { Media.Folder(Media.X) }, Media.XBig, Media.Y, Media.YBig))
        {
            // With X as the only source file, each of the three search files is compared with it:
            // 3 comparisons. The pairs inside the search folder are not compared, so Y and YBig
            // never pair.
            Assert.Equal(3, process.ComparisonTotalCount);
            Assert.Equal(3, process.ComparisonDoneCount);
            Assert.Equal(new[] { "x-big.mp4", "x.mp4" }, Names(Assert.Single(process.ListVcDataPair)));
        }
    }

    [Fact]
    public void TimeRatioMaxBelowTheDurationRatioKeepsAPairApart()
    {
        VcProcess process = new VcProcess();
        process.TimeRatioMax = 0.4;
        Media.Scan(process, null, new List<string> { Media.Folder(Media.X, Media.XBig) });
        Assert.Empty(process.ListVcDataPair);
        // The one pair is still counted as compared even though the limit keeps it out of the
        // results.
        Assert.Equal(1, process.ComparisonDoneCount);
        process.Dispose();
    }

    [Fact]
    public void MarkingAndRemovingWorkOnTheGroups()
    {
        using (VcProcess process = Compare(ScanType.Standard, null, Media.X, Media.XBig, Media.Y, Media.YBig))
        {
            // Four files give two groups: x with x-big, and y with y-big.
            Assert.Equal(2, process.GroupDuplicatedCount);
            VcFileReport x = Media.Report(process, "x.mp4");
            VcFileReport xBig = Media.Report(process, "x-big.mp4");
            // A report not found in the scan cannot be marked.
            Assert.False(process.MarkFile(new VcFileReport(), true));
            Assert.True(process.MarkFile(x, true));
            Assert.True(x.Marked);
            // Marking goes by report reference: every pair side holding the same VcFileReport
            // object is marked too.
            Assert.True(process.ListVcDataPair.SelectMany(p => p.arVcDataBase).Where(side => side.vcFileReport == x).All(side => side.Marked));

            // The re-encodes have the higher bitrate: they are kept, the first clips marked.
            process.groupKeepSel = GroupKeepSel.HighestQuality;
            Assert.True(process.AutoMarkGroups());
            List<string> files = null;
            List<int> fullGroups = null;
            // Both lists start null and are filled by the call.
            Assert.True(process.GetMarkedFiles(ref files, ref fullGroups));
            Assert.Equal(new[] { x.strFullFileName, Media.Report(process, "y.mp4").strFullFileName }, files.OrderBy(f => f));
            // Each group still keeps one unmarked file, so no group is reported as fully marked.
            Assert.Empty(fullGroups);
            process.MarkFile(xBig, true);
            Assert.True(process.GetMarkedFiles(ref files, ref fullGroups));
            // Once x-big is marked too, every file of x's group is marked, and that group's id is
            // reported.
            Assert.Equal(new[] { x.nGroupId }, fullGroups);

            Assert.True(process.UnselectGroups());
            Assert.True(process.GetMarkedFiles(ref files, ref fullGroups));
            Assert.Empty(files);

            int yGroup = Media.Report(process, "y.mp4").nGroupId;
            Assert.True(process.RemoveFiles(new List<string> { xBig.strFullFileName }));
            // Removing x-big leaves x alone, so its group and pair are dropped.
            Assert.Equal(1, process.GroupDuplicatedCount);
            Assert.DoesNotContain(xBig, process.ListVcFileReport);
            VcDataPair pair = Assert.Single(process.ListVcDataPair);
            Assert.Equal(new[] { "y-big.mp4", "y.mp4" }, Names(pair));
            // The group that remains is numbered again from 0, in the pair and in its color index.
            Assert.Equal(0, pair.arVcDataBase[0].nGroupId);
            Assert.Equal(0, Media.Report(process, "y.mp4").ColorGroupIndex);
        }
    }
}
