using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using VideoComparerCore;

/// <summary>
/// Test clips made with ffmpeg (x264, 160x120) from segments of different content and uneven
/// length, so that key frames fall on the scene cuts; and the scan started behind the licence
/// check, as Run's thread does.
/// </summary>
static class Media
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "vc-media-" + Process.GetCurrentProcess().Id);

    static readonly string[] Sources =
    {
        "mandelbrot=s=160x120:r=25", "testsrc2=s=160x120:r=25", "life=s=160x120:r=25:seed=7:mold=10",
        "cellauto=s=160x120:r=25:rule=110", "mandelbrot=s=160x120:r=25:start_x=-0.75:start_y=0.1:start_scale=0.5",
        "life=s=160x120:r=25:seed=99:rule=S23/B36", "testsrc=s=160x120:r=25,hue=h=90", "rgbtestsrc=s=160x120:r=25",
    };

    /// <summary>
    /// A clip of the segments in the given order and lengths (s); made once a test run.
    /// </summary>
    public static string Clip(string name, int[] order, int[] lengths)
    {
        string path = Path.Combine(Root, name);
        if (!File.Exists(path))
        {
            string graph = "";
            for (int i = 0; i < order.Length; i++)
            {
                graph += string.Format("{0},trim=duration={1},setpts=PTS-STARTPTS[s{2}];", Sources[order[i]], lengths[i], i);
            }
            for (int i = 0; i < order.Length; i++)
            {
                graph += string.Format("[s{0}]", i);
            }
            graph += string.Format("concat=n={0},format=yuv420p[v]", order.Length);
            FFmpeg(string.Format("-filter_complex \"{0}\" -map \"[v]\" -c:v libx264 -preset veryfast \"{1}\"", graph, path));
        }
        return path;
    }

    public static string X { get { return Clip("x.mp4", new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, new[] { 17, 23, 13, 19, 29, 15, 21, 23 }); } }
    public static string Y { get { return Clip("y.mp4", new[] { 7, 5, 3, 1, 6, 4, 2, 0 }, new[] { 14, 26, 11, 22, 18, 25, 16, 19 }); } }
    public static string Short { get { return Clip("short.mp4", new[] { 6, 2, 4 }, new[] { 21, 17, 22 }); } }

    public static string XBig { get { return From("x-big.mp4", X, "-vf scale=320:240 -b:v 300k"); } }
    public static string YBig { get { return From("y-big.mp4", Y, "-vf scale=320:240 -b:v 300k"); } }
    public static string XCut { get { return From("x-cut.mp4", X, "-ss 20"); } }
    public static string XFixed { get { return From("x-fixed.mp4", X, "-x264-params keyint=100:min-keyint=100:scenecut=0"); } }

    /// <summary>
    /// A clip made again from another with other options: a re-encode, or a copy with its start
    /// cut.
    /// </summary>
    public static string From(string name, string input, string options)
    {
        string path = Path.Combine(Root, name);
        if (!File.Exists(path))
        {
            FFmpeg(string.Format("-i \"{0}\" {1} -c:v libx264 -preset veryfast \"{2}\"", input, options, path));
        }
        return path;
    }

    static void FFmpeg(string arguments)
    {
        Directory.CreateDirectory(Root);
        using (Process process = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
        }
    }

    /// <summary>
    /// A new folder holding copies of the given files.
    /// </summary>
    public static string Folder(params string[] files)
    {
        string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string file in files)
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        return folder;
    }

    public static VcFileReport Report(VcProcess process, string name)
    {
        return process.ListVcFileReport.Single(report => Path.GetFileName(report.strFullFileName) == name);
    }

    static object Field(VcProcess process, string name)
    {
        return typeof(VcProcess).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(process);
    }

    public static ComparisonSession Session(VcProcess process)
    {
        return (ComparisonSession)Field(process, "m_vcStatistics");
    }

    public static CacheStorage Cache(VcProcess process)
    {
        return (CacheStorage)Field(process, "m_vcCompareCache");
    }

    /// <summary>
    /// What Run sets after the licence check, and its thread running DoWork.
    /// </summary>
    public static Thread Start(VcProcess process, List<string> src, List<string> search)
    {
        Session(process).ResetState();
        Thread thread = new Thread(process.DoWork);
        Set(process, "m_listFolderSrc", src);
        Set(process, "m_listFolderSearch", search);
        Set(process, "m_threadProcessProcessor", thread);
        Set(process, "m_bIsProcessing", true);
        typeof(VcClassThread).GetField("m_bStopThread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(process, false);
        thread.Start();
        return thread;
    }

    public static void Scan(VcProcess process, List<string> src, List<string> search)
    {
        Start(process, src, search).Join();
    }

    static void Set(VcProcess process, string name, object value)
    {
        typeof(VcProcess).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(process, value);
    }
}
