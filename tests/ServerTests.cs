/*
 * Integration tests that start a Dicom.Server and drive it with dcmtk command-line tools as the
 * sending side. Each test instance takes its own port from a shared counter and a random temporary
 * folder, and Dispose stops the server. Test files come from text dumps converted by dump2dcm.
 * Their pixel values are chosen so that saved files, rendered JPEGs and AVI bytes can be checked
 * by position.
 */
using Dicom;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Each job through Dicom.Server as the example starts it, with dcmtk's tools as the modality.
public class ServerTests : IDisposable
{
    static int lastPort = 11200;
    /// <summary>
    /// Interlocked keeps instances built in parallel from sharing a port; the first one gets 11201.
    /// </summary>
    readonly int port = Interlocked.Increment(ref lastPort);
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly Server server = new Server();

    public void Dispose() => server.Stop();

    static (int exitCode, string output) Run(string tool, string arguments)
    {
        var start = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(start))
        {
            // Both streams are joined so that assertions can search messages from either.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    (int exitCode, string output) Store(params string[] files) => Run("storescu", $"-v -aec LORMEBEX 127.0.0.1 {port} {string.Join(" ", files)}");

    // A file made by dump2dcm from the dump's text.
    static string Make(string dump)
    {
        string path = Path.GetTempFileName();
        // Every dump starts with Study Instance UID 1.2.3, so all generated files share one study.
        File.WriteAllText(path, "(0020,000d) UI [1.2.3]\n" + dump);
        Assert.Equal(0, Run("dump2dcm", path + " " + path + ".dcm").exitCode);
        return path + ".dcm";
    }

    // MONOCHROME2, 8 or 16 bit; pixel (frame, row) = row * 30 + frame.
    static string Image(string uid, int rows, int columns, int frames, int bits = 8) => Make(
        "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [" + uid + "]\n(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n" +
        "(0028,0008) IS [" + frames + "]\n(0028,0010) US " + rows + "\n(0028,0011) US " + columns + "\n" +
        "(0028,0100) US " + bits + "\n(0028,0101) US " + bits + "\n(0028,0102) US " + (bits - 1) + "\n(0028,0103) US 0\n(7fe0,0010) O" + (bits == 8 ? "B " : "W ") +
        string.Join("\\", Enumerable.Range(0, rows * columns * frames).Select(i => (i / columns % rows * 30 + i / (rows * columns)).ToString("x" + bits / 4))));

    [Fact]
    public void EchoIsAnsweredForTheServersAEOnly()
    {
        server.ServerListen(port, "LORMEBEX", dir);
        Assert.Equal(0, Run("echoscu", "-aec LORMEBEX 127.0.0.1 " + port).exitCode);
        var rejected = Run("echoscu", "-aec OTHER 127.0.0.1 " + port);
        Assert.NotEqual(0, rejected.exitCode);
        Assert.Contains("Called AE Title Not Recognized", rejected.output);
    }

    [Fact]
    public void StoredImagesAreSavedAndRenderedInTurn()
    {
        server.ServerListen(port, "LORMEBEX", dir);
        string image = Image("1.2.3.1", 8, 8, 1);
        Assert.Equal(0, Store(image, Image("1.2.3.2", 8, 8, 1)).exitCode);
        Assert.Equal(0, Store(Image("1.2.3.8", 8, 8, 1)).exitCode);
        var saved = Directory.GetFiles(dir, "*.dcm").OrderBy(f => f).ToArray();
        // Saved names are a timestamp to the millisecond plus a three-digit counter, and the three
        // images must carry consecutive counters in the order sent.
        Assert.Matches(@"/\d\d_\d\d_\d\d_\d\d_\d\d_\d\d_\d\d\d\.dcm$", saved[0]);
        var numbers = saved.Select(f => int.Parse(f.Substring(f.Length - 7, 3))).ToArray();
        Assert.Equal(Enumerable.Range(numbers[0], 3), numbers);
        Assert.Contains("[1.2.3.1]", Run("dcmdump", "+P SOPInstanceUID " + saved[0]).output);
        Assert.Equal(Run("dcmdump", "+L +P PixelData " + image).output, Run("dcmdump", "+L +P PixelData " + saved[0]).output);
        using (var jpg = new Bitmap(Path.ChangeExtension(saved[0], "jpg")))
            Assert.True(jpg.GetPixel(0, 7).R > jpg.GetPixel(0, 0).R + 200);
    }

    [Fact]
    public void MultiFrameImageAlsoGetsAnUprightAvi()
    {
        server.ServerListen(port, "LORMEBEX", dir);
        Assert.Equal(0, Store(Image("1.2.3.3", 6, 4, 3, 16)).exitCode);
        var avi = File.ReadAllBytes(Directory.GetFiles(dir, "*.avi").Single());
        // Byte 48 is the avih frame count, which Close rewrites with the final total.
        Assert.Equal(3, BitConverter.ToInt32(avi, 48));
        // The first frame is a bottom-up DIB: its first row is the image's last, the brightest.
        Assert.Equal(255, avi[232]);
    }

    [Fact]
    public void CompressedImageIsKeptAndRenderedThroughDcm2img()
    {
        server.ServerListen(port, "LORMEBEX", dir);
        string jpeg = Path.GetTempFileName();
        Assert.Equal(0, Run("dcmcjpeg", "+eb " + Image("1.2.3.4", 8, 8, 1) + " " + jpeg).exitCode);
        // Offered no JPEG syntax, storescu aborts; the association must close then, not at dcmtk's 30 s timeout.
        var clock = Stopwatch.StartNew();
        Assert.NotEqual(0, Store(jpeg).exitCode);
        Assert.InRange(clock.Elapsed.TotalSeconds, 0, 10);
        // With -xy, storescu proposes the JPEG 8-bit syntax, so the compressed file is sent as it
        // is.
        Assert.Equal(0, Store("-xy", jpeg).exitCode);
        string saved = Directory.GetFiles(dir, "*.dcm").Single();
        Assert.Contains("=JPEGBaseline", Run("dcmdump", "+P TransferSyntaxUID " + saved).output);
        // The JPEG of a compressed image appears later than the .dcm, so the test waits up to 10 s
        // for it.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.ChangeExtension(saved, "jpg")), 10000));
    }

    [Fact]
    public void ReceiveImageTicksEverySecondThenEnds()
    {
        var events = new ConcurrentQueue<object>();
        server.ReceiveImage += (sender, e) => events.Enqueue(sender ?? "end");
        server.ServerListen(port, "LORMEBEX", dir);
        Store(Image("1.2.3.5", 8, 8, 1));
        var clock = Stopwatch.StartNew();
        // Expects nine events with sender 1, about one a second, and then one with a null sender,
        // all within 9 to 11 seconds.
        Assert.True(SpinWait.SpinUntil(() => events.Contains("end"), 15000));
        Assert.InRange(clock.Elapsed.TotalSeconds, 9, 11);
        Assert.Equal(Enumerable.Repeat<object>(1, 9).Append("end"), events);
    }

    [Fact]
    public void WithoutAWritableDirectoryTheStoreFailsAndNothingIsWritten()
    {
        server.ServerListen(port, "LORMEBEX", "");
        // 0x110 is the processing-failure status that the C-STORE reply carries when storing
        // throws; storescu prints it.
        Assert.Contains("0x110", Store(Image("1.2.3.6", 8, 8, 1)).output);
        // An empty folder would place files relative to the working directory, so no file matching
        // the counter pattern may appear there.
        Assert.Empty(Directory.GetFiles(".", "*_???.*"));
        // A second store into a folder that cannot be written must fail the same way.
        server.tempPathForImages = "/proc";
        Assert.Contains("0x110", Store(Image("1.2.3.8", 8, 8, 1)).output);
    }

    /// <summary>
    /// Writes an undefined-length sequence whose items and end carry dump2dcm's item, item-end and
    /// sequence-end markers.
    /// </summary>
    static string Sequence(string tag, params string[] items) =>
        "(" + tag + ") SQ\n" + string.Concat(items.Select(item => "(fffe,e000) -\n" + item + "\n(fffe,e00d) -\n")) + "(fffe,e0dd) -";

    static string Concept(string meaning) => Sequence("0040,a043", "(0008,0104) LO [" + meaning + "]");

    /// <summary>
    /// Builds a NUM content item: its concept name, then a measured-value sequence holding the
    /// unit's code meaning and the numeric value.
    /// </summary>
    static string Num(string meaning, string value, string unit) => "(0040,a040) CS [NUM]\n" + Concept(meaning) + "\n" +
        Sequence("0040,a300", Sequence("0040,08ea", "(0008,0104) LO [" + unit + "]") + "\n(0040,a30a) DS [" + value + "]");

    [Fact]
    public void ReportMeasurementsReachUpdateMeasurementsValuesByBoxName()
    {
        Hashtable measurements = null;
        server.UpdateMeasurementsValues += m => measurements = m;
        server.ServerListen(port, "LORMEBEX", dir);
        Assert.Equal(0, Store(Make("(0008,0016) UI =ComprehensiveSRStorage\n(0008,0018) UI [1.2.3.7]\n(0040,a040) CS [CONTAINER]\n" +
            Concept("Report") + "\n" + Sequence("0040,a730", "(0040,a040) CS [IMAGE]", "(0040,a040) CS [CONTAINER]\n" + Concept("Fetal Biometry") + "\n" +
            Sequence("0040,a730", "(0040,a040) CS [NUM]\n" + Concept("Head Circumference") + "\n" + Sequence("0040,a300"), Num("Biparietal Diameter", "45.2", "mm"), Num("Femur Length", "30", "mm"), Num("Cephalic Index", "80", "%"))))).exitCode);
        // Head Circumference, whose measured-value sequence is empty, is still expected as a key,
        // while Cephalic Index, in %, is not.
        Assert.Equal(new[] { "Biparietal Diameter", "Femur Length", "Head Circumference" }, measurements.Keys.Cast<string>().OrderBy(k => k));
        var bpd = (Hashtable)measurements["Biparietal Diameter"];
        // Each entry must carry value, unit and a list of boxes whose first name is the short form
        // of the measurement.
        Assert.Equal(("45.2", "mm", "BPD"), (bpd["value"], bpd["unit"], ((List<MeasurementBoxDicom>)bpd["measureBox"])[0].Name));
        Assert.Single(Directory.GetFiles(dir, "*.dcm"));
    }
}
