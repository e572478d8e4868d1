using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using MainProxy;
using Xunit;

public class FileTests
{
    internal static string Temp(string name, byte[] content)
    {
        var dir = Path.Combine(Path.GetTempPath(), "mainproxy-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        if (content != null) File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public void DelimitedFileIsReadInChunksAsTabText()
    {
        var path = Temp("a.csv", Encoding.UTF8.GetBytes("a;\"b;c\";\"d\"\"e\"\r\n\"f\r\ng\";h;i\r\nj;;\"k\r\nl\";m\r\n"));
        var s = new DelimitedFileSession { InputEncodingName = "UTF-8" };
        string lines = null;
        Assert.Equal(-1, s.GetNextRows(2, ref lines));
        Assert.Contains("File not opened", s.GetlastError());
        Assert.Equal(1, s.OpenFile(path));
        Assert.Equal(-3, s.OpenFile(path));
        Assert.Equal("Előbb le kell zárni az előző munkamenetet!", s.GetlastError());
        Assert.Equal(2, s.GetNextRows(2, ref lines));
        Assert.Equal("a\tb;c\t\"d\"\"e\"\r\n\"f\ng\"\th\ti", lines);
        s.OutputFieldMaxCount = 3;
        Assert.Equal(1, s.GetNextRows(2, ref lines));
        Assert.Equal("j\t\t\"k\nl\"", lines);
        Assert.Equal(0, s.GetNextRows(2, ref lines));
        Assert.Equal(1, s.CloseFile());
        Assert.Equal(-1, s.OpenFile(path + ".missing"));
    }

    [Fact]
    public void DelimitedFileRecoversCodePage1250Letters()
    {
        var utf8WithStray1250 = Encoding.UTF8.GetBytes("ár;").Concat(new byte[] { 0xF5, 0xFB }).ToArray();
        var s = new DelimitedFileSession { InputEncodingName = "UTF-8", InputFieldWrapper = "" };
        string lines = null;
        s.OpenFile(Temp("u.csv", utf8WithStray1250));
        Assert.Equal(1, s.GetNextRows(5, ref lines));
        Assert.Equal("ár\tőű", lines);
        s.CloseFile();
        s = new DelimitedFileSession();
        s.OpenFile(Temp("w.csv", new byte[] { 0xE1, 0x72, 0x3B, 0xF5 }));
        s.GetNextRows(5, ref lines);
        Assert.Equal("ár\tő", lines);
        s.Dispose();
        s = new DelimitedFileSession { InputEncodingName = "UTF-16" };
        s.OpenFile(Temp("u16.csv", Encoding.Unicode.GetBytes("ő;x")));
        s.GetNextRows(5, ref lines);
        Assert.Equal("ő\tx", lines);
        s.Dispose();
    }

    [Fact]
    public void QRCodeIsAJpegOfTheReturnedSize()
    {
        int size = 0;
        var jpeg = new QRCodeMaker().GetQRCode("https://example.test/árvíz", 4, ref size);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
        using (var image = Image.FromStream(new MemoryStream(jpeg)))
        {
            Assert.Equal(size, image.Width);
            Assert.Equal(size, image.Height);
        }
        int small = 0;
        new QRCodeMaker().GetQRCode("https://example.test/árvíz", 2, ref small);
        Assert.Equal(size, small * 2);
    }

    [Fact]
    public void JsonBecomesXml()
    {
        var x = new XJson();
        Assert.Equal("<root><array><név>Ő</név><n>1</n></array></root>", x.Json2Xml("{\"név\":\"Ő\",\"n\":1}"));
        Assert.Equal("<root><array>1</array><array>2</array></root>", x.Json2Xml("[1,2]"));
        Assert.Equal("", x.Json2Xml("{\"a\":"));
        Assert.False(string.IsNullOrEmpty(x.GetlastError()));

        var json = Temp("a.json", Encoding.UTF8.GetBytes("{\"a\":\"2024-01-02T03:04:05\"}"));
        Assert.True(x.JsonFile2XmlFile(json, json + ".xml"));
        var xml = File.ReadAllText(json + ".xml");
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", xml);
        Assert.Contains("<a>2024-01-02T03:04:05</a>", xml);
        Assert.False(x.JsonFile2XmlFile(json + ".missing", json + ".xml"));
        Assert.Contains("missing", x.GetlastError());
    }
}
