/*
 * Extension methods that read one named property from a Json.NET JObject and return it only when
 * its token type matches the kind asked for. Each method first sets its out value to a default. It
 * returns false when the property is missing or holds another type. It returns true when the
 * property is found with the matching type, or when the looked-up token is null, and in that case
 * the default is kept.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils
{
    internal static class JsonExtension
    {
        /// <summary>
        /// For {"name":"x"} this yields true and "x"; for {"name":5} it yields false and null,
        /// because an integer token is not a string.
        /// </summary>
        internal static bool TryGetString(this JObject json, string name, out string value)
        {
            value = null;
            JToken token;
            bool isPresent = json.TryGetValue(name, out token);
            if (!isPresent)
            {
                return false;
            }
            if (token == null)
            {
                return true;
            }

            if (token.Type == JTokenType.String)
            {
                // ToString on a string token gives its bare text, without JSON quotes.
                value = token.ToString();
                return true;
            }
            return false;
        }


        internal static bool TryGetArray(this JObject json, string name, out JArray objectArray)
        {
            objectArray = null;
            JToken token;
            bool isPresent = json.TryGetValue(name, out token);
            if (!isPresent)
            {
                return false;
            }
            if (token == null)
            {
                return true;
            }

            if (token.Type == JTokenType.Array)
            {
                // The cast returns the token held by the parent object, so edits to this array
                // also change json.
                objectArray = (JArray)token;
                return true;
            }
            return false;
        }

        internal static bool TryGetJsonObject(this JObject json, string name, out JObject jsonObject)
        {
            jsonObject = null;
            JToken token;
            bool isPresent = json.TryGetValue(name, out token);
            if (!isPresent)
            {
                return false;
            }
            if (token == null)
            {
                return true;
            }

            if (token.Type == JTokenType.Object)
            {
                // As with arrays, the returned object is the parent's own token, not a separate
                // one.
                jsonObject = (JObject)token;
                return true;
            }
            return false;
        }

        internal static bool TryGetAsInteger(this JObject json, string name, out int value)
        {
            // The -1 default also survives a true result when the token is null, so true alone
            // does not prove an integer was read; {"n":"3"} yields false and -1.
            value = -1;
            JToken token;
            bool isPresent = json.TryGetValue(name, out token);
            if (!isPresent)
            {
                return false;
            }
            if (token == null)
            {
                return true;
            }

            if (token.Type == JTokenType.Integer)
            {
                value = (int)token;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A nullable out value lets the result stay null when the property is missing, has another
        /// type, or its token is null.
        /// </summary>
        internal static bool TryGetAsBoolean(this JObject json, string name, out bool? value)
        {
            value = null;
            JToken token;
            bool isPresent = json.TryGetValue(name, out token);
            if (!isPresent)
            {
                return false;
            }
            if (token == null)
            {
                return true;
            }

            if (token.Type == JTokenType.Boolean)
            {
                value = (bool)token;
                return true;
            }
            return false;
        }

    }
}
