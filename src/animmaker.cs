/*
 * Reads an XML list of animations, each an ordered set of patterns naming an image file and an
 * optional source rectangle. For each animation it draws every pattern at double size into a sheet
 * of 192-pixel cells, five per row, and saves the sheet under the animation's name.
 * LoadAnimationData builds Animation objects holding Frame records, and Main walks them, fetching
 * images through ImageCache so a file shared by several patterns is reused while it is still
 * alive. Parse and I/O failures print a message and end the process with exit code 1 instead of
 * throwing to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Xml;

namespace PeterO {
  /// <summary>
  /// A source image path plus the rectangle to copy from it; an all-zero rectangle tells Main to
  /// use the whole image.
  /// </summary>
  internal class Frame {
    private string filename;
    private Rectangle framerect;
    public Frame(string filename, int x, int y, int width, int height) {
      this.filename = filename;
      this.framerect = new Rectangle(x, y, width, height);
    }
    public string FileName {
      get {
        return this.filename;
      }
    }
    public Rectangle FrameRectangle {
      get {
        return this.framerect;
      }
    }
  }
  /// <summary>
  /// The output file name and its frames, whose list order fixes the cell each frame is drawn into.
  /// </summary>
  internal class Animation {
    private string filename;
    private List<Frame> frames;
    public Animation(string filename) {
      this.filename = filename;
      this.frames = new List<Frame>();
    }
    public string FileName {
      get {
        return this.filename;
      }
    }
    public List<Frame> Frames {
      get {
        return this.frames;
      }
    }
  }

  /// <summary>
  /// Maps a file path to a weak reference, so an image can be collected between uses; Dispose
  /// disposes only the images still alive, then empties the map.
  /// </summary>
  internal class ImageCache : IDisposable {
    private IDictionary<string, WeakReference> weakrefs;
    public void Dispose() {
      foreach (WeakReference wr in this.weakrefs.Values) {
        Image image = wr.Target as Image;
        if (image != null) image.Dispose();
      }
      this.weakrefs.Clear();
    }
    public ImageCache() {
      this.weakrefs = new Dictionary<string, WeakReference>();
    }
    /// <summary>
    /// Returns the cached image if its weak target is still alive; otherwise it loads the file
    /// again and replaces the entry. An image without an alpha channel is copied into a new Bitmap
    /// whose colour at (0,0) is made transparent, and the first loaded image is disposed once
    /// copied.
    /// </summary>
    public Image LoadImage(string key) {
      WeakReference wr;
      if (this.weakrefs.TryGetValue(key, out wr)) {
        Image image = wr.Target as Image;
        if (image != null) {
          return image;
        }
      }
      Image bitmap = Image.FromFile(key);
      if(!Image.IsAlphaPixelFormat(bitmap.PixelFormat)){
      // Make pixels of the top-leftmost pixel's color transparent
        Bitmap sourceBitmap = new Bitmap(bitmap);
        sourceBitmap.MakeTransparent(sourceBitmap.GetPixel(0, 0));
        bitmap.Dispose();
        bitmap = sourceBitmap;
      }
      // Only a weak reference is kept, so the image can be collected once no caller holds it.
      this.weakrefs[key] = new WeakReference(bitmap);
      return bitmap;
    }
  }
  internal static class Program {
    /// <summary>
    /// On a FormatException the process exits, so the returned value is always a parsed number.
    /// </summary>
    private static int ParseXmlInt(XmlTextReader reader, string attribute, string xmlFileName) {
      int value = 0;
      try {
        value = XmlConvert.ToInt32(reader[attribute]);
      } catch (FormatException) {
        Console.WriteLine("Parse error in {0}, line {1}: '{2}' is not a number", xmlFileName, reader.LineNumber, attribute);
        Environment.Exit(1);
      }
      return value;
    }
    /// <summary>
    /// A missing attribute becomes an empty string, which fails to parse and exits. Zero passes;
    /// x="-3" exits, while x="0" returns 0.
    /// </summary>
    private static int ParseXmlPositiveInt(XmlTextReader reader, string attribute, string xmlFileName) {
      int value = 0;
      try {
        value = XmlConvert.ToInt32(reader[attribute] ?? String.Empty);
        if (value < 0) {
          Console.WriteLine("Parse error in {0}, line {1}: '{2}' is not a positive number", xmlFileName, reader.LineNumber, attribute);
          Environment.Exit(1);
        }
      } catch (FormatException) {
        Console.WriteLine("Parse error in {0}, line {1}: '{2}' is not a positive number", xmlFileName, reader.LineNumber, attribute);
        Environment.Exit(1);
      }
      return value;
    }
    /// <summary>
    /// Checking existence first gives a plain message for a missing file, and a null XmlResolver
    /// stops external resources from being resolved. The return after Exit is never reached.
    /// </summary>
    private static XmlTextReader CreateXmlTextReader(string filename) {
      if (!File.Exists(filename)) {
        Console.WriteLine("{0} does not exist.", filename);
        Environment.Exit(1);
      }
      try {
        XmlTextReader reader = new XmlTextReader(filename);
        reader.XmlResolver = null;
        return reader;
      } catch (IOException e) {
        Console.WriteLine("I/O Error ({0}): {1}", filename, e.Message);
        Environment.Exit(1);
        return null;
      }
    }
    /// <summary>
    /// With counter 0 it descends into the current element's children; later calls move to the next
    /// sibling with that name, so a loop visits each named child in order.
    /// </summary>
    private static bool ReadNextChild(XmlTextReader reader, int counter, string element) {
      if (counter == 0) return reader.ReadToDescendant(element);
      return reader.ReadToNextSibling(element);
    }
    /// <summary>
    /// Returns an empty list when the root element is not "animations".
    /// </summary>
    private static List<Animation> LoadAnimationData(string xmlFileName) {
      XmlTextReader reader = CreateXmlTextReader(xmlFileName);
      List<Animation> animations = new List<Animation>();
      try {
        if (reader.IsStartElement("animations")) {
          int i = 0;
          while (ReadNextChild(reader, i, "animation")) {
            string name = reader["name"];
            Animation ani = new Animation(name);
            animations.Add(ani);
            int j = 0;
            // When this loop finds no more patterns, the reader is left on the animation's end
            // tag, from where the outer ReadToNextSibling finds the next animation.
            while (ReadNextChild(reader, j, "pattern")) {
              string file = reader["filename"];
              // The x attribute alone decides the branch: once x is present, y, width and height
              // are all required.
              if (!String.IsNullOrEmpty(reader["x"])) {
                int x = ParseXmlPositiveInt(reader, "x", xmlFileName);
                int y = ParseXmlPositiveInt(reader, "y", xmlFileName);
                int width = ParseXmlPositiveInt(reader, "width", xmlFileName);
                int height = ParseXmlPositiveInt(reader, "height", xmlFileName);
                ani.Frames.Add(new Frame(file, x, y, width, height));
              } else {
                ani.Frames.Add(new Frame(file, 0, 0, 0, 0));
              }
              j++;
            }
            i++;
          }
        }
      } catch (XmlException e) {
        Console.WriteLine("Error in the XML file ({0}): {1}", xmlFileName, e.Message);
        Environment.Exit(1);
      } catch (IOException e) {
        Console.WriteLine("I/O Error ({0}): {1}", xmlFileName, e.Message);
        Environment.Exit(1);
      } finally {
        reader.Close();
      }
      return animations;
    }
    private static void Main(string[] args) {
      if (args.Length == 0) {
        Console.WriteLine("animmaker.exe - Converts sprites to RPG Maker XP format animations");
        Console.WriteLine("(C) 2008 Sample Author.");
        Console.WriteLine("");
        Console.WriteLine("Usage: animmaker xmlfile.xml");
        Console.WriteLine("('xmlfile.xml' is the path to any XML file, see below)");
        Console.WriteLine("");
        Console.WriteLine("Example of XML file:");
        Console.WriteLine("");
        Console.WriteLine(
          "<animations>\r\n" +
          "<!--Animation file to create (in this case, animation.png)-->\r\n" +
        "<animation name=\"animation.png\">\r\n" +
        " <!--Pattern to add to the animation.  Consists of the image's\r\n" +
        "     filename plus the rectangle of the pattern to extract\r\n" +
        "     from the image (x, y, width, height) (up to 96x96 in size)\r\n" +
        "     Sprites listed here will be doubled in size in the animation-->\r\n" +
        " <pattern filename=\"pkmnfrlg_effects.png\" x=\"50\" y=\"201\" \r\n" +
        "   width=\"56\" height=\"68\" />\r\n" +
        "</animation>\r\n" +
        "<animation name=\"animation2.png\">\r\n" +
        " <pattern filename=\"pkmnfrlg_effects.png\" x=\"50\" y=\"201\" \r\n" +
        "   width=\"56\" height=\"68\" />\r\n" +
        " <!-- You can leave out x, y, etc.  to use the whole image-->\r\n" +
        " <pattern filename=\"effects2.png\" />\r\n" +
        "</animation>\r\n" +
        "</animations>");
        Console.WriteLine("Press ENTER to continue");
        Console.ReadLine();
        return;
      }
      string file = args[0];
      List<Animation> anims = LoadAnimationData(file);
      using (ImageCache cache = new ImageCache()) {
        foreach (Animation ani in anims) {
          int x = 0;
          int y = 0;
          int frameCount = ani.Frames.Count;
          // The sheet is 960 pixels wide. Height uses whole rows: 7 frames give ((7-1)/5)+1 = 2
          // rows, or 384 pixels, and 0 frames still get one blank row.
          int curwidth = 192 * 5;
          int height = (frameCount == 0) ? 192 : (((frameCount - 1) / 5) + 1) * 192;
          using (Bitmap bmp = new Bitmap(curwidth, height)) {
            using (Graphics g = Graphics.FromImage(bmp)) {
              // Nearest-neighbour sampling keeps the doubled pixels sharp instead of blurred.
              g.InterpolationMode = InterpolationMode.NearestNeighbor;
              for (int i = 0; i < frameCount; i++) {
                Frame f = ani.Frames[i];
                // Skipping a missing file leaves its cell blank, but i still advances, so later
                // frames keep their cells.
                if (!File.Exists(f.FileName)) {
                  Console.WriteLine("File not found: {0}", f.FileName);
                  continue;
                }
                Image img = cache.LoadImage(f.FileName);
                Rectangle r = f.FrameRectangle;
                if (r.IsEmpty) r = new Rectangle(0, 0, img.Width, img.Height);
                x = (i % 5) * 192;
                y = (i / 5) * 192;
                // The doubled pattern is centred on the cell centre (x+96, y+96). For a 56x68
                // pattern at i=6, x=192 and y=192, so the destination starts at (232, 220) and is
                // 112x136 in size. A pattern wider or taller than 96 spills past its 192-pixel
                // cell.
                g.DrawImage(img, new Rectangle(
          x - r.Width + 96, y - r.Height + 96,
          r.Width * 2, r.Height * 2), r,
           GraphicsUnit.Pixel);
              }
              bmp.Save(ani.FileName);
            }
          }
        }
      }
    }
  }
}
