using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace Custom.Coroutines
{
    /// <summary>
    /// Form fields of a RoutineHttpRequest: sent as the body of a POST, or added to the URL of a GET.
    /// </summary>
    public class URLForm : NameValueCollection
    {
        /// <summary>
        /// The fields as query text, escaped: "name=a%20b&amp;id=2".
        /// </summary>
        public override string ToString()
        {
            StringBuilder query = new StringBuilder();
            for (int i = 0; i < Count; i++)
            {
                if (query.Length > 0)
                {
                    query.Append('&');
                }
                query.Append(System.Uri.EscapeDataString(GetKey(i)));
                query.Append('=');
                query.Append(System.Uri.EscapeDataString(Get(i) ?? string.Empty));
            }
            return query.ToString();
        }

        public void WriteBytesStreamASCII(Stream stream)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(ToString());
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
