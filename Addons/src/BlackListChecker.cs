/*
 * Downloads a site's add-on blacklist as JSON over HTTP GET and turns it into a list of Addon
 * entities.
 */
using Netios;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Addons
{
    public class BlackListChecker
    {
        private NetHTTP httpc;

        public BlackListChecker()
        {
            httpc = new NetHTTP();
        }

        public List<Entities.Addon> GetBlackAddonsNames(string website)
        {
            List<Entities.Addon> addons = new List<Entities.Addon>();
            // Any failure in the request or in parsing is swallowed, so callers get the empty list
            // instead of an exception.
            try
            {
                string json = httpc.pub_doGET(website + "/ucenter/softwareapi/addonBlackList.html", Encoding.UTF8);
                // A null, empty or "[]" response skips deserialization and returns the empty list.
                if (json != null && json != "" && json != "[]")
                {
                    JsonSerializer serializer = new JsonSerializer();
                    using (StringReader sr = new StringReader(json))
                    {
                        addons = serializer.Deserialize(new JsonTextReader(sr), typeof(List<Entities.Addon>)) as List<Entities.Addon>;
                    }
                }
            }
            catch (Exception)
            {
            }
            return addons;
        }
    }
}
