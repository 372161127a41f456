using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Elrevia.Data.Web.Tests
{
    // The blob controls serve a column's bytes through the page (session) or a cache file.
    [Collection("host")]
    public class BlobTests
    {
        readonly HostFixture host;
        public BlobTests(HostFixture host) { this.host = host; }

        // The served copy's data as it is now (other tests may have applied changes to it).
        DataRow Customer(string html)
        {
            string id = Regex.Match(html, "<span id=\"IdLabel\">(\\d+)</span>").Groups[1].Value;
            var ds = new DataSet();
            ds.ReadXml(Path.Combine(host.AppDir, "Customers.xml"), XmlReadMode.ReadSchema);
            return ds.Tables["Customers"].Rows.Cast<DataRow>().Single(r => r["CustomerID"].ToString() == id);
        }

        // The URL in the given attribute of the one tag that also carries the marker text.
        static string Url(string html, string tag, string attr, string marker = "")
        {
            var t = Regex.Matches(html, "<" + tag + "\\b[^>]*>").Cast<Match>()
                .Single(m => m.Value.Contains(marker) && m.Value.Contains(" " + attr + "=\""));
            return WebUtility.HtmlDecode(Regex.Match(t.Value, " " + attr + "=\"([^\"]*)\"").Groups[1].Value);
        }

        [Fact]
        public void ImageSoundAndVideoServeTheCurrentCustomersBytes()
        {
            var s = host.NewSession();
            byte[] first = null;
            foreach (string click in new[] { null, "Customers:Next" })
            {
                string html = click == null ? s.Get("Default.aspx") : s.Click(click);
                Assert.DoesNotContain("Internal error", html);
                DataRow row = Customer(html);
                string picture = Url(html, "img", "src", "id=\"PictureImage\"");
                string cached = Url(html, "img", "src", "id=\"PictureCacheImage\"");
                string sound = Url(html, "embed", "src", "elreviaimageid=SoundPlayer");
                string video = Url(html, "image", "dynsrc", "elreviaimageid=VideoPlayer");
                string cachedSound = Url(html, "embed", "src", "_BrlndSndSoundCachePlayer");
                string cachedVideo = Url(html, "image", "dynsrc", "_BrlndSndVideoCachePlayer");
                Assert.Equal((string)row["PictureUrl"], Url(html, "img", "src", "id=\"PictureUrlImage\""));
                Assert.StartsWith(host.BaseUrl, picture);   // the port is kept
                Assert.Matches("^" + Regex.Escape(host.BaseUrl) + "_BrlndImgPictureCacheImage\\w+$", cached);
                Assert.True(File.Exists(Path.Combine(host.AppDir, cached.Substring(host.BaseUrl.Length))));

                // Sound and video first: their requests must leave the page's cache file in place.
                Assert.Equal((byte[])row["Sound"], s.GetBytes(sound));
                Assert.Equal((byte[])row["Video"], s.GetBytes(video));
                Assert.Equal((byte[])row["Picture"], s.GetBytes(cached));
                Assert.Equal((byte[])row["Picture"], s.GetBytes(picture));
                Assert.Equal(200, s.Status);

                // Cache files: no session ID in their names, the clips' own extensions, and
                // another user's first visit leaves them in place.
                foreach (string url in new[] { cached, cachedSound, cachedVideo })
                    Assert.DoesNotContain(s.SessionId, url);
                Assert.EndsWith(".mp3", cachedSound);
                Assert.EndsWith(".mpg", cachedVideo);
                host.NewSession().Get("Default.aspx");
                Assert.Equal((byte[])row["Picture"], s.GetBytes(cached));
                Assert.Equal((byte[])row["Sound"], s.GetBytes(cachedSound));
                Assert.Equal((byte[])row["Video"], s.GetBytes(cachedVideo));
                if (first == null) first = (byte[])row["Picture"];
                else Assert.NotEqual(first, (byte[])row["Picture"]);
            }
        }

        class ImageTypeProbe : DBWebImage
        {
            public ImageType Type(byte[] data, out int start) => GetImageType(data, out start);
        }

        static byte[] Bytes(string ascii, params byte[] head) => head.Concat(Encoding.ASCII.GetBytes(ascii)).ToArray();

        // GetImageType looks at the first 12 bytes only; PNG is reported as GIF; "BM" at offset 8
        // is a bitmap behind an 8-byte prefix; anything else is taken for a JPEG.
        [Fact]
        public void GetImageTypeBranches()
        {
            var cases = new[]
            {
                new { Data = Bytes("GIF89a12345"), Type = ImageType.itNone, Start = 0 },      // 11 bytes
                new { Data = Bytes("GIF89a123456"), Type = ImageType.itGif, Start = 0 },
                new { Data = Bytes("gif87a123456"), Type = ImageType.itGif, Start = 0 },
                new { Data = Bytes("PNG\r\n\u001a\n\0\0\0\r", 0x89), Type = ImageType.itGif, Start = 0 },
                new { Data = Bytes("BM6\0\0\0\0\0\0\0\0\0"), Type = ImageType.itBmp, Start = 0 },
                new { Data = Bytes("01234567BM89"), Type = ImageType.itBmp, Start = 8 },
                new { Data = Bytes("\u0010JFIF\0\u0001", 0xFF, 0xD8, 0xFF, 0xE0, 0x00), Type = ImageType.itJpg, Start = 0 },
                new { Data = new byte[12], Type = ImageType.itJpg, Start = 0 },
            };
            var probe = new ImageTypeProbe();
            foreach (var c in cases)
            {
                int start;
                Assert.Equal(c.Type, probe.Type(c.Data, out start));
                Assert.Equal(c.Start, start);
            }
        }
    }
}
