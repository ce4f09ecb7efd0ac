// Stand-in of the Unity engine: WWWForm, the form that UnityWebRequest.Post sends; urlencoded,
// or multipart/form-data once it holds binary data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly List<string> fieldNames = new List<string>();
        private readonly List<byte[]> fieldValues = new List<byte[]>();
        private readonly List<string> fileNames = new List<string>();
        private readonly List<string> mimeTypes = new List<string>();
        private readonly string boundary;
        private bool containsFiles;

        public WWWForm()
        {
            const string chars = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            char[] b = new char[40];
            System.Random random = new System.Random();
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = chars[random.Next(chars.Length)];
            }
            boundary = new string(b);
        }

        public void AddField(string fieldName, string value)
        {
            AddField(fieldName, value, Encoding.UTF8);
        }

        public void AddField(string fieldName, string value, Encoding e)
        {
            fieldNames.Add(fieldName);
            // A null value is sent here as an empty field, whereas Unity's WWWForm throws on a
            // null value.
            fieldValues.Add((e ?? Encoding.UTF8).GetBytes(value ?? ""));
            fileNames.Add(null);
            // This stub always labels the part utf-8, even when another encoding produced the
            // bytes, whereas Unity's WWWForm writes the passed encoding's WebName into this
            // charset.
            mimeTypes.Add("text/plain; charset=\"utf-8\"");
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void AddBinaryData(string fieldName, byte[] contents)
        {
            AddBinaryData(fieldName, contents, null, null);
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName)
        {
            AddBinaryData(fieldName, contents, fileName, null);
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            containsFiles = true;
            fieldNames.Add(fieldName);
            // This stub turns null contents into an empty part, where Unity throws. It also skips
            // Unity's PNG check, so PNG contents still fall back to fieldName.dat and
            // application/octet-stream here, where Unity would use .png and image/png.
            fieldValues.Add(contents ?? Array.Empty<byte>());
            fileNames.Add(fileName ?? fieldName + ".dat");
            mimeTypes.Add(string.IsNullOrEmpty(mimeType) ? "application/octet-stream" : mimeType);
        }

        public Dictionary<string, string> headers
        {
            get
            {
                Dictionary<string, string> result = new Dictionary<string, string>();
                result["Content-Type"] = containsFiles
                    ? "multipart/form-data; boundary=" + boundary
                    : "application/x-www-form-urlencoded";
                return result;
            }
        }

        public byte[] data
        {
            get
            {
                using MemoryStream stream = new MemoryStream();
                if (containsFiles)
                {
                    for (int i = 0; i < fieldNames.Count; i++)
                    {
                        StringBuilder part = new StringBuilder();
                        part.Append("--").Append(boundary).Append("\r\n");
                        if (fileNames[i] == null)
                        {
                            part.Append("Content-Type: ").Append(mimeTypes[i]).Append("\r\n");
                            part.Append("Content-disposition: form-data; name=\"").Append(fieldNames[i]).Append("\"\r\n\r\n");
                        }
                        else
                        {
                            part.Append("Content-disposition: form-data; name=\"").Append(fieldNames[i])
                                .Append("\"; filename=\"").Append(fileNames[i]).Append("\"\r\n");
                            part.Append("Content-Type: ").Append(mimeTypes[i]).Append("\r\n\r\n");
                        }
                        Write(stream, Encoding.UTF8.GetBytes(part.ToString()));
                        Write(stream, fieldValues[i]);
                        Write(stream, Encoding.UTF8.GetBytes("\r\n"));
                    }
                    Write(stream, Encoding.UTF8.GetBytes("--" + boundary + "--\r\n"));
                }
                else
                {
                    for (int i = 0; i < fieldNames.Count; i++)
                    {
                        if (i > 0)
                        {
                            stream.WriteByte((byte)'&');
                        }
                        Write(stream, Encoding.UTF8.GetBytes(Networking.UnityWebRequest.EscapeURL(fieldNames[i] ?? "")));
                        stream.WriteByte((byte)'=');
                        Write(stream, Encoding.UTF8.GetBytes(Networking.UnityWebRequest.EscapeBytes(fieldValues[i])));
                    }
                }
                return stream.ToArray();
            }
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
