/*
 * Tests for XnaUtils: first-person camera input and camera data, the screen and space conversions,
 * INI reading, the global resource cache, a string helper, bitmap text sizing and HTML link
 * extraction. xUnit builds a new instance for each test. The constructor and Dispose therefore
 * give each test its own temporary directory. The fixture writers put their font sheet, font XML,
 * DDS cube and other inputs there, and Device supplies a GraphicsDevice whose back-buffer size is
 * the screen size the tests compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNAExtras;
using XnaUtils;
using Xunit;
using Msg = XnaUtils.NativeMethods.WindowMessage;

namespace Tests
{
    public class XnaUtilsTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each instance's directory name is
        /// unique and a plain path segment.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "xnautils-" + Guid.NewGuid().ToString("N"));

        public XnaUtilsTests()
        {
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            // The delete is recursive because the directory still holds every fixture file the
            // test wrote.
            Directory.Delete(m_dir, true);
        }

        static GraphicsDevice Device(int width, int height)
        {
            PresentationParameters pp = new PresentationParameters();
            pp.BackBufferWidth = width;
            pp.BackBufferHeight = height;
            return new GraphicsDevice(GraphicsAdapter.DefaultAdapter, GraphicsProfile.HiDef, pp);
        }

        static void AssertNear(Vector3 expected, Vector3 actual, float tolerance)
        {
            // This compares the length of the difference vector, so the tolerance bounds the total
            // error rather than each component.
            Assert.True((expected - actual).Length() < tolerance, "expected " + expected + ", got " + actual);
        }

        // A font of two glyphs: 'A' 3 pixels wide advancing 4, 'B' 2 wide advancing 3; line height 5.
        string WriteFont()
        {
            // Columns 0 to 2 and column 4 are painted white on all five rows; column 3 and columns
            // 5 to 7 are left unset.
            using (var sheet = new System.Drawing.Bitmap(8, 5))
            {
                for (int y = 0; y < 5; y++)
                    for (int x = 0; x < 5; x++)
                        if (x != 3)
                            sheet.SetPixel(x, y, System.Drawing.Color.White);
                sheet.Save(Path.Combine(m_dir, "font.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            string xml = Path.Combine(m_dir, "font.xml");
            // Glyph codes 65 and 66 are 'A' and 'B'. With advances 4 and 3, "AB" measures 7 and
            // "ABA" measures 11.
            File.WriteAllText(xml, "<font image=\"font.png\" lineheight=\"5\">" +
                "<glyph code=\"65\" x=\"0\" y=\"0\" width=\"3\" height=\"5\" advance=\"4\" />" +
                "<glyph code=\"66\" x=\"4\" y=\"0\" width=\"2\" height=\"5\" advance=\"3\" /></font>");
            return xml;
        }

        // An uncompressed 32-bit cube map of six 4x4 faces.
        string WriteCubeDds()
        {
            string path = Path.Combine(m_dir, "cube.dds");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // These are the 31 header words after the magic (124 bytes): size, flags, height,
                // width, pitch (16 = 4 texels × 4 bytes), pixel-format size, bit count, the four
                // channel masks, caps and caps2.
                uint[] header = new uint[31];
                header[0] = 124;
                header[1] = 0x1 | 0x2 | 0x4 | 0x8 | 0x1000;   // caps, height, width, pitch, pixel format
                header[2] = 4;
                header[3] = 4;
                header[4] = 16;
                header[18] = 32;
                header[19] = 0x40 | 0x1;                       // RGB with alpha
                header[21] = 32;
                header[22] = 0x00FF0000;
                header[23] = 0x0000FF00;
                header[24] = 0x000000FF;
                header[25] = 0xFF000000;
                header[26] = 0x1000 | 0x8;                     // texture, complex
                header[27] = 0x200 | 0xFC00;                   // cube map, all faces
                // The DDS file magic goes first, written little-endian like the header words.
                w.Write(0x20534444u);
                foreach (uint v in header)
                    w.Write(v);
                // The six faces follow the header back to back, one level each: 6 × 16 texels all
                // of one colour.
                for (int i = 0; i < 6 * 16; i++)
                    w.Write(0xFF336699u);
            }
            return path;
        }

        [Fact]
        public void FirstPersonCameraMovesOnTheWheelAndTurnsOnADrag()
        {
            var camera = new FirstPersonCamera();
            var form = new System.Windows.Forms.Control();
            camera.SetViewParameters(new Vector3(0, 0, 10), Vector3.Zero);

            // three notches forward: 20 per notch, times 0.5 s, times 0.1
            camera.HandleMessages(form, IntPtr.Zero, Msg.MouseWheel, (IntPtr)(3 * 120 << 16), IntPtr.Zero);
            // Three notches give wParam's high word 360. At 20 per notch, times 0.5 s, times 0.1,
            // the eye moves 3 units toward the look-at point, from z 10 to z 7.
            camera.FrameMove(0.5f);
            AssertNear(new Vector3(0, 0, 7), camera.EyeLocation, 1e-4f);
            // A second frame with no new wheel message leaves the eye where it is, so the wheel
            // input is applied once and not repeated.
            camera.FrameMove(0.5f);
            AssertNear(new Vector3(0, 0, 7), camera.EyeLocation, 1e-4f);

            // dragging 50 pixels to the right with the left button turns the view 0.5 rad to the right
            IntPtr at100 = (IntPtr)(int)NativeMethods.MakeUInt32(100, 100);
            IntPtr at150 = (IntPtr)(int)NativeMethods.MakeUInt32(150, 100);
            // A wParam of 1 is the left-button flag; lParam packs x in the low word and y in the
            // high word.
            camera.HandleMessages(form, IntPtr.Zero, Msg.LeftButtonDown, (IntPtr)1, at100);
            camera.HandleMessages(form, IntPtr.Zero, Msg.MouseMove, (IntPtr)1, at150);
            camera.FrameMove(0.02f);
            // Before the drag the eye at z 10 looked at the origin along (0, 0, -1). Turning 0.5
            // rad to the right gives (sin 0.5, 0, -cos 0.5).
            Vector3 dir = camera.LookAtPoint - camera.EyeLocation;
            AssertNear(new Vector3((float)Math.Sin(0.5), 0, -(float)Math.Cos(0.5)), dir, 1e-4f);

            // after the button is released, moving the mouse no longer turns it
            camera.HandleMessages(form, IntPtr.Zero, Msg.LeftButtonUp, IntPtr.Zero, at150);
            camera.HandleMessages(form, IntPtr.Zero, Msg.MouseMove, IntPtr.Zero, at100);
            // With the button up, the move back to x 100 leaves the direction as it was after the
            // drag.
            camera.FrameMove(0.02f);
            AssertNear(dir, camera.LookAtPoint - camera.EyeLocation, 1e-4f);
        }

        [Fact]
        public void FillCameraDataTSGivesTheViewAndDirectionOfTheCamera()
        {
            var camera = new FirstPersonCamera();
            Vector3 eye = new Vector3(0, 0, -3000);
            Vector3 lookAt = new Vector3(-200, 300, 0);
            camera.SetViewParameters(eye, lookAt);
            camera.SetProjectionParameters(MathHelper.PiOver4, 1.5f, 0.1f, 50000f);

            // a frame without input keeps the direction set
            camera.FrameMove(0.02f);
            var data = new CameraData();
            camera.FillCameraDataTS(data);

            // The expected direction is normalised here because CameraDirNormalized is a unit
            // vector while lookAt - eye is about 3021 long.
            Vector3 dir = Vector3.Normalize(lookAt - eye);
            AssertNear(eye, data.EyeLocation, 1e-3f);
            AssertNear(dir, data.CameraDirNormalized, 1e-4f);
            // The view matrix must send the point one unit ahead of the eye to (0, 0, -1), where
            // the camera looks down -Z in view space.
            AssertNear(Vector3.Zero, Vector3.Transform(eye + dir, data.ViewMx) - new Vector3(0, 0, -1), 1e-3f);
            // Exact equality holds because the expected matrix comes from the same call with the
            // same four parameters.
            Assert.Equal(Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 1.5f, 0.1f, 50000f), data.ProjectionMx);
            Assert.Equal(MathHelper.PiOver4, data.FullFieldOfViewY);
            Assert.Equal(1.5f, data.AspectRatio);
        }

        [Fact]
        public void ViewToSpaceAndSpaceToScreenAgreeOnAPoint()
        {
            var camera = new FirstPersonCamera();
            camera.SetViewParameters(new Vector3(0, 0, -3000), new Vector3(-200, 0, 0));
            camera.SetProjectionParameters(MathHelper.PiOver4, 640f / 480f, 1f, 5000f);
            var data = new CameraData();
            camera.FillCameraDataTS(data);

            Vector3 near, far, screen;
            // ViewToSpace turns pixel (200, 120) into the near and far points of the ray through
            // it, for a 640×480 screen matching the device below.
            GeometryUtil.ViewToSpace(200, 120, new System.Drawing.Size(640, 480), camera, out near, out far);
            GraphicsDevice device = Device(640, 480);
            // Near, far and a point just past near must all project back to within half a pixel of
            // (200, 120). This shows the two conversions invert each other along the whole ray.
            foreach (Vector3 p in new[] { near, far, Vector3.Lerp(near, far, 0.001f) })
            {
                GeometryUtil.SpaceToScreen(p, data, device, out screen);
                Assert.InRange(screen.X, 199.5f, 200.5f);
                Assert.InRange(screen.Y, 119.5f, 120.5f);
            }
        }

        [Fact]
        public void IniFileReadsTheUrlOfAnInternetShortcut()
        {
            string path = Path.Combine(m_dir, "link.url");
            // The decoy URL sits in another section, and the wanted key is lower-case with spaces
            // around '='. The lookup must therefore stay inside the named section, match the key
            // regardless of case and trim both sides.
            File.WriteAllText(path, "[Other]\r\nURL=http://wrong.example/\r\n[InternetShortcut]\r\nurl = http://example.org/page?a=1\r\nIconIndex=0\r\n");

            var ini = new IniFile(path);
            Assert.Equal("http://example.org/page?a=1", ini.IniReadValue("InternetShortcut", "URL"));
            // A missing key reads as an empty string, not null.
            Assert.Equal("", ini.IniReadValue("InternetShortcut", "Missing"));
        }

        [Fact]
        public void ResourceCacheLoadsEachResourceOnceAndServesTheCachedOne()
        {
            GraphicsDevice device = Device(64, 64);
            // The cache is a process-wide instance shared by every test, so UsedBytes is taken as
            // a before-and-after difference.
            ResourceCache cache = ResourceCache.GetGlobalInstance();

            string png = Path.Combine(m_dir, "tex.png");
            using (var bmp = new System.Drawing.Bitmap(8, 4))
            {
                bmp.SetPixel(1, 2, System.Drawing.Color.FromArgb(255, 10, 20, 30));
                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
            int usedBefore = cache.UsedBytes;
            Texture2D texture = cache.CreateTextureFromFile(device, png);
            Assert.Equal(8, texture.Width);
            Assert.Equal(4, texture.Height);
            uint[] pixel = new uint[1];
            texture.GetData(0, new Rectangle(1, 2, 1, 1), pixel, 0, 1);
            Assert.Equal(new Color(10, 20, 30, 255).PackedValue, pixel[0]);
            Assert.Same(texture, cache.CreateTextureFromFile(device, png));
            // An 8×4 texture at 4 bytes per texel adds 128 bytes, counted only once even though
            // the file was requested twice.
            Assert.Equal(usedBefore + 8 * 4 * 4, cache.UsedBytes);

            string dds = WriteCubeDds();
            TextureCube cube = cache.CreateCubeTextureFromFile(device, dds);
            Assert.Equal(4, cube.Size);
            Assert.Same(cube, cache.CreateCubeTextureFromFile(device, dds));

            string xml = WriteFont();
            BitmapFont font = cache.CreateFont(device, xml);
            Assert.Equal(7, font.MeasureString("AB"));
            Assert.Same(font, cache.CreateFont(device, xml));

            string fx = Path.Combine(m_dir, "plain.fx");
            // This is the smallest effect source the cache is asked to compile: one parameter and
            // a technique with an empty pass.
            File.WriteAllText(fx, "float4x4 World;\ntechnique T { pass P { } }\n");
            Effect effect = cache.CreateEffectFromFile(device, fx);
            Assert.NotNull(effect);
            Assert.Same(effect, cache.CreateEffectFromFile(device, fx));

            // a file's icon keeps its colours: GDI+'s blue-green-red-alpha bytes become the texture's red-green-blue-alpha
            string doc = Path.Combine(m_dir, "doc.icontest");
            File.WriteAllText(doc, "x");
            Texture2D icon = cache.GetFileIcon(doc, device);
            uint[] texels = new uint[icon.Width * icon.Height];
            icon.GetData(0, null, texels, 0, texels.Length);
            // The reference icon is read at the small size and compared texel by texel in
            // row-major order: index i is column i % width, row i / width.
            using (System.Drawing.Bitmap bitmap = FileIconReader.GetFileIcon(doc, FileIconReader.EnumIconSize.Small, false).ToBitmap())
                for (int i = 0; i < texels.Length; i++)
                {
                    System.Drawing.Color c = bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width);
                    Assert.Equal(new Color(c.R, c.G, c.B, c.A).PackedValue, texels[i]);
                }
        }

        [Fact]
        public void CharCountInStringCountsTheCharacterItIsGiven()
        {
            Assert.Equal(2, Base.CharCountInString("a,b,c", ','));
            Assert.Equal(2, Base.CharCountInString("/a/b/", '/'));
        }

        [Fact]
        public void BitmapTextIsAsWideAsTheFontMeasuresTheString()
        {
            GraphicsDevice device = Device(64, 64);
            BitmapFont font = new BitmapFont(WriteFont());
            font.Reset(device);

            BitmapText text = ResourceCache.GetGlobalInstance().CreateBitmapText("ABA", font, Color.Red, false);
            // "ABA" measures 4 + 3 + 4 = 11, and the plain text is 2 pixels wider, 13.
            Assert.Equal(font.MeasureString("ABA") + 2, text.Width);
            // The same text, font, colour and glow flag return the cached object.
            Assert.Same(text, ResourceCache.GetGlobalInstance().CreateBitmapText("ABA", font, Color.Red, false));

            BitmapText glowing = ResourceCache.GetGlobalInstance().CreateBitmapText("ABA", font, Color.Red, true);
            // With glow the width is 4 more than the measure, 15.
            Assert.Equal(font.MeasureString("ABA") + 4, glowing.Width);
        }

        [Fact]
        public void GetHTMLLinksListsTheLinksOfALocalPage()
        {
            string page = Path.Combine(m_dir, "page.html");
            // Only the two anchors with href count. The escaped &amp; in the first is decoded. The
            // upper-case A with a single-quoted HREF is resolved against the page's folder into a
            // file URI. The stylesheet link, the area and the name-only anchor are left out.
            File.WriteAllText(page, "<html><head><link rel=\"stylesheet\" href=\"style.css\"></head><body>\n" +
                "<a href=\"http://example.org/a?x=1&amp;y=2\">a</a> <map><area href=\"map.html\"></map>\n" +
                "<p><A class=\"c\" HREF='sub/b.html'>b</A></p><a name=\"anchor\">no link</a></body></html>");

            // The stop flag goes in by reference, so a caller can cancel the scan; false lets it
            // run to the end.
            bool stop = false;
            List<string> links = HTMLUtils.GetHTMLLinks(page, ref stop);

            Assert.Equal(new[] { "http://example.org/a?x=1&y=2", new Uri(Path.Combine(m_dir, "sub/b.html")).AbsoluteUri }, links);
        }

        [Fact]
        public void DownloadLinkKeepsAbsoluteLinksAndPutsTheBaseBeforeRelativeOnes()
        {
            string page = Path.Combine(m_dir, "list.html");
            File.WriteAllText(page, "<a href=\"http://plain.example/a\">a</a><a href=\"https://secure.example/b\">b</a><a href=\"c.html\">c</a>\n");

            var links = new List<string>();
            // Absolute http and https links are kept as they are. The relative one gets the page's
            // directory and a '/' put before it, giving a plain path, unlike the file URI from
            // GetHTMLLinks.
            HTMLUtils.DownloadLink(page, false, links);

            Assert.Equal(new[] { "http://plain.example/a", "https://secure.example/b", m_dir + "/c.html" }, links);
        }
    }
}
