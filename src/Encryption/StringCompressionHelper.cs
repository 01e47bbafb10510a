/*
 * Compresses UTF-8 strings to Base64 text and back, using two formats that cannot read each
 * other's output. The GZip pair puts the uncompressed length before the compressed bytes so
 * decompression can size its buffer up front. The Compress/Decompress pair uses Brotli through the
 * private Encode and Decode methods, with no length prefix.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using BrotliSharpLib;

namespace LanraTec.Common.Encryption
{
    public class StringCompressionHelper
    {
        public string GZipCompress(string value)
        {
            var uncompressedBytes = Encoding.UTF8.GetBytes(value);
            var inputStream = new MemoryStream();
            // leaveOpen is true so inputStream can still be read after the GZipStream is disposed,
            // which is what flushes the compressed data into it.
            using (var gzipStream = new GZipStream(inputStream, CompressionMode.Compress, true))
                gzipStream.Write(uncompressedBytes, 0, uncompressedBytes.Length);

            inputStream.Position = 0;
            var gzipBytes = new byte[inputStream.Length];
            inputStream.Read(gzipBytes, 0, gzipBytes.Length);
            // Output layout is a 4-byte uncompressed length from BitConverter, in machine byte
            // order, then the gzip bytes. For example, 100 UTF-8 bytes that compress to 40 give 44
            // bytes before Base64.
            var outputBytes = new byte[gzipBytes.Length + 4];
            Buffer.BlockCopy(gzipBytes, 0, outputBytes, 4, gzipBytes.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(uncompressedBytes.Length), 0, outputBytes, 0, 4);

            return Convert.ToBase64String(outputBytes);
        }

        public string GZipDecompress(string compressedValue)
        {
            var gzipBytes = Convert.FromBase64String(compressedValue);
            using (var memoryStream = new MemoryStream())
            {
                // Reads the length prefix written by GZipCompress; that number alone decides the
                // output buffer size.
                var dataLength = BitConverter.ToInt32(gzipBytes, 0);
                memoryStream.Write(gzipBytes, 4, gzipBytes.Length - 4);

                var unzippedBytes = new byte[dataLength];

                // Rewinds so the GZipStream reads the copied data from its start.
                memoryStream.Position = 0;
                using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    var offset = 0;
                    int read;
                    // Read may return fewer bytes than asked for, so the loop keeps going until
                    // the buffer is full or the stream ends.
                    while (offset < unzippedBytes.Length && (read = gzipStream.Read(unzippedBytes, offset, unzippedBytes.Length - offset)) > 0)
                        offset += read;
                }

                return Encoding.UTF8.GetString(unzippedBytes);
            }
        }


        public string Compress(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(Encode(bytes));
        }

        public string Decompress(string compressedValue)
        {
            var bytes = Convert.FromBase64String(compressedValue);
            var unzippedBytes = Decode(bytes);
            return Encoding.UTF8.GetString(unzippedBytes);
        }

        private byte[] Encode(byte[] input)
        {
            using (var memoryStream = new MemoryStream(input))
            using (var outputStream = new MemoryStream())
            using (var bs = new BrotliStream(outputStream, CompressionMode.Compress))
            {
                // Quality 11 is Brotli's highest setting, and window 22 is the log2 of the sliding
                // window size.
                bs.SetQuality(11);
                bs.SetWindow(22);
                memoryStream.CopyTo(bs);
                // Close writes the final Brotli block before the output is read.
                // MemoryStream.ToArray still works after the stream is closed.
                bs.Close();
                return outputStream.ToArray();
            }
        }

        private byte[] Decode(byte[] input)
        {
            // Decompresses the whole input into memory; ToArray returns every written byte
            // whatever the stream position is.
            using (var memoryStream = new MemoryStream(input))
            using (var brotliStream = new BrotliStream(memoryStream, CompressionMode.Decompress))
            using (var outputStream = new MemoryStream())
            {
                brotliStream.CopyTo(outputStream);
                outputStream.Seek(0, SeekOrigin.Begin);
                return outputStream.ToArray();
            }
        }
    }
}
