/*
 * Converts site data to and from JSON with Json.NET. SitesAddrToJson writes an indented object
 * whose "sitesAddr" array holds the addresses. SitesInfoToJson writes a "sitesInfo" array with one
 * object per site. JsonToSitesAddr does not look for a property name. It collects every string
 * value in the input at any depth, so it reads back the address output and any other JSON made of
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.IO;

namespace SslCertServiceIISCom
{
    public class DataConvert
    {
        /// <summary>
        /// 将Json字符串转换为站点地址列表
        /// </summary>
        /// <param name="jarrayList">json返回值</param>
        /// <param name="siteList">站点网址列表</param>
        public static void JsonToSitesAddr(string jarrayList, out List<string> siteList)
        {
            // The out list is created before parsing, so input with no string values gives an
            // empty list.
            siteList = new List<string>();
            JsonTextReader reader = new JsonTextReader(new StringReader(jarrayList));

            while (reader.Read())
            {
                if (reader.Value != null)
                {
                    // Property names arrive as PropertyName tokens and numbers or booleans have
                    // other token types, so only string values are kept. Duplicates stay in input
                    // order. Example: {"sitesAddr":["a","b"]} yields [a, b].
                    if (reader.TokenType == JsonToken.String)
                    {
                        siteList.Add(reader.Value.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// 将站点地址列表数据转换为Json字符串
        /// </summary>
        public static string SitesAddrToJson(List<string> sitesAddr)
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.Formatting = Formatting.Indented;

                writer.WriteStartObject();

                writer.WritePropertyName("sitesAddr");
                writer.WriteStartArray();

                foreach (string siteAddr in sitesAddr)
                {
                    writer.WriteValue(siteAddr);
                }                

                // WriteEnd closes the innermost open container, here the array, before the outer
                // object is closed.
                writer.WriteEnd();
                writer.WriteEndObject();
            }

            return sb.ToString();
        }


        internal static string SitesInfoToJson(List<SiteInfo> sitesInfo)
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.Formatting = Formatting.Indented;

                writer.WriteStartObject();

                writer.WritePropertyName("sitesInfo");
                writer.WriteStartArray();

                foreach (SiteInfo oneSite in sitesInfo)
                {
                    // Each site becomes one object with the keys siteAddr, siteDir, port and
                    // isHttps in that fixed order.
                    writer.WriteStartObject();

                    writer.WritePropertyName("siteAddr");
                    writer.WriteValue(oneSite.siteAddr);

                    writer.WritePropertyName("siteDir");
                    writer.WriteValue(oneSite.siteDir);

                    writer.WritePropertyName("port");
                    writer.WriteValue(oneSite.port);

                    writer.WritePropertyName("isHttps");
                    writer.WriteValue(oneSite.isHttps);

                    writer.WriteEndObject();
                }

                writer.WriteEnd();
                writer.WriteEndObject();
            }

            // Result shape: {"sitesInfo":[{"siteAddr":…,"siteDir":…,"port":…,"isHttps":…}, …]},
            // with indented formatting.
            return sb.ToString();
        }
    }
}
