/*
 * Turns the command-line text, or a built-in sample when no arguments are given, into UTF-8 bytes
 * and prints what several MainProxy helpers make of it. The output shows two hashes, a compression
 * round trip and a 3DES round trip (each printing the text it gets back), a JSON-to-XML
 * conversion, and the size of a QR code.
 */
using System;
using System.Text;
using MainProxy;

// Calls a few MainProxy classes the way a host application does, on the text given on the command line.
class Program
{
    static void Main(string[] args)
    {
        string text = args.Length > 0 ? string.Join(" ", args) : "árvíztűrő tükörfúrógép";
        byte[] data = Encoding.UTF8.GetBytes(text);

        var crypto = new Crypto();
        Console.WriteLine("SHA3-512:  " + crypto.GetHash(data, "SHA3-512"));
        Console.WriteLine("SHA-256:   " + crypto.GetHash(data, "SHA-256"));

        byte[] zipped = new Compress().Zip(data);
        Console.WriteLine("gzip:      " + data.Length + " -> " + zipped.Length + " bytes, back: " + Encoding.UTF8.GetString(new Compress().UnZip(zipped)));

        byte[] secret = crypto.Encrypt3DES(data, Encoding.UTF8.GetBytes("jelszó"));
        Console.WriteLine("3DES:      " + Convert.ToBase64String(secret) + " -> " + Encoding.UTF8.GetString(crypto.Decrypt3DES(secret, Encoding.UTF8.GetBytes("jelszó"))));

        // SerializeObject quotes and escapes the text, so the hand-built object literal stays
        // valid JSON for any input, including quotes or backslashes.
        Console.WriteLine("JSON->XML: " + new XJson().Json2Xml("{\"text\":" + Newtonsoft.Json.JsonConvert.SerializeObject(text) + "}"));

        int size = 0;
        byte[] jpeg = new QRCodeMaker().GetQRCode(text, 4, ref size);
        Console.WriteLine("QR code:   " + jpeg.Length + " bytes JPEG, " + size + "x" + size + " pixels");
    }
}
