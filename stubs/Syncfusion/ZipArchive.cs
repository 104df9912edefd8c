/*
 * Stand-in for Syncfusion.Compression.Zip.ZipArchive (a paid library, not served here): a wrapper
 * over SharpZipLib that opens password-protected archives (ZipCrypto or AES). The entries are
 * extracted during Open, and a wrong or missing password throws "Incorrect Password". Dispose
 * releases the extracted entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Syncfusion.Compression.Zip
{
    public class ZipArchive : IDisposable
    {
        private readonly List<ZipArchiveItem> items = new List<ZipArchiveItem>();

        public bool CheckCrc { get; set; }
        public ZipArchiveItem[] Items => items.ToArray();

        public void Open(Stream stream, bool closeStream, string password)
        {
            using var zip = new ZipFile(stream, !closeStream) { Password = password };
            try
            {
                foreach (ZipEntry entry in zip)
                {
                    if (!entry.IsFile)
                        continue;
                    var data = new MemoryStream();
                    using (Stream input = zip.GetInputStream(entry))
                        input.CopyTo(data);
                    data.Position = 0;
                    items.Add(new ZipArchiveItem(entry.Name, data));
                }
            }
            catch (ZipException ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                items.Clear();
                throw new Exception("Incorrect Password", ex);
            }
        }

        public void Dispose()
        {
            foreach (ZipArchiveItem item in items)
                item.DataStream.Dispose();
            items.Clear();
        }
    }

    public class ZipArchiveItem
    {
        internal ZipArchiveItem(string itemName, Stream dataStream)
        {
            ItemName = itemName;
            DataStream = dataStream;
        }

        public string ItemName { get; }
        public Stream DataStream { get; }
    }
}
