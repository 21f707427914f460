/*
 * Converts a file to base64 text, a form that can sit unescaped inside a JSON string.
 */
using System.IO;
using Ionic.Zlib;
using System.Security.Cryptography;
using log4net;

namespace PrintFaxProcessor
{
    public static class FaxUtils
    {
        public static void EncodeDataFile(string inputFileName, string outputFileName)
        {
            // CreateNew throws if the output file already exists.
            using (var outputStream = new System.IO.FileStream(outputFileName,
                        System.IO.FileMode.CreateNew, System.IO.FileAccess.Write))
            {
                using (var inputDataFile = new System.IO.FileStream(inputFileName,
                        System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {

                    // Disposing the CryptoStream writes the final padded block. The output has no
                    // line breaks and grows by 4 characters per 3 input bytes, so 4096 bytes
                    // become 5464.
                    using (var base64Stream = new CryptoStream(outputStream, new ToBase64Transform(), CryptoStreamMode.Write))
                    {
                        byte[] buffer = new byte[4096];
                        while (true)
                        {
                            int readBytes = inputDataFile.Read(buffer, 0, buffer.Length);
                            if (readBytes <= 0)
                            {
                                break;
                            }
                            // base64 encode the file
                            base64Stream.Write(buffer, 0, readBytes);
                        }
                    }
                }
            }
        }
    }
}
