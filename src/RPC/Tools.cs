/*
 * Holds helpers shared by the RPC code. Type names resolve through a cache that is filled from
 * loaded assemblies or by explicit assignment. Strings are deflate-compressed as UTF-8 and
 * restored the same way. Deserialize inflates a body only when contentEncoding is exactly
 * "Deflate", otherwise it reads plain UTF-8 JSON, and it returns the default value instead of
 * throwing.
 */
using Newtonsoft.Json;
using RaldaNo.Logger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace RaldaNo.TDMessage.RabbitMQ.RPC
{
    public static class Tools
    {
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Maps a name to a type. The first entry stored for a name wins, because both writers use
        /// TryAdd.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> m_MessageTypeCache = new ConcurrentDictionary<string, Type>();

        public static bool DoNotUseCompression { get; set; } = false;

        /// <summary>
        /// Find the message type corresponding to the type name among the loaded assemblies
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public static Type GetType(string typeName)
        {
            // Only types that are found get cached; an unknown name scans every loaded assembly
            // again on each call and returns null. Assembly.GetType expects a namespace-qualified
            // name.
            if (m_MessageTypeCache.TryGetValue(typeName, out Type type))
            {
                return type;
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName);
                if (type != null)
                {
                    m_MessageTypeCache.TryAdd(typeName, type);
                    break;
                }
            }
            return type;
        }

        public static void AssignMessageTypeProxy(Type type, string typeName = null)
        {
            // An existing entry for the key is kept. The key defaults to the short type name,
            // while the assembly scan in GetType needs a qualified name.
            m_MessageTypeCache.TryAdd(typeName ?? type.Name, type);
        }

        public static byte[] ZipStr(String value)
        {
            using (var msi = new MemoryStream())
            {
                // The writer and deflate stream are disposed before ToArray so that the final
                // compressed block is flushed into the buffer.
                using (var gs = new DeflateStream(msi, CompressionMode.Compress))
                using (var sw = new StreamWriter(gs, Encoding.UTF8))
                {
                    sw.Write(value);
                }
                return msi.ToArray();
            }
        }

        public static string UnZipStr(byte[] input)
        {
            using (var msi = new MemoryStream(input))
            using (var gs = new DeflateStream(msi, CompressionMode.Decompress))
            using (var sr = new StreamReader(gs, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        public static T Deserialize<T>(string contentEncoding, byte[] bytes, JsonSerializerSettings serializerSettings = null)
        {
            // A null body gives default(T), and parse failures are logged and also give
            // default(T), so callers must check for null.
            if (bytes == null) return default(T);
            Type type = typeof(T);
            try
            {
                return (T)JsonConvert.DeserializeObject(contentEncoding == "Deflate" ? UnZipStr(bytes) : Encoding.UTF8.GetString(bytes), type, serializerSettings);
            }
            catch (Exception ex)
            {
                m_Log.ErrorFormat("Could not desearialize message:{0} bytes:{1} :: {2}", type.Name, bytes.Length, Encoding.UTF8.GetString(bytes), ex);
                return default(T);
            }
        }
    }
}
