/*
 * Named values exchanged with web service calls, kept as a string-keyed dictionary. Each typed
 * property wraps one fixed key through AddOrUpdate and the Get helpers, so property access and raw
 * key access share one entry. Reading an absent key returns a default rather than throwing: null,
 * false, 0, or NaN from GetDoubleOrNull. Nested rows may be stored as a Newtonsoft JArray or as a
 * List<WsData>. IsList recognises both, and GetList returns them as a list.
 */
using System;
using System.Collections.Generic;

namespace Timbrature.Models
{
    public class WsData : Dictionary<string, object>
    {
        /// <summary>
        /// Keys are matched case-sensitively, so "username" and a "Username" entry would be
        /// separate values.
        /// </summary>
        public string Username
        {
            get { return GetString("username"); }
            set { AddOrUpdate("username", value); }
        }


        public string Password
        {
            get { return GetString("password"); }
            set { AddOrUpdate("password", value); }
        }

        /// <summary>
        /// A missing key reads as 0. A value that Convert.ToInt32 cannot convert throws.
        /// </summary>
        public int UserId
        {
            get { return GetInt("userid"); }
            set { AddOrUpdate("userid", value); }
        }

        public int IdUtente
        {
            get { return GetInt("idutente"); }
            set { AddOrUpdate("idutente", value); }
        }


        public string DeviceID
        {
            get { return GetString("deviceId"); }
            set { AddOrUpdate("deviceId", value); }
        }


        public string DeviceDescription
        {
            get { return GetString("deviceDescription"); }
            set { AddOrUpdate("deviceDescription", value); }
        }

        public string Errore
        {
            get { return GetString("errore"); }
            set { AddOrUpdate("errore", value); }
        }

        public string DataUltimaSincronizzazione
        {
            get { return GetString("dataultimasincronizzazione"); }
            set { AddOrUpdate("dataultimasincronizzazione", value); }
        }
        public string LastSync
        {
            get { return GetString("lastSync"); }
            set { AddOrUpdate("lastSync", value); }
        }
        #region Helper methods
        /// <summary>
        /// Replaces an existing value or adds a new one, so a setter can run repeatedly without Add
        /// throwing on a duplicate key.
        /// </summary>
        public void AddOrUpdate(string key, object val)
        {
            if (ContainsKey(key))
                this[key] = val;
            else
                Add(key, val);

        }
        /// <summary>
        /// Returns the stored value's ToString, e.g. a stored 5 gives "5".
        /// </summary>
        public string GetString(string key)
        {
            if (ContainsKey(key))
                return this[key].ToString();
            return null;
        }
        public bool GetBoolean(string key)
        {
            if (ContainsKey(key))
                return Convert.ToBoolean(this[key]);
            return false;
        }
        public int GetInt(string key)
        {
            if (ContainsKey(key))
                return (Convert.ToInt32(this[key]));
            return 0;
        }
        public double GetDouble(string key)
        {
            if (ContainsKey(key))
                return Convert.ToDouble(this[key]);
            return 0;
        }
        /// <summary>
        /// Differs from GetDouble only for a missing key, returning NaN instead of 0. Test the
        /// result with double.IsNaN, since NaN never equals itself.
        /// </summary>
        public double GetDoubleOrNull(string key)
        {
            if (ContainsKey(key))
                return Convert.ToDouble(this[key]);
            return Double.NaN;
        }
        /// <summary>
        /// GetList indexes directly and throws on a missing key, so check IsList first.
        /// </summary>
        internal bool IsList(string key)
        {
            if (ContainsKey(key))
            {
                if (this[key] is Newtonsoft.Json.Linq.JArray)
                    return true;
                if (this[key] is List<WsData>)
                    return true;

            }
            return false;
        }

        /// <summary>
        /// The list that IsList recognises, as rows: a JArray is converted, a List&lt;WsData&gt; is
        /// returned as it is.
        /// </summary>
        internal List<WsData> GetList(string key)
        {
            if (this[key] is Newtonsoft.Json.Linq.JArray)
                return ((Newtonsoft.Json.Linq.JArray)this[key]).ToObject<List<WsData>>();
            // A value of any other type throws InvalidCastException here.
            return (List<WsData>)this[key];
        }
        #endregion
    }



}
