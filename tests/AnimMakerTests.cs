/*
 * Tests a command-line sprite-sheet tool by writing source PNGs and animation XML into a temporary
 * folder, running animmaker.exe under mono there, and checking its console output, exit code and
 * the pixels of the PNG sheets it writes. xUnit builds a new instance per test, so each test gets
 * its own folder, already holding sheet.png, and Dispose deletes it afterwards. Run stores the
 * output and exit code in fields that the asserts read, so it must come before them, and a second
 * Run overwrites both. The pixel checks rely on the layout the sheets show: 192x192 cells, five
 * per row, each frame scaled by two and centred in its cell.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace PeterO {
  /// <summary>
  /// Runs animmaker.exe under Mono as its users do: in a fresh folder, on XML and images made
  /// here, reading its output, its exit code and the sheets it writes.
  /// </summary>
  public class AnimMakerTests : IDisposable {
    /// <summary>
    /// Covers x 50..105 and y 201..268 of sheet.png, all blue, well away from the red 10x10 corner.
    /// </summary>
    private const string Region = "<pattern filename=\"sheet.png\" x=\"50\" y=\"201\" width=\"56\" height=\"68\"/>";
    private static readonly int Blue = Color.Blue.ToArgb();
    private static readonly int Red = Color.Red.ToArgb();
    private string dir;
    private string output;
    private int exitCode;

    public AnimMakerTests() {
      this.dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(this.dir);
      // A 200x300 image with no alpha channel, which every test can use as a source.
      this.WriteImage("sheet.png", 200, 300, false);
    }
    public void Dispose() {
      // Recursive, so it also removes the XML and sheets written during the test.
      Directory.Delete(this.dir, true);
    }
    // A blue image whose top-left 10x10 block is red, saved with or without an alpha channel.
    private void WriteImage(string name, int width, int height, bool alpha) {
      // The alpha flag decides whether the PNG carries an alpha channel, which changes how the
      // program treats the red corner.
      using (Bitmap bmp = new Bitmap(width, height, alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb)) {
        using (Graphics g = Graphics.FromImage(bmp)) {
          g.Clear(Color.Blue);
          g.FillRectangle(Brushes.Red, 0, 0, 10, 10);
        }
        bmp.Save(Path.Combine(this.dir, name), ImageFormat.Png);
      }
    }
    // Writes the XML, if given, to the file named by arg, then runs the program on arg with
    // standard input closed.
    private void Run(string arg, string xml = null) {
      if (xml != null) File.WriteAllText(Path.Combine(this.dir, arg), xml);
      string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "animmaker.exe");
      // The exe path is quoted in case it holds spaces; arg is appended as it is, so an empty arg
      // passes no argument.
      ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arg);
      info.WorkingDirectory = this.dir;
      info.UseShellExecute = false;
      info.RedirectStandardInput = true;
      info.RedirectStandardOutput = true;
      using (Process process = Process.Start(info)) {
        // Closing input gives the program end-of-input, so a wait for ENTER, as the usage text
        // asks, returns instead of hanging the test.
        process.StandardInput.Close();
        // Reading all output before WaitForExit keeps the child from blocking on a full output
        // pipe.
        this.output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        this.exitCode = process.ExitCode;
      }
    }
    /// <summary>
    /// The caller owns the returned bitmap and disposes it.
    /// </summary>
    private Bitmap Sheet(string name) {
      return new Bitmap(Path.Combine(this.dir, name));
    }

    [Fact]
    public void NoArgumentPrintsUsageAndExample() {
      this.Run("");
      Assert.Equal(0, this.exitCode);
      Assert.Contains("Usage: animmaker xmlfile.xml", this.output);
      Assert.Contains("<animation name=\"animation.png\">", this.output);
      Assert.Contains("Press ENTER to continue", this.output);
    }

    [Fact]
    public void WritesOneSheetPerAnimation() {
      this.WriteImage("small.png", 40, 30, false);
      this.Run("in.xml", "<animations>\n<animation name=\"six.png\">" + Region + Region + Region +
        Region + Region + Region + "</animation>\n<animation name=\"one.png\">" +
        "<pattern filename=\"small.png\"/></animation>\n</animations>");
      Assert.Equal(0, this.exitCode);
      using (Bitmap six = this.Sheet("six.png")) {
        // 960 is five 192-wide cells; six frames need two rows, so the height is 2 x 192 = 384.
        Assert.Equal(new Size(960, 384), six.Size);
        // The 56x68 region is drawn 112x136 over (40,28)-(151,163).
        Assert.Equal(Blue, six.GetPixel(96, 96).ToArgb());
        // 0 is fully transparent black, what every pixel outside a drawn frame reads.
        Assert.Equal(0, six.GetPixel(30, 96).ToArgb());
        Assert.Equal(0, six.GetPixel(96, 170).ToArgb());
        // The sixth frame starts row 2, and the cell after it stays blank.
        Assert.Equal(Blue, six.GetPixel(96, 288).ToArgb());
        Assert.Equal(0, six.GetPixel(288, 288).ToArgb());
      }
      using (Bitmap one = this.Sheet("one.png")) {
        // Even one frame gets a full 960-wide row.
        Assert.Equal(new Size(960, 192), one.Size);
        // The whole 40x30 image is drawn 80x60 over (56,66)-(135,125).
        Assert.Equal(Blue, one.GetPixel(60, 120).ToArgb());
        Assert.Equal(Blue, one.GetPixel(130, 70).ToArgb());
        // x 50 lies left of the frame, which starts at 56.
        Assert.Equal(0, one.GetPixel(50, 96).ToArgb());
      }
    }

    [Fact]
    public void ColourKeyOnlyWithoutAlphaAndMissingSourceLeavesItsCellBlank() {
      this.WriteImage("alpha.png", 200, 300, true);
      this.Run("in.xml", "<animations><animation name=\"out.png\">" +
        "<pattern filename=\"sheet.png\" x=\"0\" y=\"0\" width=\"20\" height=\"20\"/>" +
        "<pattern filename=\"missing.png\"/>" +
        "<pattern filename=\"alpha.png\" x=\"0\" y=\"0\" width=\"20\" height=\"20\"/>" +
        "</animation></animations>");
      // The missing file is only reported; drawing goes on and its cell, x 192..383, stays blank.
      Assert.Contains("File not found: missing.png", this.output);
      using (Bitmap sheet = this.Sheet("out.png")) {
        // Each 20x20 region is drawn 40x40 over (76,76)-(115,115) of its cell, red in its top-left quarter.
        Assert.Equal(0, sheet.GetPixel(84, 84).ToArgb());
        Assert.Equal(Blue, sheet.GetPixel(108, 108).ToArgb());
        Assert.Equal(0, sheet.GetPixel(192 + 96, 96).ToArgb());
        Assert.Equal(Red, sheet.GetPixel(384 + 84, 84).ToArgb());
        Assert.Equal(Blue, sheet.GetPixel(384 + 108, 108).ToArgb());
      }
    }

    [Fact]
    public void MissingXmlFileEndsWithExitCode1() {
      this.Run("nope.xml");
      Assert.Equal(1, this.exitCode);
      Assert.Contains("nope.xml does not exist.", this.output);
    }

    [Theory]
    [InlineData("x=\"a\" y=\"0\" width=\"2\" height=\"2\"", "x")]
    [InlineData("x=\"0\" y=\"-1\" width=\"2\" height=\"2\"", "y")]
    [InlineData("x=\"0\" width=\"2\" height=\"2\"", "y")]
    public void UnreadableRegionIsAParseError(string region, string attribute) {
      this.Run("in.xml", "<animations><animation name=\"out.png\">\n" +
        "<pattern filename=\"sheet.png\" " + region + "/></animation></animations>");
      Assert.Equal(1, this.exitCode);
      // A missing y is reported the same way as a negative one.
      Assert.Contains("Parse error in in.xml, line 2: '" + attribute + "' is not a positive number", this.output);
      // A parse error stops the run before any sheet is written.
      Assert.False(File.Exists(Path.Combine(this.dir, "out.png")));
    }

    [Fact]
    public void OtherRootWritesNothingAndMalformedXmlEndsWithExitCode1() {
      // An unknown root element is not an error, but no sheet comes of it.
      this.Run("in.xml", "<sprites><animation name=\"out.png\">" + Region + "</animation></sprites>");
      Assert.Equal(0, this.exitCode);
      Assert.False(File.Exists(Path.Combine(this.dir, "out.png")));
      this.Run("in.xml", "<animations><animation name=\"first.png\">" + Region + "</animation>" +
        "<animation name=\"second.png\"><pattern filename=\"sheet.png\"></animation></animations>");
      Assert.Equal(1, this.exitCode);
      Assert.Contains("Error in the XML file (in.xml)", this.output);
      // first.png is absent though its animation is well formed, so the whole file is read before
      // any sheet is written.
      Assert.False(File.Exists(Path.Combine(this.dir, "first.png")));
    }
  }
}
