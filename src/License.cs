/*
 * Models a per-computer subscription and maps its plan name to a per-file byte limit, display text
 * and price, with plan names matched case-insensitively and any unknown name treated as Free.
 * Parse checks a key offline for shape and expiry. Verify then optionally asks a payment server to
 * confirm it. Load and Save keep the accepted result in a small JSON file. None of Parse, Load or
 * Verify returns a paid plan whose expiry date has already passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Continuum
{
    // One subscription per computer. Free — 512 MB per file. Paid plans lift the
    // per-file limit.
    internal sealed class LicenseInfo
    {
        /// <summary>
        /// The defaults describe the Free plan. Expires at DateTime.MinValue means no known expiry:
        /// Until shows it as an empty string, and Load and Verify do not treat it as expired.
        /// </summary>
        public string Plan = "Free";
        public string Key = "";
        public DateTime Expires = DateTime.MinValue;

        public bool IsFree { get { return string.Equals(Plan, "Free", StringComparison.OrdinalIgnoreCase); } }
        public long LimitBytes { get { return License.LimitFor(Plan); } }
        public string LimitText { get { return License.LimitText(Plan); } }
        public string Until { get { return Expires == DateTime.MinValue ? "" : Expires.ToString("dd.MM.yyyy"); } }
    }

    internal static class License
    {
        public static readonly string[] Plans = { "Free", "Pro", "Plus" };

        /// <summary>
        /// The limits are binary multiples: 512 × 1024² = 536870912, 5 × 1024³ = 5368709120 and 20
        /// × 1024³ = 21474836480. Anything that is not Pro or Plus, including null, gets the Free
        /// limit.
        /// </summary>
        public static long LimitFor(string plan)
        {
            if (string.Equals(plan, "Plus", StringComparison.OrdinalIgnoreCase)) return 21474836480L; // 20 GB
            if (string.Equals(plan, "Pro",  StringComparison.OrdinalIgnoreCase)) return 5368709120L;  // 5 GB
            return 536870912L; // 512 MB
        }

        /// <summary>
        /// Uses the same matching as LimitFor, so each plan name has to be handled the same way in
        /// all of these lookups and in NormalizePlan.
        /// </summary>
        public static string LimitText(string plan)
        {
            if (string.Equals(plan, "Plus", StringComparison.OrdinalIgnoreCase)) return "до 20 ГБ на файл";
            if (string.Equals(plan, "Pro",  StringComparison.OrdinalIgnoreCase)) return "до 5 ГБ на файл";
            return "до 512 МБ на файл";
        }

        public static string LimitShort(string plan)
        {
            if (string.Equals(plan, "Plus", StringComparison.OrdinalIgnoreCase)) return "20 ГБ";
            if (string.Equals(plan, "Pro",  StringComparison.OrdinalIgnoreCase)) return "5 ГБ";
            return "512 МБ";
        }

        public static string Price(string plan)
        {
            if (string.Equals(plan, "Plus", StringComparison.OrdinalIgnoreCase)) return "$5.99";
            if (string.Equals(plan, "Pro",  StringComparison.OrdinalIgnoreCase)) return "$2.99";
            return "$0";
        }

        public static LicenseInfo Free()
        {
            return new LicenseInfo();
        }

        /// <summary>
        /// Maps any casing to the spelling used elsewhere, e.g. "pRo" becomes "Pro". Null, empty
        /// and unknown values become "Free".
        /// </summary>
        public static string NormalizePlan(string value)
        {
            if (string.Equals(value, "Pro", StringComparison.OrdinalIgnoreCase)) return "Pro";
            if (string.Equals(value, "Plus", StringComparison.OrdinalIgnoreCase)) return "Plus";
            return "Free";
        }

        // key format: CNT-<PLAN>-<yyyyMMdd>-<hex serial, at least 8 digits>
        public static LicenseInfo Parse(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // The key is trimmed and upper-cased before splitting, so lower-case keys pass. A key
            // with extra dashes splits into more than four parts and is rejected.
            string[] k = key.Trim().ToUpperInvariant().Split('-');
            if (k.Length != 4) return null;
            if (k[0] != "CNT") return null;
            string plan = NormalizePlan(k[1]);
            if (plan == "Free") return null;
            DateTime expires;
            if (!DateTime.TryParseExact(k[2], "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out expires)) return null;
            // A key is still valid on its expiry day itself and fails from the next day on.
            if (expires.Date < DateTime.Today) return null;
            string rnd = k[3];
            // The serial must have eight or more characters, each 0-9 or A-F after upper-casing.
            // There is no maximum length.
            if (rnd.Length < 8) return null;
            for (int i = 0; i < rnd.Length; i++)
            {
                char c = rnd[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');
                if (!ok) return null;
            }
            return new LicenseInfo { Plan = plan, Key = key.Trim().ToUpperInvariant(), Expires = expires.Date };
        }

        /// <summary>
        /// A missing, empty, unreadable or malformed file, a non-object JSON root, a past expiry
        /// and a Free or unknown plan all produce a new Free instance, never null.
        /// </summary>
        public static LicenseInfo Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return Free();
                string json = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrEmpty(json)) return Free();
                JavaScriptSerializer j = new JavaScriptSerializer();
                object o = j.DeserializeObject(json);
                Dictionary<string, object> map = o as Dictionary<string, object>;
                if (map == null) return Free();
                LicenseInfo info = new LicenseInfo();
                info.Key = Value(map, "key");
                info.Plan = NormalizePlan(Value(map, "plan"));
                long ticks = 0;
                // A missing or non-numeric value leaves ticks at 0, which keeps Expires at
                // MinValue, meaning no expiry.
                long.TryParse(Value(map, "expires"), out ticks);
                if (ticks != 0) info.Expires = DateTime.FromBinary(ticks);
                if (info.Expires != DateTime.MinValue && info.Expires.Date < DateTime.Today)
                    return Free();
                // A paid plan without a known expiry still loads as paid. A stored Free plan never
                // keeps its key.
                if (info.IsFree) return Free();
                return info;
            }
            catch
            {
                return Free();
            }
        }

        /// <summary>
        /// Writes the names Load reads. Expiry is written as ToBinary text, or "0" when there is no
        /// date, so Load gets back the same DateTime including its Kind. Any write error is
        /// swallowed.
        /// </summary>
        public static void Save(string path, LicenseInfo info)
        {
            try
            {
                Dictionary<string, object> map = new Dictionary<string, object>();
                map["key"] = info.Key ?? "";
                map["plan"] = info.Plan ?? "Free";
                map["expires"] = info.Expires == DateTime.MinValue
                    ? "0" : info.Expires.ToBinary().ToString(CultureInfo.InvariantCulture);
                JavaScriptSerializer j = new JavaScriptSerializer();
                File.WriteAllText(path, j.Serialize(map), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Returns "" instead of null for a missing or null entry. JSON numbers become
        /// invariant-culture text, so "expires" can be stored as a number or as a string.
        /// </summary>
        static string Value(Dictionary<string, object> map, string name)
        {
            object o;
            if (map.TryGetValue(name, out o) && o != null)
                return Convert.ToString(o, CultureInfo.InvariantCulture);
            return "";
        }

        // asks the payment server whether the subscription key is real and paid
        // returns the validated info, or null with a human reason in 'error'
        public static LicenseInfo Verify(string baseUrl, string key, out string error)
        {
            error = null;
            string k = (key ?? "").Trim();
            if (k.Length == 0) { error = "Введите ключ подписки."; return null; }
            // The offline check runs first, so a malformed or expired key fails without any
            // network call.
            LicenseInfo format = Parse(k);
            if (format == null) { error = "Ключ не подходит или срок действия истёк."; return null; }
            string root = (baseUrl ?? "").Trim().TrimEnd('/');
            // With no server address, the plan and expiry come from the key text alone.
            if (root.Length == 0) { error = null; return format; }
            try
            {
                // Adds TLS 1.2 to the protocols enabled for the whole process. The inner catch
                // lets the request go on if that setting is refused.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(root + "/api/verify?key=" + Uri.EscapeDataString(k));
                req.Method = "GET";
                req.Timeout = 7000;
                req.ReadWriteTimeout = 7000;
                req.UserAgent = "Continuum";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (System.IO.Stream s = resp.GetResponseStream())
                using (System.IO.StreamReader r = new System.IO.StreamReader(s, Encoding.UTF8))
                {
                    string json = r.ReadToEnd();
                    JavaScriptSerializer j = new JavaScriptSerializer();
                    object o = j.DeserializeObject(json);
                    Dictionary<string, object> map = o as Dictionary<string, object>;
                    if (map == null) { error = "Сервер оплаты вернул пустой ответ."; return null; }
                    object okObj;
                    // Only a JSON boolean true counts as success. The string "true" or the number
                    // 1 does not.
                    bool ok = map.TryGetValue("ok", out okObj) && okObj is bool && (bool)okObj;
                    object errObj;
                    if (!ok) { error = map.TryGetValue("error", out errObj) && errObj != null ? Convert.ToString(errObj, CultureInfo.InvariantCulture) : "Ключ не подходит или срок действия истёк."; return null; }
                    LicenseInfo info = new LicenseInfo();
                    info.Key = k.ToUpperInvariant();
                    info.Plan = NormalizePlan(Value(map, "plan"));
                    string exp = Value(map, "expires");
                    long ticksLong;
                    // The server may send expires as ToBinary text, as Save writes it, or as a
                    // date string parsed with the invariant culture. If neither parses, no expiry
                    // is set.
                    if (long.TryParse(exp, out ticksLong) && ticksLong != 0)
                    {
                        info.Expires = DateTime.FromBinary(ticksLong);
                    }
                    else
                    {
                        DateTime d;
                        if (DateTime.TryParse(exp, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                            info.Expires = d.Date;
                    }
                    // The plan reported by the server overrides the plan written in the key.
                    if (info.IsFree) { error = "Ключ не подходит."; return null; }
                    if (info.Expires != DateTime.MinValue && info.Expires.Date < DateTime.Today)
                    { error = "Срок действия ключа истёк."; return null; }
                    return info;
                }
            }
            catch
            {
                // An HTTP error status (which GetResponse throws as WebException), a timeout and
                // invalid JSON all end up reported as a connection problem.
                error = "Нет связи с сервером оплаты. Проверьте интернет и попробуйте снова.";
                return null;
            }
        }

    }
}
