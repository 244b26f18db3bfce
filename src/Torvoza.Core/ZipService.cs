using System.Data;
using System.IO;
using System.IO.Compression;

namespace Torvoza.Core
{
    public static class ZipService
    {
        /// <summary>Reads a DataSet from the GZip of its XML with schema.</summary>
        public static DataSet DecompressBigData(byte[] data)
        {
            DataSet ds = new DataSet();
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                ds.ReadXml(zip, XmlReadMode.ReadSchema);
            }
            return ds;
        }
    }
}
