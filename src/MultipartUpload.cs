/*
 * Builds a multipart/form-data body in memory from a dictionary of part names and values, posts it
 * in one HTTP request and returns the response. A value that is a FileParameter becomes a file
 * part, with a filename, a content type and its raw bytes. Any other value is written as text. The
 * whole body is buffered before sending so that Content-Length can be set exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace evtanor
{
    public static class MultipartUpload
    {
        public class FileParameter
        {
            public byte[] File;
            public string FileName;
            public string ContentType;

            public FileParameter(byte[] file, string fileName, string contentType)
            {
                File = file;
                FileName = fileName;
                ContentType = contentType;
            }
        }

        public static HttpWebResponse MultipartFormDataPost(string postUrl, string userAgent, Dictionary<string, object> postParameters)
        {
            // Formatting the Guid with "N" gives 32 hex digits without dashes, so this boundary is
            // very unlikely to occur inside the part data.
            string boundary = "----------" + Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            foreach (var param in postParameters)
            {
                string header;
                var file = param.Value as FileParameter;
                if (file != null)
                    header = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + param.Key + "\"; filename=\"" +
                        file.FileName + "\"\r\nContent-Type: " + file.ContentType + "\r\n\r\n";
                else
                    header = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + param.Key + "\"\r\n\r\n" + param.Value;
                byte[] headerBytes = Encoding.UTF8.GetBytes(header);
                body.Write(headerBytes, 0, headerBytes.Length);
                if (file != null)
                    body.Write(file.File, 0, file.File.Length);
                // Every part, whether file or text, ends with CRLF before the next boundary line
                // or the closing footer.
                body.Write(Encoding.UTF8.GetBytes("\r\n"), 0, 2);
            }
            // The closing delimiter is the boundary with "--" on both ends. With an empty
            // dictionary the body is only this footer.
            byte[] footer = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
            body.Write(footer, 0, footer.Length);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(postUrl);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = userAgent;
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                body.WriteTo(requestStream);
            }
            // GetResponse throws WebException for connection failures and error statuses, so
            // callers handle failures and dispose the returned response.
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
